using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace MsnClient.Tests
{
	/// <summary>
	/// Runs the MSN service stand-in (stubs/MsnServer) as its own process, as the start script does.
	/// </summary>
	public class StandIn
	{
		private static Process FProcess;
		public static StringWriter Log = new StringWriter();

		public static void Start()
		{
			if (FProcess != null && !FProcess.HasExited) return;
			string folder = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "MsnServer.exe") + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			FProcess = Process.Start(info);
			FProcess.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (Log) Log.WriteLine(e.Data); };
			FProcess.BeginOutputReadLine();
			AppDomain.CurrentDomain.DomainUnload += delegate { Stop(); };
			Wait.For(delegate { return Listening(); }, "the stand-in to listen");
		}

		public static void Stop()
		{
			if (FProcess == null) return;
			FProcess.Kill();
			FProcess.WaitForExit();
			FProcess = null;
		}

		public static bool Saw(string Text)
		{
			lock (Log) return Log.ToString().Contains(Text);
		}

		private static bool Listening()
		{
			try
			{
				new TcpClient("localhost", 1863).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
