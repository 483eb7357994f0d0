/*
 * Runs one notification-server session over a single socket. StartConnectionSequence stores the
 * credentials and connects, and the connected event starts the login handler. Every received block
 * is logged, then offered to the login, contact-list and switchboard handlers by its command code.
 * The handlers never touch the socket; they raise connect, disconnect and send events that this
 * class turns into socket calls, numbering each outgoing command from a shared transaction
 * counter. Results come back up as this class's own events: login done, contact state changes,
 * switchboard sessions, plus raw sent and received text.
 */
using System;
using MsnClient.Utils;
using MsnClient.NotificationServer;
using System.Text.RegularExpressions;
using MsnClient.SwitchBoardServer;
using MsnClient.ServerCommon;

namespace MsnClient.NotificationServer
{
	/// <summary>
	/// Summary description for NotificationServerConnection.
	/// </summary>
	public class NotificationServerConnection
	{
		/// <summary>
		/// Shared by all handlers' outgoing commands; it is reset to 0 on each
		/// StartConnectionSequence, so the first numbered command carries 1.
		/// </summary>
		private int FTransactionID;

		
		public NotificationServerConnection(): this(new ProxyConnection())
		{

		}
		/// <summary>
		/// The login and contact-list handlers get connect, disconnect and send wired here. The
		/// switchboard handler gets only send and its own issues event, so its commands also draw
		/// from FTransactionID.
		/// </summary>
		public NotificationServerConnection(ProxyConnection proxy)
		{
			FProxy = proxy;
			FConnection = new ConnectionSocket(FProxy);
			FConnection.OnConnected += new ConnectionSocket.TriggerOnConnected(FConnection_OnConnected);
			FConnection.OnDataRecieve += new ConnectionSocket.TriggerOnDataRecieve(FConnection_OnDataRecieve);
			FConnection.OnDataSent += new ConnectionSocket.TriggerOnDataSent(FConnection_OnDataSent);
			FConnection.OnDisonnected += new ConnectionSocket.TriggerOnDisconnected(FConnection_OnDisonnected);
			
			FNSLogin = new NotificationServerLogin(FProxy);
			FNSLogin.OnConnectTo += new AbstractProtocalHandler.DoConnectTo(this.OnConnectTo);
			FNSLogin.OnDisconnect += new AbstractProtocalHandler.DoDisconnect(this.OnDisconnect);
			FNSLogin.OnSentMessage += new AbstractProtocalHandler.DoSendMessage(this.OnSentMessage);
			FNSLogin.OnLoginCompleated += new NotificationServerLogin.TriggerOnLoggedIn(this.FNSLogin_OnLoginCompleated);


			FNSContactList = new NotificationServerContactList(FProxy);
			FNSContactList.OnConnectTo += new AbstractProtocalHandler.DoConnectTo(this.OnConnectTo);
			FNSContactList.OnDisconnect += new AbstractProtocalHandler.DoDisconnect(this.OnDisconnect);
			FNSContactList.OnSentMessage += new AbstractProtocalHandler.DoSendMessage(this.OnSentMessage);
			FNSContactList.OnContactOnline += new NotificationServerContactList.DoContactOnline(this.OnContactOnlineStateChange);

			FNSSwitchboardConnections = new SwitchboardServerConnections(FProxy);
            FNSSwitchboardConnections.OnSentMessage += new AbstractProtocalHandler.DoSendMessage(this.OnSentMessage);
			FNSSwitchboardConnections.OnSwitchboardIssues += new SwitchboardServerConnections.TriggerOnSwitchboardIssues(this.FNSSwitchboardConnections_OnSwitchboardIssues);
		}
		public void ChatWith(string UserName)
		{
			FNSSwitchboardConnections.ConnectToSwitchBoard(UserName);
		}
		public void StartConnectionSequence(string UserName, string Password)
		{
			FTransactionID = 0;
			FUserName = UserName;
			FPassword = Password;

			// This only opens the socket. Login commands wait for FConnection_OnConnected, which
			// reads the FUserName and FPassword just stored, so these must be set first.
			OnConnectTo(SERVER, PORT);
			
		}

		public void StopConnectionSequence()
		{
			try
			{
				// OUT carries its own CRLF and no transaction ID; if the send throws, the socket
				// is closed directly instead.
				SendMessage("OUT\r\n");
			}
			catch
			{
				FConnection.Disconnect();
			}
			
		}

		#region Events
		private void FConnection_OnConnected(ConnectionSocket Sender)
		{
			// Login starts before subscribers hear OnConnected.
			FNSLogin.SendInitialLoginCommands(FUserName, FPassword);
			if(OnConnected != null)
			{
				OnConnected();
			}
		}

		private void FNSLogin_OnLoginCompleated(MsnUser user)
		{
			if(OnLoginCompleated != null)
			{
				OnLoginCompleated(user);
			}
		}

		private void FConnection_OnDataRecieve(ConnectionSocket Sender, string DataRecieved)
		{
			//if we want to log the connection
			if(OnDataRecieve != null)
			{
				OnDataRecieve(DataRecieved);
			}
			//we need to parse the DataRecieved and decide where to send it
			ProcessIncommingData(DataRecieved);

		}
		private void FConnection_OnDataSent(ConnectionSocket Sender, int NumOfBytes)
		{

		}

		private void FConnection_OnDisonnected(ConnectionSocket Sender)
		{
			if(OnDisconnected != null)
			{
				OnDisconnected();
				System.Console.Out.WriteLine("Disconnected");
			}
			else System.Console.Out.WriteLine("Disconnected without notice"); 
		}

		/// <summary>
		/// All outgoing text passes here and nothing is appended, so callers supply any line
		/// ending; OnDataSent fires only after Send returns.
		/// </summary>
		private void SendMessage(string DataToSend)
		{
			FConnection.Send(DataToSend);
			if(OnDataSent != null)
			{
				OnDataSent(DataToSend);
			}
		}



		# region Handler Events
		private void OnConnectTo(string Server, int Port)
		{
			FConnection.Connect(Server, Port);
		}

		private void OnDisconnect()
		{
			FConnection.Disconnect();
		}
		/// <summary>
		/// The counter advances on every call, even when no ID is written. With the counter at 2,
		/// ("CHG", "NLN") sends "CHG 3 NLN"; with null data only the protocol text goes out.
		/// </summary>
		private void OnSentMessage(string ProtocalText, string DataToSend)
		{
			FTransactionID++;
			if(DataToSend == null)
				SendMessage(ProtocalText);
			else
				SendMessage(ProtocalText + " " + FTransactionID + " " + DataToSend);
		}


		private void OnContactOnlineStateChange(MsnUser OnlineUser)
		{
			//we can use the users state to change some icons/images
			if(OnOnlineState != null)
				OnOnlineState(OnlineUser);
		}
		#endregion

		public void ChangeOnlineState(string State)
		{
			// Matching is case-insensitive, so "nln" passes as NLN; codes outside the list, FLN
			// among them, are dropped without error.
			State = State.ToUpper();
			if((State== "NLN") || (State== "BSY") || (State== "AWY") || (State== "IDL") ||
				   (State== "PHN")||(State== "BRB") || (State== "HDN")|| (State== "LUN") )
			{
				FNSContactList.ChangeState(State);
			}
		}
		#endregion

		public void Disconnect()
		{
			FConnection.Disconnect();
		}



		#region incomming data processing
		private void ProcessIncommingData(string incommingData)
		{
			//Split on the CRLF/ cariage return
			string[] data = Regex.Split(incommingData,"[\r\n]",RegexOptions.IgnoreCase);

			//just in case the response comes on one line
			string[] firstLine = Regex.Split(data[0],"\\s",RegexOptions.IgnoreCase);

			// First pass: the whole block goes to each handler that knows the first token of the
			// first line.
			if(FNSLogin.KnowHowToProcess(firstLine[0]))
				FNSLogin.ProcessMessage(firstLine[0],incommingData);

			if(FNSContactList.KnowHowToProcess(firstLine[0]))
				FNSContactList.ProcessMessage(firstLine[0],incommingData);

			if(FNSSwitchboardConnections.KnowHowToProcess(firstLine[0]))
				FNSSwitchboardConnections.ProcessMessage(firstLine[0],incommingData);


			System.Console.Out.WriteLine(">>>" + incommingData);

			// Second pass: each non-empty line is split on whitespace and offered again by its own
			// first token. A handler that knows a command can therefore see it both as the whole
			// block and as the line.
			foreach(string d in data)
			{
				string line = d.Trim();
				if(line.Length > 0)
				{
					string[] msgSegments = Regex.Split(line,"\\s",RegexOptions.IgnoreCase);
					if(FNSLogin.KnowHowToProcess(msgSegments[0]))
						FNSLogin.ProcessMessage(msgSegments);

					if(FNSContactList.KnowHowToProcess(msgSegments[0]))
						FNSContactList.ProcessMessage(msgSegments);

					if(FNSSwitchboardConnections.KnowHowToProcess(msgSegments[0]))
						FNSSwitchboardConnections.ProcessMessage(msgSegments);
				}

			}

		}

		#endregion

		#region Triggers
		public delegate void TriggerOnDisconnecting();
		public delegate void TriggerOnIncomming(string DataRecieved);
		public delegate void TriggerOnOutgoing(string DataSent);
		public delegate void TriggerConnected();
		public delegate void TriggerOnContactOnlineState(MsnUser UserDetails);
		public delegate void TriggerOnLoggedIn(MsnUser UserDetails);
		public delegate void TriggerOnSwitchboardIssues(SwitchBoardConnection Switchboard);

		public event TriggerOnOutgoing OnDataSent;
		public event TriggerOnIncomming OnDataRecieve;
		public event TriggerOnDisconnecting OnDisconnected;
		public event TriggerOnContactOnlineState OnOnlineState;
		public event TriggerConnected OnConnected;
		public event TriggerOnLoggedIn OnLoginCompleated;
		public event TriggerOnSwitchboardIssues  OnSwitchboardIssues;

		private void FNSSwitchboardConnections_OnSwitchboardIssues(SwitchBoardConnection Switchboard)
		{
			if(OnSwitchboardIssues != null)
				OnSwitchboardIssues(Switchboard);
		}

		#endregion

		#region private variables
		private const int DEFAULT_BUFFER_SIZE = 1024;

		private ConnectionSocket FConnection;
		private ProxyConnection FProxy;

		private NotificationServerLogin FNSLogin;
		private NotificationServerContactList FNSContactList;
		private SwitchboardServerConnections FNSSwitchboardConnections;

		private string FUserName;

		private string FPassword;

		private const int PORT = 1863;


		/// <summary>
		/// Read once from the MessengerServer application setting when the type is first used; the
		/// port is fixed at 1863.
		/// </summary>
		private static readonly string SERVER = System.Configuration.ConfigurationSettings.AppSettings.Get("MessengerServer");

		# endregion
		
	}
}
