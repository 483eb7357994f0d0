// Stand-in for the MSN service: the dispatch and notification servers (sign-in, contact list,
// presence, the challenge, and the switchboard requests).
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MsnServer
{
	public class NotificationSession
	{
		private static Hashtable FProducts = new Hashtable();
		private const string SHIELDS = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><config><shield><cli maj=\"7\" min=\"0\" minbld=\"0\" maxbld=\"9999\" deny=\" \" /></shield><block></block></config>";

		private Connection FConnection;
		private bool FDispatch;
		private Account FAccount;
		private string FChallenge;
		private bool FStatusSent = false;
		public string State = "FLN";
		public string ClientId = "0";

		static NotificationSession()
		{
			// The clients this service knows: product ID and product key
			FProducts["<MSNP12_PRODUCT_ID>"] = "<MSNP12_PRODUCT_KEY>";
			FProducts["<MSNP11_PRODUCT_ID>"] = "<MSNP11_PRODUCT_KEY>";
		}

		public static void RunDispatch(TcpClient Client)
		{
			new NotificationSession(Client, true).Run();
		}

		public static void RunNotification(TcpClient Client)
		{
			new NotificationSession(Client, false).Run();
		}

		private NotificationSession(TcpClient Client, bool Dispatch)
		{
			FConnection = new Connection(Client, Client.GetStream());
			FDispatch = Dispatch;
		}

		public Account User
		{
			get { return FAccount; }
		}

		/// <summary>
		/// Seen by its contacts: signed in, its first state sent, and not hidden.
		/// </summary>
		public bool Visible
		{
			get { return FStatusSent && State != "HDN" && State != "FLN"; }
		}

		public void Send(string Text)
		{
			Console.Out.WriteLine("NS " + (FAccount == null ? "?" : FAccount.Email) + " << " + Text.TrimEnd());
			FConnection.Send(Text);
		}

		private void Run()
		{
			FConnection.Serve(FDispatch ? "DS" : "NS", new Connection.TriggerOnCommand(Process));
			Leave();
			FConnection.Close();
		}

		/// <summary>
		/// Answers one command; false when the connection is to close.
		/// </summary>
		private bool Process(string[] Command)
		{
			string trid = Command.Length > 1 ? Command[1] : "0";
			switch (Command[0])
			{
				case "VER":
					Send("VER " + trid + " MSNP12 CVR0\r\n");
					return Array.IndexOf(Command, "MSNP12") > 0 || Array.IndexOf(Command, "MSNP11") > 0;
				case "CVR":
					Send("CVR " + trid + " 7.5.0324 7.5.0324 7.0.0777 http://" + Program.HOST + "/msnmsgr http://" + Program.HOST + "/msnmsgr\r\n");
					return true;
				case "USR":
					return SignIn(Command);
				case "OUT":
					return false;
				case "PNG":
					Send("QNG 50\r\n");
					return true;
			}
			if (FAccount == null || FDispatch)
			{
				Send("715 " + trid + "\r\n");
				return true;
			}
			switch (Command[0])
			{
				case "SYN":
					// The whole list is always sent, stamped with the current time and ignoring
					// any timestamps the client gives, where the service sends it only when the
					// client's copy is out of date.
					SendContactList(trid);
					FChallenge = Program.RandomDigits(20);
					Send("CHL 0 " + FChallenge + "\r\n");
					return true;
				case "GCF":
					Send("GCF " + trid + " " + Command[2] + " " + Encoding.UTF8.GetByteCount(SHIELDS) + "\r\n" + SHIELDS);
					return true;
				case "URL":
					Send("URL " + trid + " /cgi-bin/" + Command[2].ToLower() + " https://" + Program.HOST + ":" + Program.PASSPORT_PORT + "/md5auth.srf?lc=1033 2\r\n");
					return true;
				case "QRY":
					string answer = FConnection.ReadPayload(int.Parse(Command[3]));
					string key = (string)FProducts[Command[2]];
					if (key != null && FChallenge != null && answer == Challenge.Answer(FChallenge, Command[2], key))
					{
						Send("QRY " + trid + "\r\n");
						return true;
					}
					Send("540 " + trid + "\r\n");
					return false;
				case "CHG":
					ChangeState(trid, Command[2], Command.Length > 3 ? Command[3] : "0");
					return true;
				case "UUX":
					// The personal message is read and thrown away, so contacts get no UBX for it,
					// as they would from the service.
					FConnection.ReadPayload(int.Parse(Command[2]));
					Send("UUX " + trid + " 0\r\n");
					return true;
				case "XFR":
					string auth = Program.RandomDigits(10) + "." + Program.RandomDigits(10);
					lock (Program.FLock)
					{
						Program.FSwitchboardTickets[auth] = new SwitchboardTicket(FAccount.Email, 0);
					}
					Send("XFR " + trid + " SB " + Program.HOST + ":" + Program.SWITCHBOARD_PORT + " CKI " + auth + "\r\n");
					return true;
				default:
					// Unknown commands are only logged; the client gets no reply.
					Console.Out.WriteLine("NS: no answer to " + Command[0]);
					return true;
			}
		}

		private bool SignIn(string[] Command)
		{
			string trid = Command[1];
			if (Command[2] == "TWN" && Command[3] == "I")
			{
				if (FDispatch)
				{
					string ns = Program.HOST + ":" + Program.NOTIFICATION_PORT;
					Send("XFR " + trid + " NS " + ns + " 0 " + Program.HOST + ":" + Program.DISPATCH_PORT + "\r\n");
				}
				else
				{
					Send("USR " + trid + " TWN S lc=1033,id=507,tw=40,fs=1,ru=http%3A%2F%2Fmessenger%2Emsn%2Ecom,ct=" + DateTime.UtcNow.Ticks + ",kpp=1,kv=5,ver=2.1.0173.1,tpf=" + Program.RandomDigits(16) + "\r\n");
				}
				return true;
			}
			if (Command[2] == "TWN" && Command[3] == "S" && !FDispatch)
			{
				string ticket = Regex.Match(Command.Length > 4 ? Command[4] : "", "t=([^&]+)").Groups[1].Value;
				NotificationSession previous = null;
				lock (Program.FLock)
				{
					string email = (string)Program.FPassportTickets[ticket];
					if (email != null)
					{
						Program.FPassportTickets.Remove(ticket);
						FAccount = (Account)Program.FAccounts[email];
						previous = (NotificationSession)Program.FOnline[email];
						Program.FOnline[email] = this;
					}
				}
				if (FAccount == null)
				{
					Send("911 " + trid + "\r\n");
					return false;
				}
				if (previous != null)
				{
					previous.Send("OUT OTH\r\n");
					previous.FConnection.Close();
				}
				Send("USR " + trid + " OK " + FAccount.Email + " 1 0\r\n");
				return true;
			}
			Send("911 " + trid + "\r\n");
			return false;
		}

		private void SendContactList(string trid)
		{
			ArrayList contacts = FAccount.Contacts();
			string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
			StringBuilder list = new StringBuilder();
			list.Append("SYN " + trid + " " + now + " " + now + " " + contacts.Count + " " + FAccount.Groups.Count + "\r\n");
			// The privacy settings are fixed here rather than taken from the account.
			list.Append("GTC A\r\nBLP AL\r\n");
			list.Append("PRP MFN " + Program.Encode(FAccount.Nick) + "\r\n");
			foreach (Group g in FAccount.Groups)
			{
				list.Append("LSG " + Program.Encode(g.Name) + " " + g.Id + "\r\n");
			}
			foreach (string email in contacts)
			{
				Account contact = (Account)Program.FAccounts[email];
				string nick = contact == null ? email : contact.Nick;
				// Every contact goes on the forward and allow lists (1 + 2 = 3), plus the reverse
				// list (8) when it lists this user back, giving 11; the block list bit (4) is
				// never set.
				int lists = 3 + (contact != null && contact.Lists(FAccount.Email) ? 8 : 0);
				ArrayList groupIds = new ArrayList();
				foreach (Group g in FAccount.Groups)
				{
					if (g.Contacts.Contains(email)) groupIds.Add(g.Id);
				}
				list.Append("LST N=" + email + " F=" + Program.Encode(nick) + " C=" + Account.MakeGuid(email) + " " + lists + " " + string.Join(",", (string[])groupIds.ToArray(typeof(string))) + "\r\n");
			}
			Send(list.ToString());
		}

		/// <summary>
		/// The user's new state: answered, the first time with the contacts online (ILN), and told
		/// to every online user who lists this one (NLN, or FLN when hidden).
		/// </summary>
		private void ChangeState(string trid, string NewState, string NewClientId)
		{
			lock (Program.FLock)
			{
				bool wasVisible = Visible;
				bool first = !FStatusSent;
				State = NewState;
				ClientId = NewClientId;
				FStatusSent = true;
				Send("CHG " + trid + " " + State + " " + ClientId + "\r\n");
				if (first)
				{
					foreach (string email in FAccount.Contacts())
					{
						NotificationSession contact = (NotificationSession)Program.FOnline[email];
						if (contact != null && contact.Visible)
						{
							Send("ILN " + trid + " " + contact.State + " " + email + " " + Program.Encode(contact.User.Nick) + " " + contact.ClientId + "\r\n");
						}
					}
				}
				if (Visible)
				{
					TellWatchers("NLN " + State + " " + FAccount.Email + " " + Program.Encode(FAccount.Nick) + " " + ClientId + "\r\n");
				}
				else if (wasVisible)
				{
					TellWatchers("FLN " + FAccount.Email + "\r\n");
				}
			}
		}

		private void TellWatchers(string Text)
		{
			foreach (NotificationSession watcher in Program.FOnline.Values)
			{
				if (watcher != this && watcher.FStatusSent && watcher.User.Lists(FAccount.Email))
				{
					watcher.Send(Text);
				}
			}
		}

		private void Leave()
		{
			if (FAccount == null) return;
			lock (Program.FLock)
			{
				if (Program.FOnline[FAccount.Email] != this) return;
				Program.FOnline.Remove(FAccount.Email);
				if (Visible)
				{
					TellWatchers("FLN " + FAccount.Email + "\r\n");
				}
			}
			Console.Out.WriteLine("NS " + FAccount.Email + " signed out");
		}
	}
}
