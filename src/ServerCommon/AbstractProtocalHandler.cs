using System;
using MsnClient.Utils;
using MsnClient.NotificationServer;
using System.Text.RegularExpressions;
using System.Globalization;


namespace MsnClient.ServerCommon
{
	/// <summary>
	/// Abstract class AbstractProtocalHandler.
	/// 
	/// Allow us to handle the MSN idivudual protocals as classes and simplify our main referene class
	/// 
	/// We can then add more functionality when we know what to look for in the protocals
	/// </summary>
	public abstract class AbstractProtocalHandler
	{
		/// <summary>
		/// Protocol handlers never touch the socket. They raise events that the owning connection
		/// wires to its socket and counter.
		/// </summary>
		protected ProxyConnection FProxy;
		/// <summary>
		/// Subclass constructors must assign this. KnowHowToProcess iterates it and throws if it is
		/// still null.
		/// </summary>
		protected string[] PROTOCALS_KNOWN = null;
		public AbstractProtocalHandler(ProxyConnection Proxy)
		{
			FProxy = Proxy;
		}

		/// <summary>
		/// Fires the send message event with the protocal text and the data to send
		/// </summary>
		protected void SendMessage(string ProtocalText, string DataToSend)
		{
			// With no subscriber, the message is dropped without error.
			if(OnSentMessage != null)
			{
				OnSentMessage(ProtocalText, DataToSend);
			}
		}

		/// <summary>
		/// A condinged version of SendMessage where there is no DataToSend ( equals null ) and just the
		/// ProtocalText is sent.
		/// <remark>
		/// This works nicely for messages send without a transaction ID
		/// </remark>
		/// </summary>
		/// <param name="ProtocalText"></param>
		protected void SendMessage(string ProtocalText)
		{
			if(OnSentMessage != null)
			{
				// A null DataToSend tells the owner to send the text exactly as given, with no
				// transaction ID inserted.
				OnSentMessage(ProtocalText, null);
			}
		}
		/// <summary>
		/// Fires the open connection event
		/// </summary>
		protected void ConnectTo(string Server, int port)
		{
			if(OnConnectTo != null)
			{
				OnConnectTo(Server, port);
				
			}
		}
		/// <summary>
		/// Fires the disconnect event
		/// </summary>
		protected void Disconnect()
		{
			if(OnDisconnect != null)
			{
				OnDisconnect();
			}
		}

		/// <summary>
		/// Exact, case-sensitive match against PROTOCALS_KNOWN.
		/// </summary>
		public bool KnowHowToProcess(string Protcal)
		{

			foreach(string p in PROTOCALS_KNOWN)
				if( p == Protcal)
					return true;

			return false;

		}
		#region Trigger defs
		public delegate void DoConnectTo(string Server, int Port);
		public delegate void DoDisconnect();
		public delegate void DoSendMessage(string ProtocalText, string DataToSend);


		#endregion
		public abstract void ProcessMessage(string[] MessageSegments);
		public abstract void ProcessMessage(string Protocal, string MessageSegments);

		/// <summary>
		/// Handler for the event when trying to Connect to a particular server
		/// ( TCP )
		/// </summary>
		public event DoConnectTo OnConnectTo;
		/// <summary>
		/// Handler for the event when this part of the
		/// protocal is sending data to the server
		/// </summary>
		public event DoSendMessage OnSentMessage;
		/// <summary>
		/// Handler for the event when for disconnecting from
		/// the server
		/// </summary>
		public event DoDisconnect OnDisconnect;

		#region Helper Functions

		public string urlDecode( string sEncoded )
		{

			// Only % followed by exactly two hex digits is replaced. Each escape becomes one
			// character on its own, so "%41" becomes "A" and "%C3%A9" becomes two characters.
			String Out = Regex.Replace( sEncoded, "%[a-fA-F0-9]{2}" , new MatchEvaluator(UnescapeText)  );
			return Out;

		}

		private static string UnescapeText(Match m)
		{
			try
			{
				string tempHex = m.ToString();
				tempHex = tempHex.Remove(0, 1);
				long hexVal = long.Parse(tempHex,NumberStyles.AllowHexSpecifier   );
				// Two hex digits are at most 0xFF, so the checked cast fits. If anything throws,
				// the escape text is returned unchanged.
				char c = checked((char)hexVal);
				return "" + c;
			}
			catch(Exception e)
			{
				System.Console.Out.WriteLine(e.Message);
				return m.ToString();
			}

		}

		#endregion
	}
}
