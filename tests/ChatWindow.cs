using System;
using System.Windows.Forms;

namespace MsnClient.Tests
{
	/// <summary>
	/// A conversation window that the program opened.
	/// </summary>
	public class ChatWindow
	{
		public frmChat Form;

		/// <summary>
		/// All test windows share one UI thread, so Application.OpenForms lists the chat windows of
		/// both main windows. Other excludes the one already claimed, so the second call finds the
		/// other side's window.
		/// </summary>
		public static ChatWindow WaitForNew(ClientWindow Owner, ChatWindow Other)
		{
			ChatWindow chat = new ChatWindow();
			Wait.For(delegate
			{
				return Owner.Call(delegate
				{
					foreach (Form f in Application.OpenForms)
					{
						// Where several windows match, the last one in the list wins.
						if (f is frmChat && f.Visible && (Other == null || f != Other.Form)) chat.Form = (frmChat)f;
					}
					return chat.Form != null;
				});
			}, "a chat window");
			return chat;
		}

		/// <summary>
		/// Starts a conversation from one main window with a contact signed in at the other, and
		/// waits until both chat windows show it started.
		/// </summary>
		public static ChatWindow Start(ClientWindow From, ClientWindow To, string Contact, out ChatWindow ToChat)
		{
			From.StartConversation(Contact);
			ChatWindow fromChat = WaitForNew(From, null);
			ToChat = WaitForNew(To, fromChat);
			fromChat.WaitFor("Conversation Started");
			ToChat.WaitFor("Conversation Started");
			return fromChat;
		}

		private T Get<T>(string Name)
		{
			return ClientWindow.Field<T>(Form, Name);
		}

		public string Text()
		{
			// Controls are read through Invoke because only the UI thread may touch them.
			return (string)Form.Invoke(new Func<string>(delegate { return Get<Control>("FChatWebBrowser").Text; }));
		}

		public void WaitFor(string Text)
		{
			Wait.For(delegate { return this.Text().Contains(Text); }, "the chat window to show " + Text);
		}

		/// <summary>
		/// Types a message and clicks the skin's send link.
		/// </summary>
		public void Send(string Message)
		{
			Form.Invoke(new Action(delegate
			{
				Get<TextBox>("txtMessageToSend").Text = Message;
				object nil = null;
				// Navigating to this address stands for a click on the skin's send link.
				Get<AxSHDocVw.AxWebBrowser>("FSkinWebBrowser").Navigate("xcm:CHAT", ref nil, ref nil, ref nil, ref nil);
			}));
		}
	}
}
