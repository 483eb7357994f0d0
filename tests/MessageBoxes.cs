using System;
using System.Threading;
using System.Windows.Forms;

namespace MsnClient.Tests
{
	/// <summary>
	/// Answers the program's message boxes as a user would, and tells their captions.
	/// </summary>
	public class MessageBoxes : IDisposable
	{
		private Thread FWatcher;
		private bool FStop;
		private string FCaption;

		public MessageBoxes()
		{
			FWatcher = new Thread(delegate()
			{
				while (!FStop)
				{
					try
					{
						foreach (Form f in Application.OpenForms)
						{
							if (f.GetType().Name == "MessageBoxForm" && f.Visible)
							{
								// Keeps only the latest caption; WaitForCaption takes it and
								// clears it, so the next call waits for a new box.
								FCaption = f.Text;
								// The form belongs to the UI thread, so it is closed through
								// BeginInvoke.
								f.BeginInvoke(new Action(f.Close));
							}
						}
					}
					catch (InvalidOperationException)
					{
						// A window opened or closed while the list was read: read it again
					}
					Thread.Sleep(100);
				}
			});
			FWatcher.IsBackground = true;
			FWatcher.Start();
		}

		public string WaitForCaption()
		{
			Wait.For(delegate { return FCaption != null; }, "a message box");
			string caption = FCaption;
			FCaption = null;
			return caption;
		}

		public void Dispose()
		{
			FStop = true;
			// The watcher sees FStop within one 100 ms sleep.
			FWatcher.Join();
		}
	}
}
