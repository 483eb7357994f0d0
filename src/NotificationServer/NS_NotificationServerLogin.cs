/*
 * Drives sign-in on the notification connection as a chain of reply-triggered requests.
 * SendInitialLoginCommands sends VER, CVR and USR TWN I. The VER reply picks the key pair later
 * used to answer CHL challenges. The USR TWN S reply fetches login URLs over HTTP, requests a
 * ticket and sends it back; USR OK then creates FME and sends SYN and GCF. The GCF reply starts a
 * fixed series of URL requests tracked in URLToGet. Both the end of that series and each CHG reply
 * raise OnLoginCompleated with FME, while XFR NS moves the connection to another host.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using MsnClient.ServerCommon;
using MsnClient.Utils;
using System.Windows.Forms;
using System.Collections;

namespace MsnClient.NotificationServer
{
    /// <summary>
    /// This The first server that we connect to Authenticates us, and passes us off to which ever switchboard we need.
    /// </summary>
    public class NotificationServerLogin : AbstractProtocalHandler
    {
        /// <summary>
        /// Key pair used to answer CHL. CheckProtocalSupport replaces it according to the protocol
        /// version the server accepts.
        /// </summary>
        private string CLIENT_ID = "<MSNP12_PRODUCT_KEY>";
        private string PROD_ID = "<MSNP12_PRODUCT_ID>";
        /// <summary>
        /// Name of the last URL request sent, so each URL reply knows which request comes next. It
        /// stays null until the GCF reply arrives.
        /// </summary>
        private string URLToGet;
        /// <summary>
        /// Read once from the PassportNexus application setting when the object is built;
        /// GetNexusUrls requests it.
        /// </summary>
        private string FNexusUrl = System.Configuration.ConfigurationSettings.AppSettings.Get("PassportNexus");

        private string CVR_CurrentVersion;
        private string CVR_MinimumRecomendedVersion;
        private string CVR_DownloadLocation;
        private string CVR_WebSite;
        /// <summary>
        /// Filled by GetNexusUrls and null until a fetch succeeds. TweenerAuthentication checks for
        /// null before asking for a ticket.
        /// </summary>
        private Hashtable FPassportURLS;
        /// <summary>
        /// Credentials kept from SendInitialLoginCommands until the USR TWN S reply arrives later
        /// and needs them.
        /// </summary>
        private string FUserName = null;
        private string FPassword = null;

        /// <summary>
        /// Created only on USR OK. PRP and CHG replies write to it, so they rely on USR OK having
        /// come first; otherwise the null access is caught and logged.
        /// </summary>
        private MsnUser FME = null;

        public NotificationServerLogin(ProxyConnection proxy)
            : base(proxy)
        {
            try
            {
                // Command words declared for this handler.
                PROTOCALS_KNOWN = new string[] { "PRP", "VER", "CVR", "USR", "XFR", "CHL", "QRY", "CHG", "URL", "GCF", "UBX" };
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
                // Dispatch is case-insensitive. Any exception from a case, such as a short reply,
                // is logged by the catch at the end, and no disconnect happens here.
                string sCommand = MessageSegments[0].ToUpper();
                switch (sCommand)
	            {
                    case "VER":
                        CheckProtocalSupport(MessageSegments);
                        break;
                    case "CVR":
                        GetCurrentVersion(MessageSegments);
                        break;
                    case "USR": 
                        TweenerAuthentication(MessageSegments);
                        break;
                    case "XFR": 
                        TransferToServer(MessageSegments);
                        break;
                    case "CHL": 
            // Segment 2 is the server's challenge. The QRY reply carries the product id, the
            // literal length 32 and the computed response, which depends on the key pair chosen
            // from the VER reply.
            Console.Out.WriteLine("seg" + MessageSegments.Length);
                        
                        SendMessage("QRY",PROD_ID + " 32\r\n" +
                        ChallangeGenarator.CreateChallengeResponse(CLIENT_ID, PROD_ID, MessageSegments[2]));
                            break;
                    case "QRY": 
                        // The server's QRY reply is answered with a bare PNG.
                        SendMessage("PNG\r\n");
                        break;
                    case "URL": 
                        // Each URL reply requests the next name in the fixed order PROFILE,
                        // FOLDERS, ADDRBOOK, COMPOSE, CHGMOB, PERSON, CHAT. The reply to CHAT
                        // raises OnLoginCompleated instead of sending. Any other URLToGet value,
                        // including null before GCF, ignores the reply.
                        switch (URLToGet)
                        {
                            case "PROFILE":
                                SendMessage("URL", "FOLDERS\r\n");
                                URLToGet = "FOLDERS";
                                break;
                            case "FOLDERS":
                                SendMessage("URL", "ADDRBOOK\r\n");
                                URLToGet = "ADDRBOOK";
                                break;
                            case "ADDRBOOK":
                                SendMessage("URL", "COMPOSE\r\n");
                                URLToGet = "COMPOSE";
                                break;
                            case "COMPOSE":
                                SendMessage("URL", "CHGMOB\r\n");
                                URLToGet = "CHGMOB";
                                break;
                            case "CHGMOB":
                                SendMessage("URL", "PERSON\r\n");
                                URLToGet = "PERSON";
                                break;
                            case "PERSON":
                                SendMessage("URL", "CHAT\r\n");
                                URLToGet = "CHAT";
                                break;
                            case "CHAT":
                                if (onLoggedIn != null)
                                {
                                    onLoggedIn(FME);
                                }
                                break;
                            default:
                                break;
                        }

                         break;
                    case "GCF": 

                        // URLToGet is set to PROFILE to start the chain, so the first URL reply is
                        // matched to the PROFILE request.
                        URLToGet = "PROFILE";
                        SendMessage("URL", "PROFILE 0x0409\r\n");
                        break;
                    case "PRP": 
                        // Only the MFN property is used: its URL-decoded segment 2 becomes our
                        // display name.
                        if (MessageSegments[1] == "MFN")
                        {
                            FME.DisplayName_F = urlDecode(MessageSegments[2]);
                        }
                        break;
                    case "CHG": 
                        
                            // After a state change is confirmed, a UUX payload is sent with its
                            // character count as the length prefix. OnLoginCompleated then fires
                            // again. FME gets the new state from segment 2 only when a subscriber
                            // exists.
                            string dataPaypload = "<Data><PSM></PSM><CurrentMedia>\\0Office\\01\\0Office Message\\0Microsoft word\\0</CurrentMedia></Data>";
                        SendMessage("UUX", dataPaypload.Length + "\r\n" + dataPaypload);

                        if (onLoggedIn != null)
                        {
                            FME.OnlineState = MessageSegments[2];
                            onLoggedIn(FME);
                        }

                        break;
                    case "UBX": 
                        // UBX lines are only logged, using segments 1 and 2.
                        Console.Out.WriteLine("UBX " + MessageSegments[1] + " " + MessageSegments[2]);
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

        public void SendInitialLoginCommands(String UserName,String Password)
        {
            try
            {
                FUserName = UserName;
                FPassword = Password;
                // All three opening commands go out back to back without waiting. Their replies
                // are handled one by one in ProcessMessage. VER offers MSNP12 and MSNP11.
                SendMessage("VER", "MSNP12 MSNP11 CVR0\r\n");
                SendMessage("CVR", "0x0409 winnt 6.1 i386 MSNMSGR 7.5.0311 msmsgs " + UserName + "\r\n");
                SendMessage("USR", "TWN I " + UserName + "\r\n");
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {public void SendInitialLoginCommands( string UserName, string Password)} With message : " + e.Message);
            }
        }

        private void CheckProtocalSupport(string[] MessageSegments)
        {
            try
            {
                // Every segment is scanned, including the command word and transaction id. MSNP12
                // wins and stops the loop; MSNP11 is taken but the loop continues. So "VER 1
                // MSNP11 MSNP12 CVR0" ends with the MSNP12 pair. If neither appears, the
                // connection is dropped.
                bool bFoundCorrectProtocal = false;

                foreach (string sSupportedProtocal in MessageSegments)
                {
                    if (sSupportedProtocal == "MSNP12")
                    {
                        bFoundCorrectProtocal = true;
                        CLIENT_ID = "<MSNP12_PRODUCT_KEY>";
                        PROD_ID = "<MSNP12_PRODUCT_ID>";
                        break;
                    }
                    else if (sSupportedProtocal == "MSNP11")
                    {
                        bFoundCorrectProtocal = true;
                        CLIENT_ID = "<MSNP11_PRODUCT_KEY>";
                        PROD_ID = "<MSNP11_PRODUCT_ID>";
                    }
                }
                if (!bFoundCorrectProtocal)
                {
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {private void CheckProtocalSupport(string[] MessageSegments)} With message :" + e.Message);
            }
        }

        private void GetCurrentVersion(string[] MessageSegments)
        {
            try
            {
                // CVR fields are read at positions 2, 4, 5 and 6, and segment 3 is skipped. A
                // reply with fewer than seven segments throws partway, leaving the earlier fields
                // set.
                CVR_CurrentVersion = MessageSegments[2];
                CVR_MinimumRecomendedVersion = MessageSegments[4];
                CVR_DownloadLocation = MessageSegments[5];
                CVR_WebSite = MessageSegments[6];
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {private void GetCurrentVersion(string[] MessageSegments)} With message :" + e.Message);
            }
        }

        private void GetNexusUrls()
        {
            try
            {
                // The PassportURLs response header is parsed as comma-separated key=value pairs.
                // For example, "DALogin=host/path,X=y" gives FPassportURLS["DALogin"] =
                // "host/path". Text after a second '=' in a pair is dropped. A non-OK status
                // leaves FPassportURLS as it was, and an exception disconnects.
                HttpWebRequest webreq = FProxy.CreateWebRequest(FNexusUrl);
                HttpWebResponse webrsp = (HttpWebResponse)webreq.GetResponse();
                if (webrsp.StatusCode == HttpStatusCode.OK)
                {
                    FPassportURLS = new Hashtable();
                    string[] sURLS = webrsp.Headers["PassportURLs"].Split(',');
                    foreach (string sURLSegment in sURLS)
                    {
                        string[] sSplitSegment = sURLSegment.Split('=');
                        FPassportURLS[sSplitSegment[0]] = sSplitSegment[1];
                    }
                }
                webrsp.Close();
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {private void GetNexusUrls()} With message :" + e.Message);
                Disconnect();
            }
        }

        private void TweenerAuthentication(string[] MessageSegments)
        {
            try
            {
                if (MessageSegments[2] == "TWN" && MessageSegments[3] == "S")
                {
                    GetNexusUrls();
                    string sTicket = (FPassportURLS == null) ? "" : GetTickets(FUserName, FPassword, MessageSegments[4], "https://" + FPassportURLS["DALogin"]);
                    if (sTicket == "")
                    {
                        Disconnect();
                    }
                    else
                    {
                        SendMessage("USR", "TWN S " + sTicket + "\r\n");
                    }
                }
                else if (MessageSegments[2] == "OK")
                {
                    // For USR OK, segment 3 is our own address. SYN and GCF are then sent, and the
                    // GCF reply starts the URL chain in ProcessMessage.
                    FME = new MsnUser();
                    FME.EmailAddress_N = MessageSegments[3];
                    SendMessage("SYN", "0 0\r\n");
                    SendMessage("GCF", "Shields.xml\r\n");
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {TweenerAuthentication(string[] MessageSegments)} With message :" + e.Message);
                Disconnect();
            }
        }

        /// <summary>
        /// Puts the URI-escaped credentials and the server's challenge string into one
        /// Authorization header and reads the Authentication-Info reply header. It returns the
        /// ticket text, or an empty string on any failure; TweenerAuthentication treats empty as
        /// failure and disconnects.
        /// </summary>
        public string GetTickets(string User,string Password, string Ticket, string server)
        {
            try
            {
                HttpWebRequest httpReq = FProxy.CreateWebRequest(server);
                httpReq.Headers.Add("Authorization", "Passport1.4 OrgVerb=GET,OrgURL=http%3A%2F%2Fmessenger%2Emsn%2Ecom,sign-in=" + Uri.EscapeDataString(User) + ",pwd=" + Uri.EscapeDataString(Password) + "," + Ticket);

                HttpWebResponse httpRsp = (HttpWebResponse)httpReq.GetResponse();
                HttpStatusCode StatusCode = httpRsp.StatusCode;
                WebHeaderCollection aHeaders = httpRsp.Headers;
                httpRsp.Close();
                // The non-short-circuit | is applied to two bools here, so OK or Found both go on
                // to the header check.
                if (StatusCode == HttpStatusCode.OK | StatusCode == HttpStatusCode.Found)
                {
                    // The match includes the trailing comma, so only "da-status=success," and
                    // "da-status=redir," are acted on. Any other status falls through to the empty
                    // return.
                    string sStatus = Regex.Match(aHeaders["Authentication-Info"], @"da-status=\w+,").Value;
                    if (sStatus == "da-status=success,")
                    {
                        string sToken = aHeaders["Authentication-Info"];

                        // The greedy pattern runs from the first "'t=" to the last quote in the
                        // header, and Substring strips the two quotes. For example,
                        // from-PP='t=abc&p=xyz' yields t=abc&p=xyz. With no match, Value is empty
                        // and Substring throws into the catch.
                        string sQuotedTicket = Regex.Match(sToken, "'t=[\\W\\w]+'").Value;

                        return sQuotedTicket.Substring(1, sQuotedTicket.Length - 2);
                    }
                    else if (sStatus == "da-status=redir,")
                    {
                        // A redirect is followed only to an absolute https Location, by calling
                        // this method again with the same credentials and challenge. Otherwise the
                        // connection is dropped and empty is returned.
                        string sLocation = aHeaders["Location"];
                        Uri redirectUri;
                        if (Uri.TryCreate(sLocation, UriKind.Absolute, out redirectUri) && redirectUri.Scheme == Uri.UriSchemeHttps)
                        {
                            return GetTickets(User,Password,Ticket, sLocation);
                        }
                        Disconnect();
                    }
                }
                else
                {
                    Disconnect();
                }
            }
            catch (Exception e)
            {
                // Any exception shows this message box, then logs, and the method returns an empty
                // string.
                MessageBox.Show("Please check your Email address and password ","Unable to validate username and password",MessageBoxButtons.OK,MessageBoxIcon.Error);
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {public string GetTickets(string User, string Password, string Ticket, string server)} With message :" + e.Message);
                
            }
            return "";
        }

        private void TransferToServer(string[] MessageSegments)
        {
            try
            {
                // For XFR NS, segment 3 must be exactly host:port; for example, "host:1863"
                // connects to host on port 1863. Any other shape disconnects, and XFR replies of
                // other types are ignored here.
                if (MessageSegments[2].ToUpper() == "NS")
                {
                    //This will be the Nexus server we need to transfer to
                    string[] sAuthServer = Regex.Split(MessageSegments[3], ":");
                    if (sAuthServer.Length == 2)
                    {
                        ConnectTo(sAuthServer[0], int.Parse(sAuthServer[1]));
                    }
                    else
                    {
                        Disconnect();
                    }
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_NotificationServerLogin.cs {private void TransferToServer(string[] MessageSegments)} With message :" + e.Message);
                Disconnect();
            }
        }


        #region events
        public delegate void TriggerOnLoggedIn(MsnUser user);
        private event TriggerOnLoggedIn onLoggedIn;
        public event TriggerOnLoggedIn OnLoginCompleated
        {
            add
            {
                onLoggedIn += value;
            }
            remove
            {
                onLoggedIn -= value;
            }
        }
        #endregion
    }
}
