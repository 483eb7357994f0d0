using System;
using System.Windows.Forms;
using Xunit;

namespace MsnClient.Tests
{
	public class StartTests
	{
		[Fact]
		public void MainWindowOpensOnSignInView()
		{
			using (ClientWindow window = new ClientWindow())
			{
				Assert.True(window.Call(delegate { return window.Get<TextBox>("txtLogin").Visible && window.Get<TextBox>("txtPassword").Visible && window.Get<Button>("btnConnect").Visible; }));
				Assert.False(window.Call(delegate { return window.Get<TreeView>("trvContacts").Visible; }));
				window.WaitForSkin("SignIn.html");
			}
		}
	}
}
