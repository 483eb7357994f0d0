using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MsnClient.NotificationServer;
using MsnClient.Utils;
using Xunit;

namespace MsnClient.Tests
{
	[Collection("stand-in")]
	public class ConversationTests
	{
		public ConversationTests()
		{
			StandIn.Start();
		}

		[Fact]
		public void StartBeRungAndChat()
		{
			using (ClientWindow bob = new ClientWindow())
			using (ClientWindow alice = new ClientWindow())
			{
				bob.Connect("bob@example.com", "builder");
				// Bob must be online before alice signs in, so that her tree lists him as Online
				// and he can be clicked to start a conversation.
				bob.WaitForSkin("[Online]");
				alice.Connect("alice@example.com", "wonderland");
				alice.WaitForTree("Online [ 1 contact ]\n  Bob the Builder");

				ChatWindow bobChat;
				ChatWindow aliceChat = ChatWindow.Start(alice, bob, "Bob the Builder", out bobChat);

				aliceChat.Send("Hello Bob");
				bobChat.WaitFor("Hello Bob");
				// The sender's own window shows the message as well as the receiver's.
				aliceChat.WaitFor("Hello Bob");
				bobChat.Send("Hi Alice & all");
				aliceChat.WaitFor("Hi Alice & all");
				// ü, ß and ö take two bytes each in UTF-8, so this 14-character text is 17 bytes.
				// That checks the payload length is counted in bytes, not characters.
				aliceChat.Send("Gr\u00fc\u00dfe aus K\u00f6ln");
				bobChat.WaitFor("Gr\u00fc\u00dfe aus K\u00f6ln");
			}
		}

		/// <summary>
		/// Two conversations asked for before the first switchboard is given: the first
		/// switchboard calls the contact asked for first.
		/// </summary>
		[Fact]
		public void SwitchboardsCallTheContactsInTheOrderAskedFor()
		{
			// Port 0 lets the system pick a free port. The XFR line below passes that port on.
			TcpListener board = new TcpListener(IPAddress.Loopback, 0);
			board.Start();
			SwitchboardServerConnections switchboards = new SwitchboardServerConnections(new ProxyConnection());
			// The USR OK gives the connection alice's e-mail, which it then sends in the
			// switchboard's USR line.
			switchboards.ProcessMessage("USR 6 OK alice@example.com 1".Split(' '));
			switchboards.ConnectToSwitchBoard("bob@example.com");
			// Both conversations are asked for before any XFR arrives, so both wait for a
			// switchboard.
			switchboards.ConnectToSwitchBoard("carol@example.com");
			switchboards.ProcessMessage(("XFR 9 SB 127.0.0.1:" + ((IPEndPoint)board.LocalEndpoint).Port + " CKI 17.42").Split(' '));

			Socket server = board.AcceptSocket();
			// With this timeout a line that never comes fails the test instead of hanging it.
			server.ReceiveTimeout = 20000;
			StreamReader reader = new StreamReader(new NetworkStream(server));
			Assert.Equal("USR 1 alice@example.com 17.42", reader.ReadLine());
			server.Send(Encoding.ASCII.GetBytes("USR 1 OK alice@example.com Alice\r\n"));
			// The first switchboard must call bob, the contact asked for first, not carol.
			Assert.Equal("CAL 2 bob@example.com", reader.ReadLine());
			server.Close();
			board.Stop();
		}

		[Fact]
		public void MessageWithNobodyToReceiveItFails()
		{
			using (ClientWindow alice = new ClientWindow())
			{
				alice.Connect("alice@example.com", "wonderland");
				alice.WaitForSkin("Alice Liddell [Online]");
				alice.StartConversation("Carol");
				ChatWindow chat = ChatWindow.WaitForNew(alice, null);
				Wait.For(delegate { return StandIn.Saw("SB alice@example.com << 217"); }, "carol to be found offline");
				chat.Send("Anyone there?");
				chat.WaitFor("One or more Messages failed to be deleverd");
			}
		}
	}
}
