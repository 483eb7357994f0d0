using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MsnClient.Tests
{
	/// <summary>
	/// The program's main window, run on its own thread with its message loop as Main runs it.
	/// </summary>
	public class ClientWindow : IDisposable
	{
		public frmContacts Form;
		private Thread FThread;

		public ClientWindow()
		{
			ManualResetEvent shown = new ManualResetEvent(false);
			FThread = new Thread(delegate()
			{
				Form = new frmContacts();
				Form.Shown += delegate { shown.Set(); };
				Application.Run(Form);
			});
			FThread.SetApartmentState(ApartmentState.STA);
			FThread.IsBackground = true;
			FThread.Start();
			Assert.True(shown.WaitOne(20000), "the main window did not open");
		}

		public T Call<T>(Func<T> Action)
		{
			return (T)Form.Invoke(Action);
		}

		public void Do(Action Action)
		{
			Form.Invoke(Action);
		}

		public T Get<T>(string Field)
		{
			return (T)typeof(frmContacts).GetField(Field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
		}

		/// <summary>
		/// Types the e-mail and password and clicks Connect, as a user does.
		/// </summary>
		public void Connect(string Email, string Password)
		{
			Do(delegate
			{
				Get<TextBox>("txtLogin").Text = Email;
				Get<TextBox>("txtPassword").Text = Password;
			});
			Form.BeginInvoke(new Action(Get<Button>("btnConnect").PerformClick));
		}

		/// <summary>
		/// The contact tree as text: each group's line, then its contacts' names indented.
		/// </summary>
		public string Tree()
		{
			return Call(delegate
			{
				string text = "";
				foreach (TreeNode g in Get<TreeView>("trvContacts").Nodes)
				{
					text += g.Text + "\n";
					foreach (TreeNode c in g.Nodes) text += "  " + c.Text + "\n";
				}
				return text;
			});
		}

		/// <summary>
		/// A click on a link of the skin.
		/// </summary>
		public void Navigate(string Address)
		{
			object nil = null;
			Get<AxSHDocVw.AxWebBrowser>("FSkinWebBrowser").Navigate(Address, ref nil, ref nil, ref nil, ref nil);
		}

		public void WaitForTree(string Text)
		{
			Wait.For(delegate { return Tree().Contains(Text); }, "the tree to show " + Text);
		}

		public string Skin()
		{
			return Call(delegate { return Get<Control>("FSkinWebBrowser").Text; });
		}

		public void WaitForSkin(string Page)
		{
			Wait.For(delegate { return Skin().Contains(Page); }, "the skin to show " + Page);
		}

		public void Dispose()
		{
			try
			{
				Form.Invoke(new Action(Form.Close));
			}
			catch (Exception)
			{
			}
			FThread.Join(5000);
		}
	}

	public class Wait
	{
		public static void For(Func<bool> Condition, string What)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!Condition())
			{
				Assert.True(DateTime.Now < end, "timed out waiting for " + What);
				Thread.Sleep(50);
			}
		}
	}
}
