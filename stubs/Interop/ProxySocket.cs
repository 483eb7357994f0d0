// Stand-in for Org.Mentalis.Network.ProxySocket (not served by NuGet): a Socket that connects
// directly, or through a SOCKS 4 or SOCKS 5 proxy (RFC 1928, with RFC 1929 user and password).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Org.Mentalis.Network.ProxySocket
{
	public enum ProxyTypes
	{
		None,
		Socks4,
		Socks5
	}

	public class ProxySocket : Socket
	{
		public IPEndPoint ProxyEndPoint;
		public string ProxyUser = "";
		public string ProxyPass = "";
		public ProxyTypes ProxyType = ProxyTypes.None;

		public ProxySocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
			: base(addressFamily, socketType, protocolType)
		{
		}

		/// <summary>
		/// Connects to host:port, through the proxy when one is set; the callback is raised when
		/// the connection, handshake included, is made or has failed.
		/// </summary>
		public new IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
		{
			// The connect and the handshake run at once as a Task whose AsyncState is state; that
			// Task is both the return value and the IAsyncResult the callback receives.
			Task connecting = Task.Factory.StartNew(new Action<object>(delegate(object o) { DoConnect(host, port); }), state);
			if (callback != null)
			{
				connecting.ContinueWith(delegate(Task t) { callback(t); });
			}
			return connecting;
		}

		public new void EndConnect(IAsyncResult asyncResult)
		{
			try
			{
				((Task)asyncResult).Wait();
			}
			catch (AggregateException ex)
			{
				throw ex.InnerException;
			}
		}

		private void DoConnect(string host, int port)
		{
			bool blocking = Blocking;
			Blocking = true;
			if (ProxyType == ProxyTypes.None)
			{
				Connect(host, port);
			}
			else
			{
				Connect(ProxyEndPoint);
				if (ProxyType == ProxyTypes.Socks4)
				{
					Socks4Connect(host, port);
				}
				else
				{
					Socks5Connect(host, port);
				}
			}
			Blocking = blocking;
		}

		private void Socks4Connect(string host, int port)
		{
			IPAddress address = Array.Find(Dns.GetHostAddresses(host), delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; });
			byte[] user = Encoding.ASCII.GetBytes(ProxyUser == null ? "" : ProxyUser);
			byte[] request = new byte[9 + user.Length];
			request[0] = 4;
			request[1] = 1;
			request[2] = (byte)(port >> 8);
			request[3] = (byte)port;
			address.GetAddressBytes().CopyTo(request, 4);
			user.CopyTo(request, 8);
			Send(request);
			byte[] reply = ReceiveExactly(8);
			if (reply[1] != 90)
			{
				throw new ProxyException("SOCKS 4 proxy refused the connection (code " + reply[1] + ")");
			}
		}

		private void Socks5Connect(string host, int port)
		{
			bool withUser = ProxyUser != null && ProxyUser.Length > 0;
			Send(withUser ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] method = ReceiveExactly(2);
			if (method[1] == 2 && withUser)
			{
				byte[] user = Encoding.ASCII.GetBytes(ProxyUser);
				byte[] pass = Encoding.ASCII.GetBytes(ProxyPass == null ? "" : ProxyPass);
				byte[] login = new byte[3 + user.Length + pass.Length];
				login[0] = 1;
				login[1] = (byte)user.Length;
				user.CopyTo(login, 2);
				login[2 + user.Length] = (byte)pass.Length;
				pass.CopyTo(login, 3 + user.Length);
				Send(login);
				if (ReceiveExactly(2)[1] != 0)
				{
					throw new ProxyException("SOCKS 5 proxy refused the user name or password");
				}
			}
			else if (method[1] != 0)
			{
				throw new ProxyException("SOCKS 5 proxy accepts none of the offered methods");
			}

			byte[] name = Encoding.ASCII.GetBytes(host);
			byte[] request = new byte[7 + name.Length];
			request[0] = 5;
			request[1] = 1;
			request[3] = 3;
			request[4] = (byte)name.Length;
			name.CopyTo(request, 5);
			request[5 + name.Length] = (byte)(port >> 8);
			request[6 + name.Length] = (byte)port;
			Send(request);
			byte[] reply = ReceiveExactly(4);
			if (reply[1] != 0)
			{
				throw new ProxyException("SOCKS 5 proxy refused the connection (reply " + reply[1] + ")");
			}
			int addressLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReceiveExactly(1)[0];
			ReceiveExactly(addressLength + 2);
		}

		private byte[] ReceiveExactly(int count)
		{
			byte[] buffer = new byte[count];
			int received = 0;
			while (received < count)
			{
				int n = Receive(buffer, received, count - received, SocketFlags.None);
				if (n == 0)
				{
					throw new ProxyException("The proxy closed the connection");
				}
				received += n;
			}
			return buffer;
		}
	}

	public class ProxyException : Exception
	{
		public ProxyException(string message) : base(message)
		{
		}
	}
}
