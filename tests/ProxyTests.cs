using System;
using System.IO;
using System.Windows.Forms;
using MsnClient.Utils;
using Xunit;

namespace MsnClient.Tests
{
	[Collection("stand-in")]
	public class ProxyTests : IDisposable
	{
		public ProxyTests()
		{
			StandIn.Start();
			Proxies.Start();
		}

		/// <summary>
		/// Any later dialog reads its settings from ProxySetup.xml, so removing the file here
		/// starts every test from no saved proxy.
		/// </summary>
		public void Dispose()
		{
			File.Delete("ProxySetup.xml");
		}

		/// <summary>
		/// Opens File > Proxy Setup, chooses a SOCKS entry with its user, and the HTTP proxy, then
		/// clicks Ok or Cancel.
		/// </summary>
		private static frmProxyConfiguration SetProxy(ClientWindow Window, int Socks, string Server, string User, string Password, string Button)
		{
			// The dialog object is fetched before the menu opens it, so the fields set below and
			// the object returned are the same instance.
			frmProxyConfiguration dialog = Window.Get<frmProxyConfiguration>("FProxyConfiguration");
			Window.Do(delegate
			{
				Window.Get<MenuItem>("mnuProxySetup").PerformClick();
				ClientWindow.Field<ComboBox>(dialog, "cmbTcpSetup").SelectedIndex = Socks;
				ClientWindow.Field<TextBox>(dialog, "txtSocksProxy").Text = Server;
				ClientWindow.Field<TextBox>(dialog, "txtSocksPort").Text = "1080";
				// Authentication is turned on only when a user is given, so passing an empty user
				// also leaves the SOCKS credentials unused.
				ClientWindow.Field<CheckBox>(dialog, "chkAuth").Checked = User != "";
				ClientWindow.Field<TextBox>(dialog, "txtUser").Text = User;
				ClientWindow.Field<TextBox>(dialog, "txtPassword").Text = Password;
				ClientWindow.Field<ComboBox>(dialog, "cmbHTTPSetup").SelectedIndex = 1;
				ClientWindow.Field<TextBox>(dialog, "txtHTTPServer").Text = Server;
				ClientWindow.Field<TextBox>(dialog, "txtHttpPort").Text = "8888";
				// Clicking the named button last means every field above is already set when btnOk
				// or btnCancel acts on them.
				ClientWindow.Field<Button>(dialog, Button).PerformClick();
			});
			return dialog;
		}

		[Fact]
		public void DialogSavesWhatANewDialogTurnsIntoTheProxyConnection()
		{
			using (ClientWindow window = new ClientWindow())
			{
				// The longer values are saved first and the shorter ones second, so the settings
				// read back at the end must be exactly the second set, with nothing left over from
				// the first.
				frmProxyConfiguration dialog = SetProxy(window, 2, "a-much-longer-proxy-name.example.org", "somebody-with-a-long-name", "a-long-password", "btnOk");
				SetProxy(window, 2, "localhost", "msnproxy", "socks-secret", "btnOk");
				// The password has to come back out of the file below, but it must not appear
				// there as plain text.
				Assert.DoesNotContain("socks-secret", File.ReadAllText("ProxySetup.xml"));
				// Cancel must throw these choices away, so the same dialog still shows the server
				// saved before it.
				SetProxy(window, 1, "elsewhere", "", "", "btnCancel");
				Assert.Equal("localhost", window.Call(delegate { return ClientWindow.Field<TextBox>(dialog, "txtSocksProxy").Text; }));

				// A brand-new dialog has only the saved file to go on, so its ProxyConnection
				// shows what was stored: SOCKS index 2 maps to socks5, and the HTTP proxy gets
				// port 8888.
				ProxyConnection proxy = window.Call(delegate { return new frmProxyConfiguration().getProxyDetails(); });
				Assert.Equal(SocksProxyType.socks5, ClientWindow.Field<SocksProxyType>(proxy, "FSocksProxyType"));
				Assert.Equal("localhost", ClientWindow.Field<string>(proxy, "FSocksProxyServer"));
				Assert.Equal(1080, ClientWindow.Field<int>(proxy, "FSocksProxyPort"));
				Assert.Equal("msnproxy", ClientWindow.Field<string>(proxy, "FSocksProxyUserName"));
				Assert.Equal("socks-secret", ClientWindow.Field<string>(proxy, "FsocksProxyPassword"));
				Assert.Equal("localhost", ClientWindow.Field<string>(proxy, "FWebProxyServer"));
				Assert.Equal(8888, ClientWindow.Field<int>(proxy, "FWebProxyPort"));
			}
		}

		[Fact]
		public void FieldsFollowTheChosenProxies()
		{
			using (ClientWindow window = new ClientWindow())
			{
				frmProxyConfiguration dialog = window.Get<frmProxyConfiguration>("FProxyConfiguration");
				// Collects the names of the enabled controls in a fixed order, each followed by a
				// space, so each expected string below depends on that order as well as on which
				// controls are enabled.
				Func<string> enabled = delegate
				{
					string on = "";
					foreach (string name in new string[] { "txtSocksProxy", "txtSocksPort", "chkAuth", "txtUser", "txtPassword", "txtHTTPServer", "txtHttpPort" })
					{
						if (ClientWindow.Field<Control>(dialog, name).Enabled) on += name + " ";
					}
					return on;
				};
				// With both proxy types at index 0, every field stays disabled, even though
				// authentication is checked.
				Assert.Equal("", window.Call(delegate
				{
					window.Get<MenuItem>("mnuProxySetup").PerformClick();
					ClientWindow.Field<ComboBox>(dialog, "cmbTcpSetup").SelectedIndex = 0;
					ClientWindow.Field<CheckBox>(dialog, "chkAuth").Checked = true;
					ClientWindow.Field<ComboBox>(dialog, "cmbHTTPSetup").SelectedIndex = 0;
					return enabled();
				}));
				// Choosing SOCKS enables the user and password because authentication was left
				// checked by the step above.
				Assert.Equal("txtSocksProxy txtSocksPort chkAuth txtUser txtPassword ", window.Call(delegate
				{
					ClientWindow.Field<ComboBox>(dialog, "cmbTcpSetup").SelectedIndex = 2;
					return enabled();
				}));
				// Unchecking authentication disables the user and password again, and choosing
				// HTTP index 1 enables the HTTP server and port.
				Assert.Equal("txtSocksProxy txtSocksPort chkAuth txtHTTPServer txtHttpPort ", window.Call(delegate
				{
					ClientWindow.Field<CheckBox>(dialog, "chkAuth").Checked = false;
					ClientWindow.Field<ComboBox>(dialog, "cmbHTTPSetup").SelectedIndex = 1;
					return enabled();
				}));
			}
		}

		[Fact]
		public void SignInAndChatThroughSocks5WithUser()
		{
			using (ClientWindow bob = new ClientWindow())
			using (ClientWindow alice = new ClientWindow())
			{
				bob.Connect("bob@example.com", "builder");
				bob.WaitForSkin("[Online]");
				// Only the second window goes through the proxy, so the first window's direct
				// sign-in shows that the server side works either way.
				SetProxy(alice, 2, "localhost", "msnproxy", "socks-secret", "btnOk");
				alice.Connect("alice@example.com", "wonderland");
				alice.WaitForTree("Online [ 1 contact ]\n  Bob the Builder");
				// The SOCKS log must show a session authenticated as msnproxy that was forwarded
				// to port 1864 during sign-in.
				Assert.True(Proxies.SocksSaw("username%msnproxy@.* -> .*\\.1864"));

				ChatWindow bobChat;
				ChatWindow aliceChat = ChatWindow.Start(alice, bob, "Bob the Builder", out bobChat);
				aliceChat.Send("Hello through the proxy");
				bobChat.WaitFor("Hello through the proxy");
				// A second forwarded session, to port 1865, shows that the chat connection also
				// went through the proxy.
				Assert.True(Proxies.SocksSaw("username%msnproxy@.* -> .*\\.1865"));
			}
		}

		[Fact]
		public void SignInThroughSocks4()
		{
			// The client is built without a window, directly from a socks4 ProxyConnection, so
			// nothing disposes it and the connection is stopped by hand at the end.
			Client carol = new Client(new ProxyConnection("localhost", 1080, SocksProxyType.socks4, "", 0, "msnproxy", ""));
			carol.NS.StartConnectionSequence("carol@example.com", "christmas");
			Wait.For(delegate { return carol.Me != null; }, "carol to sign in");
			Assert.True(Proxies.SocksSaw("\\[: 127.0.0.1.\\d+ 127.0.0.1.1080 -> .*\\.1864"));
			carol.NS.StopConnectionSequence();
		}

		[Fact]
		public void WrongSocksPasswordFailsTheSignIn()
		{
			using (MessageBoxes boxes = new MessageBoxes())
			using (ClientWindow window = new ClientWindow())
			{
				SetProxy(window, 2, "localhost", "msnproxy", "not-the-secret", "btnOk");
				window.Connect("alice@example.com", "wonderland");
				// A refused SOCKS login reaches the user as the same message box that appears when
				// no server answers at all.
				Assert.Equal("Unable to communicate with MSN network", boxes.WaitForCaption());
				Assert.True(Proxies.SocksSaw("system password authentication failed"));
			}
		}
	}
}
