using System;
using System.Collections;
using MsnClient.NotificationServer;
using MsnClient.Utils;
using Xunit;

namespace MsnClient.Tests
{
	/// <summary>
	/// A NotificationServerConnection hooked up as frmContacts hooks it up, its events recorded.
	/// </summary>
	public class Client
	{
		public NotificationServerConnection NS;
		public MsnUser Me;
		public ArrayList Sent = ArrayList.Synchronized(new ArrayList());
		public Hashtable Contacts = Hashtable.Synchronized(new Hashtable());
		public bool Disconnected;

		public Client() : this(new ProxyConnection())
		{
		}

		public Client(ProxyConnection Proxy)
		{
			NS = new NotificationServerConnection(Proxy);
			NS.OnLoginCompleated += delegate(MsnUser user) { Me = user; };
			NS.OnDataSent += delegate(string data) { Sent.Add(data); };
			// Contacts are keyed by e-mail address and hold the last online state reported for
			// each.
			NS.OnOnlineState += delegate(MsnUser user) { Contacts[user.EmailAddress_N] = user.OnlineState; };
			NS.OnDisconnected += delegate { Disconnected = true; };
		}

		public static Client SignIn(string Email, string Password)
		{
			Client c = new Client();
			c.NS.StartConnectionSequence(Email, Password);
			// Waiting for a PNG as well as for the user shows that the connection reached its
			// regular keep-alive.
			Wait.For(delegate { return c.Me != null && c.HasSent("PNG"); }, Email + " to sign in");
			return c;
		}

		public bool HasSent(string Text)
		{
			// A synchronized ArrayList still needs its SyncRoot held while it is enumerated,
			// because a handler adding a line mid-loop would break the foreach.
			lock (Sent.SyncRoot)
			{
				foreach (string s in Sent)
				{
					if (s.StartsWith(Text)) return true;
				}
			}
			return false;
		}

		public string ContactState(string Email)
		{
			// Returns null for an address no state has been reported for.
			return (string)Contacts[Email];
		}
	}

	[Collection("stand-in")]
	public class SignInTests
	{
		public SignInTests()
		{
			StandIn.Start();
		}

		[Fact]
		public void SignInThroughRedirectPassportAndChallenge()
		{
			Client alice = Client.SignIn("alice@example.com", "wonderland");
			Assert.Equal("alice@example.com", alice.Me.EmailAddress_N);
			Assert.Equal("Alice Liddell", alice.Me.DisplayName_F);
			Assert.Equal("FLN", alice.ContactState("bob@example.com"));
			alice.NS.StopConnectionSequence();
		}

		[Fact]
		public void PasswordWithCommaEqualsAndPercentSignsIn()
		{
			Client dave = Client.SignIn("dave@example.com", "100%,sure=yes");
			Assert.Equal("Dave", dave.Me.DisplayName_F);
			dave.NS.StopConnectionSequence();
		}

		[Fact]
		public void WrongPasswordEndsTheConnection()
		{
			using (MessageBoxes boxes = new MessageBoxes())
			{
				Client c = new Client();
				c.NS.StartConnectionSequence("bob@example.com", "not-his");
				Assert.Equal("Unable to validate username and password", boxes.WaitForCaption());
				// Once the error has been shown, the connection must also close, and the user must
				// never have been set.
				Wait.For(delegate { return c.Disconnected; }, "the connection to end");
				Assert.Null(c.Me);
			}
		}

		[Fact]
		public void MainWindowChecksInputAndTellsWhenNoServerAnswers()
		{
			using (MessageBoxes boxes = new MessageBoxes())
			using (ClientWindow window = new ClientWindow())
			{
				// Remembering the log's length lets the check below look only at output written
				// during this test.
				int seen = StandIn.Log.ToString().Length;
				window.Connect("not-an-address", "secret");
				Assert.Equal("Enter Email address and password", boxes.WaitForCaption());
				window.Connect("alice@example.com", "");
				Assert.Equal("Enter Email address and password", boxes.WaitForCaption());
				// Both bad inputs are rejected before anything is sent to the server, so no VER
				// line appears.
				Assert.DoesNotContain("DS >> VER", StandIn.Log.ToString().Substring(seen));

				StandIn.Stop();
				window.Connect("alice@example.com", "wonderland");
				Assert.Equal("Unable to communicate with MSN network", boxes.WaitForCaption());
			}
		}

		[Theory]
		[InlineData("60120353987211494791", "c7f161437138c9f85b1d36347688c08e")]
		[InlineData("86791487833664282739", "7e18e7d3f74dbe129adf05589db31e81")]
		[InlineData("22210219642164014968", "852e3d720e6d164ffdfe45cf5ada2308")]
		public void ChallengeAnswer(string Challenge, string Answer)
		{
			// Each challenge is hashed together with the two fixed strings, and the 32-hex-digit
			// answer must match exactly.
			Assert.Equal(Answer, ChallangeGenarator.CreateChallengeResponse("YMM8C_H7KCQ2S_KL", "PROD0090YUAUV{2B", Challenge));
		}
	}
}
