// Stand-in for the MSN Messenger service and Passport, which can't be had any more: a dispatch
// server, a notification server and a switchboard server, and a plain Passport over HTTPS, all on
// localhost. Accounts come from accounts.txt (or the file named as the first argument).
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MsnServer
{
	public class Program
	{
		public const string HOST = "localhost";
		public const int DISPATCH_PORT = 1863;
		public const int NOTIFICATION_PORT = 1864;
		public const int SWITCHBOARD_PORT = 1865;
		public const int PASSPORT_PORT = 1866;

		public static Hashtable FAccounts;
		public static Hashtable FOnline = new Hashtable();
		public static Hashtable FPassportTickets = new Hashtable();
		public static Hashtable FSwitchboardTickets = new Hashtable();
		public static Hashtable FConversations = new Hashtable();
		public static object FLock = new object();
		private static Random FRandom = new Random();

		public delegate void TriggerOnClient(TcpClient Client);

		public static void Main(string[] args)
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			FAccounts = Account.Load(args.Length > 0 ? args[0] : Path.Combine(folder, "accounts.txt"));
			Passport.LoadCertificate(Path.Combine(folder, "passport.p12"));
			Listen(DISPATCH_PORT, new TriggerOnClient(NotificationSession.RunDispatch));
			Listen(NOTIFICATION_PORT, new TriggerOnClient(NotificationSession.RunNotification));
			Listen(SWITCHBOARD_PORT, new TriggerOnClient(SwitchboardSession.Run));
			Listen(PASSPORT_PORT, new TriggerOnClient(Passport.Run));
			Console.Out.WriteLine("MSN service stand-in ready: " + FAccounts.Count + " accounts, dispatch on " + HOST + ":" + DISPATCH_PORT);
			Thread.Sleep(Timeout.Infinite);
		}

		private static void Listen(int Port, TriggerOnClient Handler)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Thread accepting = new Thread(delegate()
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(delegate() { Handler(client); }).Start();
				}
			});
			accepting.IsBackground = true;
			accepting.Start();
		}

		public static string RandomDigits(int Count)
		{
			string digits = "";
			lock (FRandom)
			{
				while (digits.Length < Count) digits += FRandom.Next(10);
			}
			return digits;
		}

		public static string Encode(string Text)
		{
			return Uri.EscapeDataString(Text);
		}
	}
}
