using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MsnClient.Utils;
using Org.Mentalis.Network.ProxySocket;
using Xunit;

namespace MsnClient.Tests
{
	public class ConnectionSocketTests
	{
		/// <summary>
		/// A redirect made from the receive handler, as the XFR answer makes it: a send of the old
		/// connection that ends after it does not close the new connection, and the new connection
		/// has one read, so an answer longer than the read buffer comes whole.
		/// </summary>
		[Fact]
		public void RedirectFromTheReceiveHandlerKeepsTheNewConnectionAndOneRead()
		{
			// Port 0 lets the system pick a free port.
			TcpListener first = new TcpListener(IPAddress.Loopback, 0);
			TcpListener second = new TcpListener(IPAddress.Loopback, 0);
			first.Start();
			second.Start();
			ConnectionSocket connection = new ConnectionSocket();
			// Synchronized, because the receive handler runs on a socket thread.
			ArrayList received = ArrayList.Synchronized(new ArrayList());
			int disconnects = 0;
			bool redirected = false;
			IAsyncResult lateSend = null;
			connection.OnDisonnected += delegate { disconnects++; };
			connection.OnDataRecieve += delegate(ConnectionSocket Sender, string Data)
			{
				if (Data != "XFR\r\n")
				{
					received.Add(Data);
					return;
				}
				ProxySocket old = ClientWindow.Field<ProxySocket>(connection, "FConnectionSocket");
				// A send is started on the old socket and finished before the redirect, so its
				// callback can be played by hand afterwards as a late one.
				lateSend = old.BeginSend(new byte[] { 65 }, 0, 1, SocketFlags.None, null, old);
				lateSend.AsyncWaitHandle.WaitOne();
				connection.Connect("localhost", ((IPEndPoint)second.LocalEndpoint).Port);
				redirected = true;
			};
			connection.Connect("localhost", ((IPEndPoint)first.LocalEndpoint).Port);
			first.AcceptSocket().Send(Encoding.ASCII.GetBytes("XFR\r\n"));
			Socket server = second.AcceptSocket();
			Wait.For(delegate { return redirected; }, "the redirect");
			Thread.Sleep(200);

			// The old connection's send callback, as the thread pool runs it when it comes late
			typeof(ConnectionSocket).GetMethod("DoSend", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connection, new object[] { lateSend });
			// The late callback must not raise a further disconnect.
			Assert.Equal(1, disconnects);

			// 3000 bytes, more than one read buffer. A single entry in received shows that one
			// read delivered it rather than two reads each passing a part.
			server.Send(Encoding.ASCII.GetBytes(new string('x', 3000)));
			Wait.For(delegate { return string.Concat(received.ToArray()).Length == 3000; }, "the answer");
			Assert.Equal(1, received.Count);
			connection.Disconnect();
			first.Stop();
			second.Stop();
		}
	}
}
