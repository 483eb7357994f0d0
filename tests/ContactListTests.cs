using System;
using System.Windows.Forms;
using MsnClient.NotificationServer;
using MsnClient.Utils;
using Xunit;

namespace MsnClient.Tests
{
	[Collection("stand-in")]
	public class ContactListTests
	{
		public ContactListTests()
		{
			// xUnit builds a new instance for each test, so this runs before every test.
			StandIn.Start();
		}

		[Fact]
		public void ContactsMoveBetweenGroupsAsTheyComeAndGo()
		{
			using (ClientWindow alice = new ClientWindow())
			{
				alice.Connect("alice@example.com", "wonderland");
				alice.WaitForSkin("Contacts.html?Details=alice@example.com,Alice Liddell [Online]");
				// Before bob signs in, both of alice's contacts sit under Offline, and the group
				// line counts the contacts under it.
				alice.WaitForTree("Offline [ 2 contacts ]\n  Bob the Builder\n  Carol\n");
				Assert.True(alice.Call(delegate { return alice.Get<TreeView>("trvContacts").Visible; }));

				Client bob = Client.SignIn("bob@example.com", "builder");
				// Bob shows to alice only once he sets NLN. He then moves to Online, leaving Carol
				// alone under Offline with the singular "contact".
				bob.NS.ChangeOnlineState("NLN");
				alice.WaitForTree("Online [ 1 contact ]\n  Bob the Builder\n");
				Assert.Contains("Offline [ 1 contact ]\n  Carol\n", alice.Tree());
				Assert.Equal("NLN", bob.ContactState("alice@example.com"));

				// When bob's connection stops he goes back to Offline, and the empty Online group
				// leaves the tree altogether.
				bob.NS.StopConnectionSequence();
				alice.WaitForTree("Offline [ 2 contacts ]");
				Assert.DoesNotContain("Online", alice.Tree());
			}
		}

		[Fact]
		public void OnlineNoticeWithDisplayObjectKeepsTheClientId()
		{
			NotificationServerContactList list = new NotificationServerContactList(new ProxyConnection());
			MsnUser seen = null;
			list.OnContactOnline += delegate(MsnUser User) { seen = User; };
			// LST has to add bob first, so that the NLN that follows has a known contact to
			// update.
			list.ProcessMessage("LST N=bob@example.com F=Bob C=7 11 1".Split(' '));
			// The NLN fields after the command are state, e-mail, nick, client id and a
			// URL-encoded display object. The asserts check that the client id is not confused
			// with the object and that the object comes back unescaped.
			list.ProcessMessage("NLN BSY bob@example.com Bob 1342177280 %3Cmsnobj%2F%3E".Split(' '));
			Assert.Equal("BSY", seen.OnlineState);
			Assert.Equal("1342177280", seen.ClientID);
			Assert.Equal("<msnobj/>", seen.MSNObject);
		}

		[Fact]
		public void StateChosenBeforeSignInAndFromTheSkinReachesContacts()
		{
			Client bob = Client.SignIn("bob@example.com", "builder");
			// Bob is already online before alice's window opens, so her tree can show him online
			// as soon as her list arrives.
			bob.NS.ChangeOnlineState("NLN");
			using (ClientWindow alice = new ClientWindow())
			{
				// Busy is picked before Connect, and it must still reach bob as BSY after sign-in.
				alice.Do(delegate { alice.Get<MenuItem>("mnuBusy").PerformClick(); });
				alice.Connect("alice@example.com", "wonderland");
				alice.WaitForSkin("Alice Liddell [Busy]");
				Wait.For(delegate { return bob.ContactState("alice@example.com") == "BSY"; }, "bob to see alice busy");
				alice.WaitForTree("Online [ 1 contact ]\n  Bob the Builder");

				alice.Do(delegate { alice.Navigate("xcm:AWY"); });
				alice.WaitForSkin("Alice Liddell [Away]");
				Wait.For(delegate { return bob.ContactState("alice@example.com") == "AWY"; }, "bob to see alice away");

				alice.Do(delegate { alice.Navigate("xcm:HDN"); });
				// Hidden shows to a contact as FLN, the same as being offline.
				Wait.For(delegate { return bob.ContactState("alice@example.com") == "FLN"; }, "hidden alice to show offline");
			}
			// Runs after the using block has closed alice's window.
			bob.NS.StopConnectionSequence();
		}
	}
}
