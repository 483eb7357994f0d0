// Stand-in for the MSN service: the switchboard server, which relays a conversation's messages
// between the users in it.
using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;

namespace MsnServer
{
	/// <summary>
	/// What a switchboard auth string was given for: a user, and the conversation it may answer (0: a new one).
	/// </summary>
	public class SwitchboardTicket
	{
		public string Email;
		public int Conversation;

		public SwitchboardTicket(string Email, int Conversation)
		{
			this.Email = Email;
			this.Conversation = Conversation;
		}
	}

	public class SwitchboardSession
	{
		private static int FLastConversation = 10000;

		private Connection FConnection;
		private Account FAccount;
		private ArrayList FConversation;

		public static void Run(TcpClient Client)
		{
			new SwitchboardSession(Client).Run();
		}

		private SwitchboardSession(TcpClient Client)
		{
			FConnection = new Connection(Client, Client.GetStream());
		}

		private void Send(string Text)
		{
			Console.Out.WriteLine("SB " + (FAccount == null ? "?" : FAccount.Email) + " << " + Text.Split('\r')[0]);
			FConnection.Send(Text);
		}

		private void Run()
		{
			FConnection.Serve("SB", new Connection.TriggerOnCommand(Process));
			Leave();
			FConnection.Close();
		}

		private bool Process(string[] Command)
		{
			string trid = Command.Length > 1 ? Command[1] : "0";
			switch (Command[0])
			{
				case "USR":
					return Join(trid, Command[2], Command[3], 0);
				case "ANS":
					return Join(trid, Command[2], Command[3], int.Parse(Command[4]));
				case "OUT":
					return false;
			}
			if (FConversation == null)
			{
				Send("715 " + trid + "\r\n");
				return false;
			}
			switch (Command[0])
			{
				case "CAL":
					Call(trid, Command[2]);
					return true;
				case "MSG":
					string payload = FConnection.ReadPayload(int.Parse(Command[3]));
					string message = "MSG " + FAccount.Email + " " + Program.Encode(FAccount.Nick) + " " + Encoding.UTF8.GetByteCount(payload) + "\r\n" + payload;
					if (TellOthers(message) == 0)
					{
						Send("NAK " + trid + "\r\n");
					}
					return true;
				default:
					Console.Out.WriteLine("SB: no answer to " + Command[0]);
					return true;
			}
		}

		/// <summary>
		/// USR opens a new conversation, ANS joins the one the user was rung for.
		/// </summary>
		private bool Join(string trid, string Email, string Auth, int ConversationId)
		{
			lock (Program.FLock)
			{
				SwitchboardTicket ticket = (SwitchboardTicket)Program.FSwitchboardTickets[Auth];
				if (ticket == null || ticket.Email != Email || ticket.Conversation != ConversationId || FConversation != null)
				{
					Send("911 " + trid + "\r\n");
					return false;
				}
				Program.FSwitchboardTickets.Remove(Auth);
				FAccount = (Account)Program.FAccounts[Email];
				if (ConversationId == 0)
				{
					FConversation = new ArrayList();
					Program.FConversations[++FLastConversation] = FConversation;
					FConversation.Add(this);
					Send("USR " + trid + " OK " + Email + " " + Program.Encode(FAccount.Nick) + "\r\n");
					return true;
				}
				FConversation = (ArrayList)Program.FConversations[ConversationId];
				if (FConversation == null)
				{
					Send("911 " + trid + "\r\n");
					return false;
				}
				int i = 0;
				foreach (SwitchboardSession other in FConversation)
				{
					Send("IRO " + trid + " " + (++i) + " " + FConversation.Count + " " + other.FAccount.Email + " " + Program.Encode(other.FAccount.Nick) + "\r\n");
				}
				Send("ANS " + trid + " OK\r\n");
				TellOthers("JOI " + Email + " " + Program.Encode(FAccount.Nick) + "\r\n");
				FConversation.Add(this);
				return true;
			}
		}

		private void Call(string trid, string Email)
		{
			lock (Program.FLock)
			{
				NotificationSession callee = (NotificationSession)Program.FOnline[Email];
				if (callee == null || !callee.Visible)
				{
					Send("217 " + trid + "\r\n");
					return;
				}
				int id = 0;
				foreach (DictionaryEntry e in Program.FConversations)
				{
					if (e.Value == FConversation) id = (int)e.Key;
				}
				string auth = Program.RandomDigits(10) + "." + Program.RandomDigits(10);
				Program.FSwitchboardTickets[auth] = new SwitchboardTicket(Email, id);
				Send("CAL " + trid + " RINGING " + id + "\r\n");
				callee.Send("RNG " + id + " " + Program.HOST + ":" + Program.SWITCHBOARD_PORT + " CKI " + auth + " " + FAccount.Email + " " + Program.Encode(FAccount.Nick) + "\r\n");
			}
		}

		/// <summary>
		/// Sends to everyone else in the conversation; returns how many they are.
		/// </summary>
		private int TellOthers(string Text)
		{
			int told = 0;
			lock (Program.FLock)
			{
				foreach (SwitchboardSession other in FConversation)
				{
					if (other != this)
					{
						other.Send(Text);
						told++;
					}
				}
			}
			return told;
		}

		private void Leave()
		{
			if (FConversation == null) return;
			lock (Program.FLock)
			{
				FConversation.Remove(this);
				TellOthers("BYE " + FAccount.Email + "\r\n");
			}
		}
	}
}
