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

		public void WaitForSkin(string Page)
		{
			Wait.For(delegate { return Call(delegate { return Get<Control>("FSkinWebBrowser").Text; }).Contains(Page); }, "skin " + Page);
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
