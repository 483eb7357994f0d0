using System;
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
				bob.WaitForSkin("[Online]");
				alice.Connect("alice@example.com", "wonderland");
				alice.WaitForTree("Online [ 1 contact ]\n  Bob the Builder");

				ChatWindow bobChat;
				ChatWindow aliceChat = ChatWindow.Start(alice, bob, "Bob the Builder", out bobChat);

				aliceChat.Send("Hello Bob");
				bobChat.WaitFor("Hello Bob");
				aliceChat.WaitFor("Hello Bob");
				bobChat.Send("Hi Alice & all");
				aliceChat.WaitFor("Hi Alice & all");
			}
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
