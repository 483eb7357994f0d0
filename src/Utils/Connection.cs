/*
 * Wraps a proxy-capable TCP socket with blocking connect and send calls and an event-driven
 * receive loop. Connect and Send start asynchronous operations and then wait on a ManualResetEvent
 * that their callbacks set, whether the operation succeeds or fails. After connecting, a chain of
 * receives gathers decoded UTF-8 text in a DataReciever until no more bytes are waiting, raises
 * OnDataRecieve with that text and starts the next receive. ProxyConnection holds SOCKS and web
 * proxy settings and builds sockets and web requests from them; ConnectionSocket opens its sockets
 * through it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Org.Mentalis.Network.ProxySocket;

namespace MsnClient.Utils
    {

    /// <summary>
    /// State for one receive: the socket it was issued on, the buffer BeginReceive fills, and the
    /// text gathered so far for the current block.
    /// </summary>
    public class DataReciever 
       {
        public const int DEFAULT_BUFFER_SIZE = 2048;
        public ProxySocket FConnectionSocket;
        public byte[] FBytesReceived;
        public string sRecievedData;

       public DataReciever(ProxySocket ConnectionSocket)
           {
           FConnectionSocket = ConnectionSocket;
           FBytesReceived = new byte[DEFAULT_BUFFER_SIZE];
           }
       }

    public class ConnectionSocket
        {

        private ProxyConnection FProxy;
        private ProxySocket FConnectionSocket;
        /// <summary>
        /// DoConnected sets this on success or failure, and Connect waits on it.
        /// </summary>
        private System.Threading.ManualResetEvent FConnectionCompleated = new ManualResetEvent(false);
        /// <summary>
        /// Send resets this and DoSend sets it.
        /// </summary>
        private System.Threading.ManualResetEvent FSendingCompleated = new ManualResetEvent(false);
        /// <summary>
        /// DoDataReceived sets this and StartRecieveing waits on it. Nothing resets it, so only the
        /// first wait actually blocks.
        /// </summary>
        private System.Threading.ManualResetEvent FRecieveingCompleated = new ManualResetEvent(false);
        /// <summary>
        /// A single stateful decoder serves every receive, so a multi-byte UTF-8 character split
        /// across two reads is held back and completed on the next read.
        /// </summary>
        private Decoder FDecoder = Encoding.UTF8.GetDecoder();
        
        public ConnectionSocket()
            {
            FProxy = new ProxyConnection();
            FConnectionSocket = null;
            } 
        /// <summary>
        /// Replaces the no-proxy settings created by the chained constructor.
        /// </summary>
        public ConnectionSocket(ProxyConnection proxy):this() 
            {
            FProxy = proxy;
            }

        /// <summary>
        /// Throws when there is no socket, because it was never connected or was disconnected, or
        /// when the socket reports that it is not connected. The callbacks rely on this to reach
        /// their catch blocks.
        /// </summary>
        private void TestConnected()
            {
            if (FConnectionSocket == null)
                {
                throw new Exception("Socket was never connected TestConnected() failed");
                }

            if (!FConnectionSocket.Connected)
                {
                throw new Exception("Socket is no longer connected TestConnected() failed");
                }
            }

        /// <summary>
        /// The order is: release the wait in Connect, raise OnConnected, then start receiving, so
        /// subscribers can send before any reply is read. On failure the event is still set so that
        /// Connect returns, and then the socket is closed.
        /// </summary>
        private void DoConnected(IAsyncResult ar) 
            {
            try
                {
                FConnectionSocket.EndConnect (ar);
                TestConnected();
                FConnectionCompleated.Set();

                if (FOnConnected != null) FOnConnected(this);

                StartRecieveing();
                }
            catch (Exception ex)
                {
                //Mustn't delete this
                FConnectionCompleated.Set();
                Console.Out.WriteLine("Error On doconnected Socket : " + ex.Message + "\r\n" + ex.StackTrace);
                Disconnect();
                }
            }

        private void DoDataReceived(IAsyncResult ar)
            {
            try
                {
                TestConnected();
                DataReciever dr = ar.AsyncState as DataReciever;
                int nBytesRec = dr.FConnectionSocket.EndReceive (ar);
                Console.Out.WriteLine(nBytesRec + " - " + dr.FConnectionSocket.Available);
                // With 2048-byte reads, 5000 bytes that arrive together are read as 2048, 2048 and
                // 904. The first two reads leave bytes Available and carry their text forward, and
                // only the third raises OnDataRecieve, with the text of all 5000 bytes. A
                // zero-byte read means the peer closed, so the socket is disconnected.
                if (nBytesRec > 0) 
                    {
                    char[] aChars = new char[FDecoder.GetCharCount(dr.FBytesReceived, 0, nBytesRec)];
                    FDecoder.GetChars(dr.FBytesReceived, 0, nBytesRec, aChars, 0);
                    dr.sRecievedData += new string(aChars);
                    if (dr.FConnectionSocket.Available == 0)
                        {
                        if (FOnDataRecieve != null) FOnDataRecieve(this, dr.sRecievedData);
                        FRecieveingCompleated.Set();
                        // The next receive starts only if this read's socket is still the current
                        // one, so a read on an old socket does not start reading a newer one.
                        if (dr.FConnectionSocket == FConnectionSocket) StartRecieveing();
                        }
                    else 
                        {
                        FRecieveingCompleated.Set();
                        // Passes the gathered text to the next DataReciever, so the block keeps
                        // growing.
                        StartRecieveing(dr.sRecievedData);
                        }                    
                    }
                else
                    {
                    //Mustn't delete this
                    FRecieveingCompleated.Set();
                    Disconnect();
                    }
                }
            catch(Exception ex)
                {
                //Mustn't delete this
                FRecieveingCompleated.Set();
                Console.Out.WriteLine("Error On do-datarecieved Socket : " + ex.Message);
                }
            }

        private void DoSend(IAsyncResult ar)
            {
            try 
                {
                TestConnected();
                Socket s = ar.AsyncState as Socket;
                int nBytesSent = s.EndSend (ar);
                if (FOnDataSent != null) FOnDataSent(this, nBytesSent);
                FSendingCompleated.Set();
                }
            catch (Exception ex)
                {
                //Mustn't delete this
                FSendingCompleated.Set();
                Console.Out.WriteLine("Error On dosend Socket : " + ex.Message);
                // Disconnects only when the failed send was on the current socket, so a late
                // failure from an old socket leaves a newer connection alone.
                if (ar.AsyncState == FConnectionSocket) Disconnect();
                }
            }

        /// <summary>
        /// Blocks until DoConnected signals. Calling Disconnect first closes any previous socket
        /// and raises OnDisonnected if that socket was still connected. Errors, including a null
        /// socket from CreateSocket, are logged and end in Disconnect.
        /// </summary>
        public void Connect(string Server, int Port)
            {
            try  
                {
                Disconnect();
                
                IPAddress ip = Dns.Resolve(Server).AddressList[0];
                IPEndPoint ep = new IPEndPoint (ip, Port);
                FConnectionSocket = FProxy.CreateSocket();
                FConnectionSocket.Blocking = false;
                FConnectionCompleated.Reset();
                // Connects by host name and port, and passes the socket itself as the callback
                // state.
                FConnectionSocket.BeginConnect(Server, Port, new AsyncCallback(DoConnected), FConnectionSocket);
                FConnectionCompleated.WaitOne();
                }
            catch (Exception ex)
                {
                Console.Out.WriteLine("Error On connect Socket : " + ex.Message);
                Disconnect();
                }
            }
        
        public void Send (string Message)
            {
            try 
                {
                TestConnected();
                byte[] aDataToSend = Encoding.UTF8.GetBytes(Message);
                // Reset before BeginSend, so the wait below holds until this send's callback runs.
                FSendingCompleated.Reset();
                FConnectionSocket.BeginSend(aDataToSend, 0, aDataToSend.Length, SocketFlags.None, new AsyncCallback(DoSend), FConnectionSocket);
                FSendingCompleated.WaitOne();
                }
            catch (Exception ex)
                {
                Console.Out.WriteLine("Error On send Socket : " + ex.Message);
                Disconnect();
                }
            }
        
        /// <summary>
        /// Issues one receive on the current socket, carrying RecievedData as the text gathered so
        /// far. The overload that passes an empty string begins a new block.
        /// </summary>
        private void StartRecieveing (string RecievedData)
            {
            try 
                {
                DataReciever drCallbackInfo = new DataReciever(FConnectionSocket);
                drCallbackInfo.sRecievedData = RecievedData;
                FConnectionSocket.BeginReceive(drCallbackInfo.FBytesReceived, 0, drCallbackInfo.FBytesReceived.Length, 
                                                SocketFlags.None, new AsyncCallback(DoDataReceived), drCallbackInfo);
                FRecieveingCompleated.WaitOne();
                }
            catch(Exception ex)
                {
                Console.Out.WriteLine("Error " + ex.Message);
                }
            }

        private void StartRecieveing () 
            {
            StartRecieveing("");
            }

        /// <summary>
        /// OnDisonnected is raised only when a connected socket is closed; a socket that is not
        /// connected is closed without an event. Either way the field becomes null, which makes
        /// later TestConnected calls throw.
        /// </summary>
        public void Disconnect()
            {
            try
                {
                if ((FConnectionSocket != null) && FConnectionSocket.Connected)
                    {
                    FConnectionSocket.Shutdown(SocketShutdown.Both);
                    FConnectionSocket.Close();
                    FConnectionSocket = null;
                    if (FOnDisonnected != null) FOnDisonnected(this);
                    }
                else if (FConnectionSocket != null)
                    {
                    FConnectionSocket.Close();
                    FConnectionSocket = null;
                    }
                }
            catch (Exception ex)
                {
                Console.Out.WriteLine("Error On disconnect Socket : " + ex.Message);
                Disconnect();
                }
            }
        
        //Events

        public delegate void TriggerOnDataRecieve(ConnectionSocket Sender, string DataRecieved);
        /// <summary>
        /// Raised once for each gathered block, from the receive callback.
        /// </summary>
        private TriggerOnDataRecieve FOnDataRecieve;
        public event TriggerOnDataRecieve OnDataRecieve
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnDataRecieve = (TriggerOnDataRecieve) Delegate.Combine(FOnDataRecieve, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnDataRecieve = (TriggerOnDataRecieve) Delegate.Remove(FOnDataRecieve, value);}
            }
        
        public delegate void TriggerOnConnected(ConnectionSocket Sender);        
        private TriggerOnConnected FOnConnected;
        public event TriggerOnConnected OnConnected
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnConnected = (TriggerOnConnected) Delegate.Combine(FOnConnected, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnConnected = (TriggerOnConnected) Delegate.Remove(FOnConnected, value);}
            }
        
        public delegate void TriggerOnDisconnected(ConnectionSocket Sender);
        private TriggerOnDisconnected FOnDisonnected;
        public event TriggerOnDisconnected OnDisonnected
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnDisonnected = (TriggerOnDisconnected) Delegate.Combine(FOnDisonnected, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnDisonnected = (TriggerOnDisconnected) Delegate.Remove(FOnDisonnected, value);}
            }

        public delegate void TriggerOnDataSent(ConnectionSocket Sender, int NumOfBytes);
        private TriggerOnDataSent FOnDataSent;
        public event TriggerOnDataSent OnDataSent
            {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {FOnDataSent = (TriggerOnDataSent) Delegate.Combine(FOnDataSent, value);}
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {FOnDataSent = (TriggerOnDataSent) Delegate.Remove(FOnDataSent, value);}
            }
        }

    /// <summary>
    /// Proxy settings applied to new sockets and web requests. The default constructor means no
    /// proxy is used.
    /// </summary>
    public class ProxyConnection 
        {

        private SocksProxyType FSocksProxyType;
        private string FSocksProxyUserName;
        private string FsocksProxyPassword;
        private string FSocksProxyServer;
        private string FWebProxyServer;
        private int FSocksProxyPort;
        private int FWebProxyPort;

        public ProxyConnection() 
            {
            FSocksProxyType = SocksProxyType.none;
            FSocksProxyUserName = "";
            FSocksProxyUserName = "";
            FSocksProxyServer = "";
            FWebProxyServer = "";
            FSocksProxyPort = 0;
            FWebProxyPort = 0;
            }

        public ProxyConnection(string SocksProxyServer, int SocksProxyPort, SocksProxyType ProxyType, string WebProxyServer, int WebProxyPort, string User, string Password):this()
            {
            FSocksProxyServer = SocksProxyServer;
            FSocksProxyPort = SocksProxyPort;
            FSocksProxyType = ProxyType;
            FWebProxyServer = WebProxyServer;
            FWebProxyPort = WebProxyPort;

            FSocksProxyUserName = User;
            FsocksProxyPassword = Password;
            }

        /// <summary>
        /// The SOCKS endpoint and credentials are set only when a SOCKS type is chosen. The proxy
        /// host is resolved here, so a host that cannot be resolved makes this return null.
        /// </summary>
        public ProxySocket CreateSocket()
            {
            try 
                {
                ProxySocket s = new ProxySocket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (FSocksProxyType != SocksProxyType.none) 
                    {
                    IPEndPoint proxyEP = new IPEndPoint(Dns.Resolve(FSocksProxyServer).AddressList[0], FSocksProxyPort);
            
                    s.ProxyEndPoint = proxyEP;
                    s.ProxyUser = FSocksProxyUserName;
                    s.ProxyPass = FsocksProxyPassword;
                    }
        
                switch (FSocksProxyType) 
                    {
                    case SocksProxyType.socks4:
                        s.ProxyType = ProxyTypes.Socks4;
                        break;

                    case SocksProxyType.socks5:
                        s.ProxyType = ProxyTypes.Socks5;
                        break;

                    case SocksProxyType.none:
                        s.ProxyType = ProxyTypes.None;
                        break;
                    }

                return s;
                }
            catch (Exception ex)
                {
                Console.Error.WriteLine ("Socket creation failure : " + ex.Message);
                return null;
                }
            }

        public HttpWebRequest CreateWebRequest (string Address)
            {
            try
                {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create (Address);    
                // A web proxy is applied only when both host and port are set. An empty host or a
                // port of 0 leaves the request's default proxy in place.
                if (FWebProxyServer.Length > 0 && FWebProxyPort > 0) 
                    {
                    request.Proxy = new WebProxy (FWebProxyServer, FWebProxyPort);
                    }
                return request;
                }
            catch (Exception ex)
                {
                Console.Out.WriteLine("Web request creation failure : " + ex.Message);
                // Failures such as an invalid address are logged, and the caller gets null.
                return null;
                }
            }
        }

    }
