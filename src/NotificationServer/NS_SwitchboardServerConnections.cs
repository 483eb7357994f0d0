/*
 * Opens switchboard sessions for the notification connection, both ones we start and ones we are
 * invited to. ConnectToSwitchBoard queues a contact's address and asks for a switchboard with XFR
 * SB. Each usable XFR SB reply takes the oldest queued address, builds a SwitchBoardConnection and
 * starts a new conversation on it. An RNG line instead builds a connection that joins an existing
 * session. Both paths pass our address, learned from an earlier USR OK line. OnSwitchboardIssues
 * receives each new connection before the join call.
 */
using System;
using System.Text.RegularExpressions;
using MsnClient.ServerCommon;
using MsnClient.SwitchBoardServer;
using MsnClient.Utils;
using System.Collections;

namespace MsnClient.NotificationServer
{
    /// <summary>
    /// This class deals with the switch boards servers, when we say to the notification server that we want to talk to some one.
    /// The NS transfers us to a SW where we connect and deal with the conversations.
    /// </summary>
    public class SwitchboardServerConnections : AbstractProtocalHandler 
    {
        /// <summary>
        /// First-in, first-out queue of addresses waiting for an XFR SB reply. Replies are matched
        /// to requests purely by arrival order.
        /// </summary>
        private Queue FConnectionsToEstablish;
        /// <summary>
        /// Our own address from USR OK. It stays null until that line arrives and is passed to
        /// every join.
        /// </summary>
        private string FUserName;

        public SwitchboardServerConnections(ProxyConnection proxy):base(proxy)
        {
            try
            {
                FConnectionsToEstablish = new Queue();
                // Command words declared for this handler.
                PROTOCALS_KNOWN = new string[] { "XFR", "USR","RNG" };
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {NotificationServerLogin(ProxyConnection proxy):base(proxy)} With message :" + e.Message);
            }
        }
        public override void ProcessMessage(string Protocal, string MessageSegments)
        {
        }
        public override void ProcessMessage(string[] MessageSegments)
        {
            try
            { 
                switch (MessageSegments[0].ToUpper())
                {

                    case "XFR":
                        TransferToServer(MessageSegments);
                        break;
                    case "USR":
                        // Only the OK form of USR is used, and it supplies our address for later
                        // joins.
                        if (MessageSegments[2] == "OK")
                        {
                            FUserName = MessageSegments[3];
                        }
                        break;
                    case "RNG": JoinConversation(MessageSegments);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {public override void ProcessMessage(string[] MessageSegments)} With message :" + e.Message );
            }
        }

        /// <summary>
        /// Pushes the email address we wanting to talk to onto the Connection Establishing queue
        /// and request from the NS a Switchboard which we can talk from
        /// </summary>
        /// <param name="UserToconnect">Pushes the email address we wanting to talk to onto the Connection Establishing queue</param>
        public void ConnectToSwitchBoard(string UserToconnect)
        {
            // The address is queued before the request is sent, so it is already waiting when the
            // matching XFR reply is processed.
            FConnectionsToEstablish.Enqueue(UserToconnect);
            SendMessage("XFR", "SB\r\n");
        }

        private void TransferToServer(string[] MessageSegments)
        {
            try
            {
                // XFR SB fields: segment 3 is host:port, segment 4 must be CKI and segment 5 is
                // the auth string. If the queue is empty, the address is malformed or the auth
                // type differs, the reply is ignored and nothing is dequeued.
                if (MessageSegments[2].ToUpper() == "SB")
                {   
                        Console.Out.WriteLine("SB connecting");
                        string[] sAuthServer = Regex.Split(MessageSegments[3], ":");
                        if (sAuthServer.Length == 2 && FConnectionsToEstablish.Count > 0 && MessageSegments[4] == "CKI")
                        {
                            //Connect and ready to go
                            Console.Out.WriteLine("SBConnecting to " + sAuthServer[0] + " : " + sAuthServer[1]);
                            string UserEmailToConnectTo = (string)FConnectionsToEstablish.Dequeue();
                            string CheckSum = MessageSegments[5];
                            string sIP = sAuthServer[0];
                            // A non-numeric port throws after the address was dequeued; the catch
                            // logs it and disconnects, so that request is lost.
                            int iPort = int.Parse(sAuthServer[1]);
                            SwitchBoardConnection SBServer = new SwitchBoardConnection(FProxy);
                            if (onSwitchboardConversation != null)
                            {
                                // Subscribers receive the connection before JoinNewConversation is
                                // called on it.
                                onSwitchboardConversation(SBServer);
                            }
                            SBServer.JoinNewConversation(FUserName, UserEmailToConnectTo, sIP, iPort,CheckSum);
                            
                        }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {private void TransferToServer(string[] MessageSegments)} With message :" + e.Message);
                Disconnect();
            }
        }
        private void JoinConversation(string[] MessageSegments)
        {
            try
            {
                    // RNG fields: segment 1 is the session id, 2 is host:port, 3 is CKI and 4 is
                    // the auth string. For example, "RNG 123 host:1863 CKI abc" joins session 123
                    // on host port 1863. A non-numeric id or port throws, is logged and leads to
                    // Disconnect.
                    string[] sAuthServer = Regex.Split(MessageSegments[2], ":");
                    if (sAuthServer.Length == 2 && MessageSegments[3] == "CKI")
                    {
                        Console.Out.WriteLine("SB joining to " + sAuthServer[0] + " : " + sAuthServer[1]);
                        int iPort = int.Parse(sAuthServer[1]);
                        string sIP = sAuthServer[0];
                        int sessionID = int.Parse(MessageSegments[1]);
                        string CheckSum = MessageSegments[4];
                        SwitchBoardConnection SBServer = new SwitchBoardConnection(FProxy);
                        if (onSwitchboardConversation != null)
                        {
                            onSwitchboardConversation(SBServer);
                        }
                        SBServer.JoinExsistingConversation(FUserName, sIP, iPort, CheckSum, sessionID);
                        
                    }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {private void TransferToServer(string[] MessageSegments)} With message :" + e.Message);
                Disconnect();
            }
        }
        #region events
        public delegate void TriggerOnSwitchboardIssues(SwitchBoardConnection Switchboard);
        private event TriggerOnSwitchboardIssues onSwitchboardConversation;
        public event TriggerOnSwitchboardIssues OnSwitchboardIssues
        {
            add
            {
                onSwitchboardConversation += value;
            }
            remove
            {
                onSwitchboardConversation -= value;
            }
        }
        #endregion
    }
}
