using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MsnClient.Tests
{
	/// <summary>
	/// Runs Dante's SOCKS server on localhost:1080 with tests/danted.conf, its log kept.
	/// </summary>
	public class Proxies
	{
		private static Process FSocks;
		public static StringWriter SocksLog = new StringWriter();

		public static void Start()
		{
			// One SOCKS server serves all the tests; it starts again only if it has exited.
			if (FSocks != null && !FSocks.HasExited) return;
			string folder = Path.GetDirectoryName(typeof(Proxies).Assembly.Location);
			FSocks = StandIn.Run("danted", "-f \"" + Path.Combine(folder, "danted.conf") + "\"", SocksLog);
			// Tests connect only after the log shows the server running.
			Wait.For(delegate { return SocksSaw("running"); }, "the SOCKS proxy to start");
		}

		/// <summary>
		/// Whether a line of the SOCKS server's log matches the pattern.
		/// </summary>
		public static bool SocksSaw(string Pattern)
		{
			// Any code that writes the log must take this same lock.
			lock (SocksLog) return Regex.IsMatch(SocksLog.ToString(), Pattern);
		}
	}
}
