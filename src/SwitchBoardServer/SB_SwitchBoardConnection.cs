/*
 * Runs one switchboard conversation over a socket. SwitchBoardConnection creates an authentication
 * handler and a Messages handler, wires their events to itself and then connects. Once the socket
 * reports that it is connected, it logs in either as a new participant or into an existing
 * session. Incoming text goes to whichever handler claims its command, and outgoing handler text
 * is numbered with a running transaction ID before it is written to the socket. Handler and socket
 * events are raised again as this class's own events, and Messages turns typed text into a
 * MIME-wrapped MSG command.
 */
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Org.Mentalis.Network.ProxySocket;
using System.Resources;

namespace MsnClient.SwitchBoardServer
    {
    /// <summary>
    /// Handles MSG and NAK. It acts on whole received blocks through the two-argument
    /// ProcessMessage.
    /// </summary>
    public class Messages : ServerCommon.AbstractProtocalHandler
        {
        public Messages(Utils.ProxyConnection proxy) : base(proxy)
            {
            // Sets the inherited command list that this handler answers to MSG and NAK.
            PROTOCALS_KNOWN = new string[] {"MSG","NAK"};
            }

        /// <summary>
        /// Per-line dispatch from SwitchBoardConnection also reaches here for MSG lines. It is
        /// ignored, so a received message is reported once, from the whole-block call.
        /// </summary>
        public override void ProcessMessage(string[] MessageSegments)
            {
            }

        /// <summary>
        /// Protocal is the first word of the block and is compared case-insensitively.
        /// MessageSegments is the whole received text, headers and body, and it is passed unchanged
        /// to OnMessageRecieve. Exceptions thrown by subscribers are caught and logged.
        /// </summary>
        public override void ProcessMessage(string Protocal,string MessageSegments)
            {
            try 
                {
                switch(Protocal.ToUpper())
                    {
                    case "MSG" :
                        //MSG %s TO PASSPORT_EMAIL NICKNAME %d\r\n%s 
                        if (FOnMessageRecieve != null)  FOnMessageRecieve(MessageSegments); 
                        break;

                    case "NAK" :
                        // The server's NAK line is not forwarded; subscribers get a fixed notice
                        // instead.
                        if (FOnMessageFailure != null)  FOnMessageFailure("One or more Messages failed to be deleverd\r\n");
                        break;
                            
                    default: 
                        break;
                    }
                }
            catch(Exception ex)
                {
                Console.Out.WriteLine("SB_Authentication.cs {public override void ProcessMessage(string[] MessageSegments)} With message :" + ex.Message);
                }
            }

        /// <summary>
        /// Each event keeps its subscribers in a private delegate field. The add and remove
        /// accessors lock on the instance, and the raising code calls the field only when it is not
        /// null.
        /// </summary>
        public delegate void TriggerOnMessageRecieve(string Message);
        private TriggerOnMessageRecieve FOnMessageRecieve;
        public event TriggerOnMessageRecieve OnMessageRecieve
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnMessageRecieve = (TriggerOnMessageRecieve) Delegate.Combine(FOnMessageRecieve, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnMessageRecieve = (TriggerOnMessageRecieve) Delegate.Remove(FOnMessageRecieve, value);}
            }

        public delegate void TriggerOnMessageSend(string Message);
        private TriggerOnMessageSend FOnMessageSend;
        public event TriggerOnMessageSend OnMessageSend
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnMessageSend = (TriggerOnMessageSend) Delegate.Combine(FOnMessageSend, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnMessageSend = (TriggerOnMessageSend) Delegate.Remove(FOnMessageSend, value);}
            }

        public delegate void TriggerOnMessageFailure(string Message);
        private TriggerOnMessageFailure FOnMessageFailure;
        public event TriggerOnMessageFailure OnMessageFailure
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnMessageFailure = (TriggerOnMessageFailure) Delegate.Combine(FOnMessageFailure, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnMessageFailure = (TriggerOnMessageFailure) Delegate.Remove(FOnMessageFailure, value);}
            }

        public void Chat(string Message)
            {
            // The blank line after the header block separates the headers from the user's text.
            string MIME = "MIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nX-MMS-IM-Format: FN=Arial; EF=I; CO=0; CS=0; PF=22\r\n\r\n" + Message;
            // The length is the UTF-8 byte count, which matches how ConnectionSocket.Send encodes
            // the text. For example, "héllo" counts as 6, not 5.
            SendMessage("MSG","U " + System.Text.Encoding.UTF8.GetByteCount(MIME) + "\r\n" + MIME);

            // This is raised after the send call returns. It carries the MIME text plus a trailing
            // line break, not the MSG command line.
            if (FOnMessageSend != null)  FOnMessageSend(MIME + "\r\n");
            }

        }



    //SwitchBoardConnection.cs
    public class SwitchBoardConnection
        {
        /// <summary>
        /// Socket shared by both handlers. Each join method replaces it with a new one.
        /// </summary>
        private Utils.ConnectionSocket FConnection;
        private SB_Authentication FSBAuth;
        private Messages FSMessage;
        private Utils.ProxyConnection FProxy;
        /// <summary>
        /// Number put in front of outgoing commands. It starts at 0, so the first command sent with
        /// data carries 1.
        /// </summary>
        private int FTransactionID;
        /// <summary>
        /// Both join methods set this to true. When it is true and OnRequestSwitchBoard has
        /// subscribers, a socket drop raises that event instead of OnDisconnect.
        /// </summary>
        private bool FReconnect;
        /// <summary>
        /// Chooses which login FConnection_OnConnected performs.
        /// </summary>
        private bool FIsJoinExsistingSwitchBoard;

        /// <summary>
        /// Only stores the proxy; nothing connects until one of the join methods runs.
        /// </summary>
        public SwitchBoardConnection(Utils.ProxyConnection Proxy) 
            {
            FProxy = Proxy;
            FTransactionID = 0;
            FConnection = null;
            }

        /// <summary>
        /// Starts a conversation with another participant. The handlers and their wiring must exist
        /// before FConnection.Connect, because the socket's connected callback logs in through
        /// FSBAuth. Failures are logged, not thrown.
        /// </summary>
        public void JoinNewConversation(string OurEmail, string EmailToConnectTo, string Server, int Port, string Challange)
            {
            try
                {
                FReconnect = true;
                FIsJoinExsistingSwitchBoard = false;
                // Create protocals.. NOT using FIsJoinExsistingSwitchBoard Value
                FSBAuth = new SB_Authentication(FProxy, OurEmail, EmailToConnectTo, Challange);
                FSBAuth.OnSentMessage += new ServerCommon.AbstractProtocalHandler.DoSendMessage(FSBAuth_OnSentMessage);
                FSBAuth.OnDisconnect += new ServerCommon.AbstractProtocalHandler.DoDisconnect(FSBAuth_OnDisconnect);
                FSBAuth.OnConnectTo += new ServerCommon.AbstractProtocalHandler.DoConnectTo(FSBAuth_OnConnectTo);
                FSBAuth.OnLoginCompleated += new SB_Authentication.TriggerOnLoginCompleated(FSBAuth_OnLoginCompleated);

                FSMessage = new Messages(FProxy);
                FSMessage.OnMessageFailure += new Messages.TriggerOnMessageFailure(FSMessage_OnMessageFailure);
                FSMessage.OnMessageRecieve += new Messages.TriggerOnMessageRecieve(FSMessage_OnMessageRecieve);
                FSMessage.OnMessageSend += new Messages.TriggerOnMessageSend(FSMessage_OnMessageSend);
                // Both handlers send their output and disconnects to the same methods, so they
                // share one transaction counter and one socket.
                FSMessage.OnSentMessage += new ServerCommon.AbstractProtocalHandler.DoSendMessage(FSBAuth_OnSentMessage);
                FSMessage.OnDisconnect += new ServerCommon.AbstractProtocalHandler.DoDisconnect(FSBAuth_OnDisconnect);

                //Create Connection
                FConnection = new Utils.ConnectionSocket(FProxy);
                FConnection.OnConnected += new Utils.ConnectionSocket.TriggerOnConnected(FConnection_OnConnected);
                FConnection.OnDataRecieve += new Utils.ConnectionSocket.TriggerOnDataRecieve(FConnection_OnDataRecieve);
                FConnection.OnDataSent += new Utils.ConnectionSocket.TriggerOnDataSent(FConnection_OnDataSent);
                FConnection.OnDisonnected += new Utils.ConnectionSocket.TriggerOnDisconnected(FConnection_OnDisonnected);
                FConnection.Connect(Server,Port);
                }
            catch(Exception ex)
                {
                Console.Out.WriteLine("Error at joining" + ex.Message);
                }
            }

        /// <summary>
        /// Needs a prior join, because FSMessage stays null until JoinNewConversation or
        /// JoinExsistingConversation has run.
        /// </summary>
        public void Chat (string sMessage)
            {
            FSMessage.Chat(sMessage);
            }

        /// <summary>
        /// Same setup as JoinNewConversation, but it logs in to an existing session identified by
        /// ID instead of by a contact address.
        /// </summary>
        public void JoinExsistingConversation(string OurEmail, string Server, int Port, string Challange , int ID)
            {
            try
                {
                FReconnect = true;
                FIsJoinExsistingSwitchBoard = true;

                // Create protocals.. NOT using FIsJoinExsistingSwitchBoard Value
                FSBAuth = new SB_Authentication(FProxy, OurEmail, Challange, ID);
                FSBAuth.OnSentMessage += new ServerCommon.AbstractProtocalHandler.DoSendMessage(FSBAuth_OnSentMessage);
                FSBAuth.OnDisconnect += new ServerCommon.AbstractProtocalHandler.DoDisconnect(FSBAuth_OnDisconnect);
                FSBAuth.OnConnectTo += new ServerCommon.AbstractProtocalHandler.DoConnectTo(FSBAuth_OnConnectTo);
                FSBAuth.OnLoginCompleated += new SB_Authentication.TriggerOnLoginCompleated(FSBAuth_OnLoginCompleated);

                FSMessage = new Messages(FProxy);
                FSMessage.OnMessageFailure += new Messages.TriggerOnMessageFailure(FSMessage_OnMessageFailure);
                FSMessage.OnMessageRecieve += new Messages.TriggerOnMessageRecieve(FSMessage_OnMessageRecieve);
                FSMessage.OnMessageSend += new Messages.TriggerOnMessageSend(FSMessage_OnMessageSend);
                FSMessage.OnSentMessage += new ServerCommon.AbstractProtocalHandler.DoSendMessage(FSBAuth_OnSentMessage);
                FSMessage.OnDisconnect += new ServerCommon.AbstractProtocalHandler.DoDisconnect(FSBAuth_OnDisconnect);

                //Create Connection
                FConnection = new Utils.ConnectionSocket(FProxy);
                FConnection.OnConnected += new Utils.ConnectionSocket.TriggerOnConnected(FConnection_OnConnected);
                FConnection.OnDataRecieve += new Utils.ConnectionSocket.TriggerOnDataRecieve(FConnection_OnDataRecieve);
                FConnection.OnDataSent += new Utils.ConnectionSocket.TriggerOnDataSent(FConnection_OnDataSent);
                FConnection.OnDisonnected += new Utils.ConnectionSocket.TriggerOnDisconnected(FConnection_OnDisonnected);
                FConnection.Connect(Server,Port);
                }
            catch(Exception ex)
                {
                Console.Out.WriteLine("Error at joining" + ex.Message);
                }
            }


        //FConnection Methods

        private void FConnection_OnConnected(Utils.ConnectionSocket Sender)
            {
            try
                {
                // Runs from the socket's connect callback, after the connection is confirmed and
                // before the first receive is issued.
                if (!FIsJoinExsistingSwitchBoard) 
                    {
                    FSBAuth.LoginNewToSwitchBoard();
                    }
                else 
                    {
                    FSBAuth.LoginExsistingToSwitchBoard();
                    }
                }

            catch(Exception ex)
                {
                Console.Out.WriteLine("Error at FConnection_OnConnected" + ex.Message);
                }

            }

        private void FConnection_OnDataRecieve(Utils.ConnectionSocket Sender, string DataRecieved)
            {
            try
                {
                // DataRecieved may hold several protocol lines, because ConnectionSocket joins
                // reads together until no bytes are waiting.
                ProcessIncommingData(DataRecieved);
                }
            catch(Exception ex)
                {
                Console.Out.WriteLine("Error at FConnection_OnDataRecieve" + ex.Message);
                }
            }

        private void FConnection_OnDataSent(Utils.ConnectionSocket Sender, int NumOfBytes)
            {
            }

        private void FConnection_OnDisonnected(Utils.ConnectionSocket Sender)
            {
            try
                {
                // For example, with FReconnect true and an OnRequestSwitchBoard subscriber, a
                // dropped socket asks for a new switchboard and OnDisconnect is not raised. With
                // no subscriber, OnDisconnect is raised and the missing handler is logged.
                if (FReconnect)
                    {
                    if (FOnRequestSwitchBoard != null) FOnRequestSwitchBoard(this);
                    else
                        {
                        if (FOnDisconnect != null) FOnDisconnect(this);
                        Console.Out.WriteLine("No OnRequestSwitchBoard() assigned.. ");
                        }
                    }
                else
                    {
                    if (FOnDisconnect != null) FOnDisconnect(this);
                    }
                }
            catch(Exception ex)
                {
                Console.Out.WriteLine("Error at FConnection_OnDisonnected" + ex.Message);
                }
            }


        //Processing messages section
        private void ProcessIncommingData (string incommingData)
            {
            // Splitting on single \r or \n characters leaves an empty entry inside each \r\n pair,
            // so "A 1\r\nB 2" gives "A 1", "" and "B 2". The per-line loop skips these after Trim.
            String[] aMessages = System.Text.RegularExpressions.Regex.Split (incommingData, @"[\r\n]", System.Text.RegularExpressions.RegexOptions.Multiline);
            // The whole block is dispatched first, by the first word of its first line, so a
            // handler such as Messages receives a MSG header together with its body.
            String sCommand = System.Text.RegularExpressions.Regex.Split (aMessages [0], @"\s", System.Text.RegularExpressions.RegexOptions.Multiline)[0];
            // We must check if messages can be handled
                    
            if (FSBAuth.KnowHowToProcess (sCommand))
                {
                // Both handlers are checked separately, so a command that both of them claim
                // reaches both.
                FSBAuth.ProcessMessage (sCommand, incommingData);
                }

            if (FSMessage.KnowHowToProcess (sCommand))
                {
                FSMessage.ProcessMessage (sCommand, incommingData);
                }
            // Now we process every single message

            Console.Out.WriteLine(">>>" + incommingData);
            // In the second pass, each non-empty line is split on whitespace and dispatched by its
            // first word. A handler that already got the block can therefore receive its lines
            // again here.
            foreach (String aMessage in aMessages)
                {
                String sMessage = aMessage.Trim ();

                if (sMessage.Length > 0)
                    {
                    String[] aParameters = System.Text.RegularExpressions.Regex.Split (sMessage, @"\s", System.Text.RegularExpressions.RegexOptions.Multiline);
                    if (FSBAuth.KnowHowToProcess (aParameters [0]))
                        {
                        FSBAuth.ProcessMessage (aParameters);
                        }

                    if (FSMessage.KnowHowToProcess (aParameters [0]))
                        {
                        FSMessage.ProcessMessage (aParameters);
                        }
                                
                    }
                }
            }

        private void SendMessage(string DataToSend)
            {
            FConnection.Send(DataToSend);
            Console.Out.WriteLine("<<<" + DataToSend);
            }

        /// <summary>
        /// Every call increments the counter, even when DataToSend is null and no number is sent.
        /// With data and the counter at 2, ProtocalText "ABC" and data "x" go out as "ABC 3 x". No
        /// line terminator is added here.
        /// </summary>
        private void FSBAuth_OnSentMessage (string ProtocalText, string DataToSend)
            {
            FTransactionID = FTransactionID + 1;
            if(DataToSend != null)
                {
                SendMessage( ProtocalText + " " + FTransactionID.ToString()  + " " + DataToSend);
                }
            else
                {
                SendMessage(ProtocalText);
                }
            }

        /// <summary>
        /// A disconnect raised by either handler goes straight to OnDisconnect, skipping the
        /// FReconnect check that socket drops get.
        /// </summary>
        private void FSBAuth_OnDisconnect()
            {
            if (FOnDisconnect != null) FOnDisconnect(this);
            }

        /// <summary>
        /// Throws if the authentication handler asks to connect elsewhere; a switchboard connection
        /// does not follow such requests.
        /// </summary>
        private void FSBAuth_OnConnectTo(string Server, int Port)
            {
            throw new Exception("Not expected to be used");
            }

        private void FSBAuth_OnLoginCompleated()
            {
            if (FOnLoginCompleated != null) FOnLoginCompleated();
            }


        /// <summary>
        /// This and the next two handlers pass Messages events unchanged to this class's
        /// subscribers.
        /// </summary>
        private void FSMessage_OnMessageFailure(string Message)
            {
            if (FOnMessageFailure != null) FOnMessageFailure(Message);
            }

        private void FSMessage_OnMessageRecieve(string Message)
            {
            if (FOnMessageRecieve != null) FOnMessageRecieve(Message);
            }

        private void FSMessage_OnMessageSend(string Message)
            {
            if (FOnMessageSend != null) FOnMessageSend(Message);
            }


        //Events

        public delegate void TriggerOnConnecting();
        
        public delegate void TriggerOnLoginCompleated();
        private TriggerOnLoginCompleated FOnLoginCompleated;
        public event TriggerOnLoginCompleated OnLoginCompleated
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnLoginCompleated = (TriggerOnLoginCompleated) Delegate.Combine(FOnLoginCompleated, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnLoginCompleated = (TriggerOnLoginCompleated) Delegate.Remove(FOnLoginCompleated, value);}
            }

        /// <summary>
        /// Raised instead of OnDisconnect on a socket drop while FReconnect is set. The argument is
        /// this connection.
        /// </summary>
        public delegate void TriggerOnRequestSwitchBoard(SwitchBoardConnection Switchboard);
        private TriggerOnRequestSwitchBoard FOnRequestSwitchBoard;
        public event TriggerOnRequestSwitchBoard OnRequestSwitchBoard
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnRequestSwitchBoard = (TriggerOnRequestSwitchBoard) Delegate.Combine(FOnRequestSwitchBoard, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnRequestSwitchBoard = (TriggerOnRequestSwitchBoard) Delegate.Remove(FOnRequestSwitchBoard, value);}
            }


        public delegate void TriggerOnMessageRecieve(string Message);
        private TriggerOnMessageRecieve FOnMessageRecieve;
        public event TriggerOnMessageRecieve OnMessageRecieve
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnMessageRecieve = (TriggerOnMessageRecieve) Delegate.Combine(FOnMessageRecieve, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnMessageRecieve = (TriggerOnMessageRecieve) Delegate.Remove(FOnMessageRecieve, value);}
            }

        public delegate void TriggerOnMessageSend(string Message);
        private TriggerOnMessageSend FOnMessageSend;
        public event TriggerOnMessageSend OnMessageSend
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnMessageSend = (TriggerOnMessageSend) Delegate.Combine(FOnMessageSend, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnMessageSend = (TriggerOnMessageSend) Delegate.Remove(FOnMessageSend, value);}
            }

        public delegate void TriggerOnMessageFailure(string Message);
        private TriggerOnMessageFailure FOnMessageFailure;
        public event TriggerOnMessageFailure OnMessageFailure
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnMessageFailure = (TriggerOnMessageFailure) Delegate.Combine(FOnMessageFailure, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnMessageFailure = (TriggerOnMessageFailure) Delegate.Remove(FOnMessageFailure, value);}
            }

        public delegate void TriggerOnDisconnect (SwitchBoardConnection Switchboard);
        private TriggerOnDisconnect FOnDisconnect;
        public event TriggerOnDisconnect OnDisconnect
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnDisconnect = (TriggerOnDisconnect) Delegate.Combine(FOnDisconnect, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnDisconnect = (TriggerOnDisconnect) Delegate.Remove(FOnDisconnect, value);}
            }
        }
    }
