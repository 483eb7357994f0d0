// Stand-in for the MSN service: one client's connection, read as command lines and payloads.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MsnServer
{
	public class Connection
	{
		private TcpClient FClient;
		private Stream FStream;
		private byte[] FBuffer = new byte[8192];
		private int FStart = 0;
		private int FEnd = 0;

		public Connection(TcpClient Client, Stream ClientStream)
		{
			FClient = Client;
			FStream = ClientStream;
		}

		private bool Fill()
		{
			if (FStart == FEnd)
			{
				FStart = 0;
				FEnd = 0;
			}
			if (FEnd == FBuffer.Length)
			{
				Array.Copy(FBuffer, FStart, FBuffer, 0, FEnd - FStart);
				FEnd -= FStart;
				FStart = 0;
			}
			int n = FStream.Read(FBuffer, FEnd, FBuffer.Length - FEnd);
			FEnd += n;
			return n > 0;
		}

		/// <summary>
		/// The next line without its line end, or null when the client has closed the connection.
		/// </summary>
		public string ReadLine()
		{
			while (true)
			{
				int i = Array.IndexOf(FBuffer, (byte)'\n', FStart, FEnd - FStart);
				if (i >= 0)
				{
					string line = Encoding.UTF8.GetString(FBuffer, FStart, i - FStart).TrimEnd('\r');
					FStart = i + 1;
					return line;
				}
				if (!Fill()) return null;
			}
		}

		public string ReadPayload(int Length)
		{
			while (FEnd - FStart < Length)
			{
				if (!Fill()) throw new IOException("Connection closed in a payload");
			}
			string payload = Encoding.UTF8.GetString(FBuffer, FStart, Length);
			FStart += Length;
			return payload;
		}

		public delegate bool TriggerOnCommand(string[] Command);

		/// <summary>
		/// Hands each command line to Process until it answers false or the client leaves.
		/// </summary>
		public void Serve(string Name, TriggerOnCommand Process)
		{
			try
			{
				string line;
				while ((line = ReadLine()) != null)
				{
					Console.Out.WriteLine(Name + " >> " + line);
					if (line.Trim() == "") continue;
					if (!Process(line.Split(' ')))
					{
						break;
					}
				}
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine(Name + " connection ended: " + ex.Message);
			}
		}

		public void Send(string Text)
		{
			byte[] data = Encoding.UTF8.GetBytes(Text);
			try
			{
				lock (this)
				{
					FStream.Write(data, 0, data.Length);
					FStream.Flush();
				}
			}
			catch (Exception ex)
			{
				Console.Out.WriteLine("Send failed: " + ex.Message);
			}
		}

		public void Close()
		{
			FStream.Close();
			FClient.Close();
		}
	}
}
