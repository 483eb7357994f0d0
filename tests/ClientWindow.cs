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
		private static Thread FThread;
		private static Control FInvoker;

		/// <summary>
		/// Opens the main window on the one thread that runs the test's windows, as the program's
		/// windows share its main thread.
		/// </summary>
		public ClientWindow()
		{
			// One static thread runs every window of every test; it is made again only if it has
			// died.
			if (FThread == null || !FThread.IsAlive)
			{
				ManualResetEvent started = new ManualResetEvent(false);
				FThread = new Thread(delegate()
				{
					// The invoker gets its handle on this thread before started is set, so the
					// Invoke below always finds it ready and runs the form on this thread.
					FInvoker = new Control();
					FInvoker.CreateControl();
					started.Set();
					Application.Run();
				});
				// WinForms and the ActiveX browser controls need a single-threaded apartment.
				FThread.SetApartmentState(ApartmentState.STA);
				// A background thread lets the test run end while Application.Run still loops.
				FThread.IsBackground = true;
				FThread.Start();
				started.WaitOne();
			}
			FInvoker.Invoke(new Action(delegate
			{
				Form = new frmContacts();
				Form.Show();
			}));
		}

		public T Call<T>(Func<T> Action)
		{
			// BeginInvoke with a 20 s wait, not Invoke: a UI thread that hangs fails the test
			// instead of blocking it forever.
			IAsyncResult result = Form.BeginInvoke(Action);
			Assert.True(result.AsyncWaitHandle.WaitOne(20000), "the window does not answer");
			return (T)Form.EndInvoke(result);
		}

		public void Do(Action Action)
		{
			Call(delegate { Action(); return 0; });
		}

		public T Get<T>(string Name)
		{
			return Field<T>(Form, Name);
		}

		/// <summary>
		/// A private field of one of the program's objects.
		/// </summary>
		public static T Field<T>(object Owner, string Name)
		{
			// A wrong name gives null from GetField, and then a NullReferenceException here.
			return (T)Owner.GetType().GetField(Name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);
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
			// Not Do: the click's handler can show a modal message box, and waiting on it would
			// time out.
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

		/// <summary>
		/// Clicks a contact, then the "Start a conversation" item of the menu that shows.
		/// </summary>
		public void StartConversation(string Contact)
		{
			Form.BeginInvoke(new Action(delegate
			{
				TreeView tree = Get<TreeView>("trvContacts");
				foreach (TreeNode g in tree.Nodes)
				{
					foreach (TreeNode c in g.Nodes)
					{
						if (c.Text == Contact) tree.SelectedNode = c;
					}
				}
			}));
			// This relies on the menu holding exactly one item once a contact is selected.
			Wait.For(delegate { return Call(delegate { return Get<ContextMenu>("mnuChatMenu").MenuItems.Count; }) == 1; }, "the conversation menu");
			// BeginInvoke, so the test does not wait while the click opens the chat window.
			Form.BeginInvoke(new Action(delegate { Get<ContextMenu>("mnuChatMenu").MenuItems[0].PerformClick(); }));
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
			// Skipped when the thread has died or the window was closed already.
			if (FThread.IsAlive && !Form.IsDisposed)
			{
				Do(delegate
				{
					// A copy, because closing a form changes Application.OpenForms during the
					// loop.
					foreach (Form f in new System.Collections.ArrayList(Application.OpenForms))
					{
						if (f is frmChat) f.Close();
					}
					Form.Close();
				});
			}
		}
	}

	public class Wait
	{
		public static void For(Func<bool> Condition, string What)
		{
			// Polls every 50 ms; fails once 20 s have passed without the condition.
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!Condition())
			{
				Assert.True(DateTime.Now < end, "timed out waiting for " + What);
				Thread.Sleep(50);
			}
		}
	}
}
