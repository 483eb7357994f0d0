/*
 * Signs in to one switchboard connection in one of two modes, chosen by the constructor. The
 * constructor taking an id is for an existing session: LoginExsistingToSwitchBoard sends ANS, and
 * the ANS reply raises OnLoginCompleated. The constructor taking a contact address is for a new
 * session: LoginNewToSwitchBoard sends USR. The USR OK reply then sends CAL to invite that
 * contact, and the contact's JOI raises OnLoginCompleated.
 */
using System;
using MsnClient.ServerCommon;
using MsnClient.Utils;
using MsnClient.NotificationServer;

namespace MsnClient.SwitchBoardServer
{
    /// <summary>
    /// Once we have a connection to the send a user to a valid NS server we send them this
    /// so they may auth us.
    /// </summary>
    public class SB_Authentication : AbstractProtocalHandler 
    {
        private string FOurEmail;
        private string FEmailToConnectTo;
        private string FChallange;
        /// <summary>
        /// The session id is set only by the existing-session constructor, and FEmailToConnectTo
        /// only by the new-session one.
        /// </summary>
        private int FID;
       
        public SB_Authentication(ProxyConnection Proxy,string OurEmail ,string Challange, int ID)
            : base(Proxy)
        {
            // Existing-session instances also declare ANS, the reply to
            // LoginExsistingToSwitchBoard.
            PROTOCALS_KNOWN = new string[] { "USR", "JOI","ANS" };
            FOurEmail = OurEmail;
            FChallange = Challange;
            FID = ID;
        }
        
        public SB_Authentication(ProxyConnection Proxy,string OurEmail, string EmailToConnectTo, string Challange)
            : base(Proxy)
        {
            PROTOCALS_KNOWN = new string[] { "USR", "JOI" };
            FOurEmail = OurEmail;
            FChallange = Challange;
            FEmailToConnectTo = EmailToConnectTo;
        }
        public void LoginNewToSwitchBoard()
        {
            // The payload is our address followed by the auth string from the XFR SB reply.
            SendMessage("USR",FOurEmail + " " + FChallange + "\r\n");
        }
        public void LoginExsistingToSwitchBoard()
        {
            // The session id from the RNG line follows our address and the auth string.
            SendMessage("ANS", FOurEmail + " " + FChallange + " " + FID +"\r\n");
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

                    case "USR": UserOK(MessageSegments);
                        break;
                    // JOI and ANS raise the same event with no arguments, so subscribers cannot
                    // tell which one occurred. The event fires for every JOI line received.
                    case "JOI":
                        if (onLoginCompleated != null)
                        {
                            onLoginCompleated();
                        }
                        break;
                    case "ANS":
                        if (onLoginCompleated != null)
                        {
                            onLoginCompleated();
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("SB_Authentication.cs {public override void ProcessMessage(string[] MessageSegments)} With message :" + e.Message);
            }
        }

        private void UserOK(string[] MessageSegments)
        {
            try
            {
                // On USR OK, the contact given at construction is invited with CAL.
                if (MessageSegments[2] == "OK")
                {
                    //should be able to text to the contact here
                        SendMessage("CAL", FEmailToConnectTo + "\r\n");
                        
                    
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("SB_Authentication.cs {TweenerAuthentication(string[] MessageSegments)} With message :" + e.Message);
            }
        }
        #region events
        public delegate void TriggerOnLoginCompleated();
        private event TriggerOnLoginCompleated onLoginCompleated;
        public event TriggerOnLoginCompleated OnLoginCompleated
        {
            add
            {
                onLoginCompleated += value;
            }
            remove
            {
                onLoginCompleated -= value;
            }
        }
        #endregion
    }
}
