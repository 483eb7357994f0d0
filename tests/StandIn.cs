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
			// One process is shared by all tests; starting while it runs does nothing.
			if (FProcess != null && !FProcess.HasExited) return;
			string folder = Path.GetDirectoryName(typeof(StandIn).Assembly.Location);
			// The path is quoted so a folder name with spaces stays one argument.
			FProcess = Run("mono", "\"" + Path.Combine(folder, "MsnServer.exe") + "\"", Log);
			// The process starts before its socket is open, so connecting too soon would be
			// refused.
			Wait.For(delegate { return Listening(); }, "the stand-in to listen");
		}

		/// <summary>
		/// Starts a server program, what it writes kept in the log; tests/run.sh stops it when the
		/// tests end.
		/// </summary>
		public static Process Run(string Program, string Arguments, StringWriter ToLog)
		{
			ProcessStartInfo info = new ProcessStartInfo(Program, Arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			Process process = Process.Start(info);
			// Output arrives on another thread; Saw locks the same writer.
			process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { lock (ToLog) ToLog.WriteLine(e.Data); };
			process.BeginOutputReadLine();
			return process;
		}

		public static void Stop()
		{
			if (FProcess == null) return;
			FProcess.Kill();
			FProcess.WaitForExit();
			// Cleared so the next Start launches a new process.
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
				// The connection is made only to probe the port and is closed at once.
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
