/*
 * Checks how the main window leaves a session, by a menu disconnect and by the server going away,
 * and that it comes back to its sign-in view each time. SignInViewShown reads control visibility
 * on the window's thread. The mail link is tested by capturing the console output that Navigate
 * produces.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MsnClient.Tests
{
	[Collection("stand-in")]
	public class SignOutTests
	{
		public SignOutTests()
		{
			StandIn.Start();
		}

		private static bool SignInViewShown(ClientWindow Window)
		{
			return Window.Call(delegate { return Window.Get<TextBox>("txtLogin").Visible && Window.Get<Button>("btnConnect").Visible && !Window.Get<TreeView>("trvContacts").Visible; });
		}

		[Fact]
		public void DisconnectReturnsToSignInViewAndMailOpensHotmail()
		{
			using (ClientWindow carol = new ClientWindow())
			{
				carol.Connect("carol@example.com", "christmas");
				carol.WaitForSkin("Carol [Online]");
				// The pause gives a late redirect time to bring the sign-in view back, and the
				// assertion after it fails if one did.
				Thread.Sleep(1500);
				Assert.False(SignInViewShown(carol), "the redirect brought the sign-in view back");

				StringWriter console = new StringWriter();
				TextWriter before = Console.Out;
				// Console.Out is restored straight after the call so that later tests write to the
				// real console again.
				Console.SetOut(console);
				carol.Do(delegate { carol.Navigate("xcm:MAIL"); });
				Console.SetOut(before);
				Assert.Contains("www.hotmail.com", console.ToString());

				carol.Do(delegate { carol.Get<MenuItem>("mnuDisconnect").PerformClick(); });
				Assert.True(SignInViewShown(carol));
				carol.WaitForSkin("SignIn.html");
				Wait.For(delegate { return StandIn.Saw("NS carol@example.com signed out"); }, "the server to see carol leave");

				carol.Do(delegate { carol.Get<MenuItem>("mnuExit").PerformClick(); });
				Wait.For(delegate { return carol.Form.IsDisposed; }, "the program to end");
			}
		}

		[Fact]
		public void DroppedConnectionReturnsToSignInView()
		{
			using (ClientWindow carol = new ClientWindow())
			{
				carol.Connect("carol@example.com", "christmas");
				carol.WaitForSkin("Carol [Online]");
				StandIn.Stop();
				Wait.For(delegate { return SignInViewShown(carol); }, "the sign-in view");
				carol.WaitForSkin("SignIn.html");
			}
		}
	}
}
