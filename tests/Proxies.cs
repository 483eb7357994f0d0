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
			if (FSocks != null && !FSocks.HasExited) return;
			string folder = Path.GetDirectoryName(typeof(Proxies).Assembly.Location);
			ProcessStartInfo info = new ProcessStartInfo("danted", "-f \"" + Path.Combine(folder, "danted.conf") + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			FSocks = Process.Start(info);
			FSocks.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (SocksLog) SocksLog.WriteLine(e.Data); };
			FSocks.BeginErrorReadLine();
			Wait.For(delegate { return SocksSaw("running"); }, "the SOCKS proxy to start");
		}

		/// <summary>
		/// Whether a line of the SOCKS server's log matches the pattern.
		/// </summary>
		public static bool SocksSaw(string Pattern)
		{
			lock (SocksLog) return Regex.IsMatch(SocksLog.ToString(), Pattern);
		}
	}
}
