/*
 * Builds and updates an in-memory contact list from notification-server lines. The array overload
 * of ProcessMessage routes each line by its command word. LSG adds a group entry. LST parses a
 * contact's name=value fields into an MsnUser, stored in FUsers under its N value. ILN, NLN and
 * FLN look up that stored user and change its state and details. Every contact added or updated is
 * passed to OnContactOnline subscribers. A presence line for an address that no LST line has added
 * ends in that method's catch block and is only logged.
 */
using System;
using System.Text.RegularExpressions;
using MsnClient.ServerCommon;
using MsnClient.Utils;
using System.Collections;

namespace MsnClient.NotificationServer
{
    /// <summary>
    /// This is the the class that handles the building up of the Notification servers email and ui lists.
    /// </summary>
    public class NotificationServerContactList : AbstractProtocalHandler
    {
        public NotificationServerContactList(ProxyConnection proxy)
            : base(proxy)
        {
            // Command words declared for this handler. UBX is listed here but falls to the default
            // case of the dispatch below and is ignored.
            PROTOCALS_KNOWN = new string[] { "UBX", "LSG", "LST", "BRP", "PRP", "NLN", "ILN", "FLN" };
            FUserGroups = new Hashtable();
            FUsers = new Hashtable();
        }
       
        /// <summary>
        /// Changes the Server state of the client. Valid incoming stat values are NLN,BSY,IDL,AWY,HDN,BRB,PHN,LUN
        /// </summary>
        /// <param name="sState">Valid incoming stat values are NLN,BSY,IDL,AWY,HDN,BRB,PHN,LUN</param>
        public void ChangeState(string sState)
        {
            // The state word is followed by " 0". For example, ChangeState("BSY") passes "BSY
            // 0\r\n" as the CHG payload.
            SendMessage("CHG", sState + " 0\r\n");
        }

        /// <summary>
        /// The switch has only a default case, so every call with the string overload returns
        /// without effect.
        /// </summary>
        public override void ProcessMessage(string Protocal, string MessageSegments)
        {
            try
            {
                switch (Protocal.ToUpper())
                {
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_ProcessPayloadCommands.cs {public override void ProcessMessage(string[] MessageSegments)} With message :" + e.Message);
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpper. AddGroup has no try/catch of its own,
        /// unlike the other handlers called here, so its exceptions leave this method.
        /// </summary>
        public override void ProcessMessage(string[] MessageSegments)
        {
            switch (MessageSegments[0].ToUpper())
            {
                case "LSG":
                    AddGroup(MessageSegments);
                    break;
                case "LST":
                    AddUser(MessageSegments);
                    break;
                case "BRP":
                    AddBlog(MessageSegments);
                    break;
                case "PRP":
                    AddMobileSettings(MessageSegments);
                    break;
                case "NLN":
                    NowOnline(MessageSegments);
                    break;
                case "ILN":
                    InitialOnline(MessageSegments);
                    break;
                case "FLN":
                    Offline(MessageSegments);
                    break;
                default:
                    break;
            }
        }
       
        private void AddGroup(string[] MessageSegments)
        {
            // Segment 2 is the key and segment 1 the value. Hashtable.Add throws ArgumentException
            // for a key already present, so a repeated LSG key throws out of ProcessMessage.
            FUserGroups.Add(MessageSegments[2], MessageSegments[1]);
            Console.Out.WriteLine(MessageSegments[2]);
        }


        private void AddUser(string[] MessageSegments)
        {
            try
            {
                MsnUser User = new MsnUser();
                for (int i = 1; i < MessageSegments.Length; i++)
                {
                    string sUserAtribs = MessageSegments[i];
                    // Only sParts[1] is read, so a value that itself contains '=' is cut at its
                    // first '='.
                    string[] sParts = Regex.Split(sUserAtribs, "=", RegexOptions.IgnoreCase);
                    switch (sParts[0].ToUpper())
                    {
                        case "F":
                            User.DisplayName_F = urlDecode(sParts[1].Trim());
                            break;
                        case "N":
                            User.EmailAddress_N = sParts[1];
                            break;
                        case "C":
                            User.UserGUID_C = sParts[1];
                            break;
                        default:
                            if (sParts[0].Trim() != "")
                            {
                                // A bare token with a hyphen after its first character is split on
                                // commas into IncludedLists. Any other bare token must parse as an
                                // integer, e.g. "12" sets Capabalities to 12; otherwise int.Parse
                                // throws and the whole contact is dropped by the catch.
                                if (sParts[0].ToUpper().IndexOf("-") > 0)
                                {

                                    User.IncludedLists = sParts[0].Split(',');
                                }
                                else
                                {
                                    User.Capabalities = int.Parse(sParts[0].Trim());
                                }
                            }
                            break;

                    }
                }
                if (User.DisplayName_F == null)
                    User.DisplayName_F = "[" + User.EmailAddress_N + "]";
                // If no N field was present the key is null and the Hashtable indexer throws, so
                // the contact is only logged. The indexer replaces an earlier entry for the same
                // address instead of throwing like Add.
                FLastUserProcessed = User.EmailAddress_N;
                FUsers[FLastUserProcessed] = User;
                SendContact(User);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("Add user error" + e.Message);
            }
        }

        private void AddBlog(string[] MessageSegments)
        {
        }

        private void AddMobileSettings(string[] MessageSegments)
        {
        }

        private void InitialOnline(string[] MessageSegments)
        {
            try
            {
                // ILN fields sit one position later than NLN's: state at 2, address at 3, display
                // name at 4, and optional client id at 5 and object at 6. Segment 1 is not read.
                MsnUser User = (MsnUser)FUsers[MessageSegments[3]];
                User.OnlineState = MessageSegments[2];
                User.DisplayName_F = urlDecode(MessageSegments[4]);
                if (MessageSegments.Length > 5)
                    User.ClientID = MessageSegments[5];

                if (MessageSegments.Length > 6)
                {
                    User.MSNObject = urlDecode(MessageSegments[6]);
                }
                // Writing the user back keeps the stored entry current even if the lookup returned
                // a copy.
                FUsers[MessageSegments[3]] = User;
                SendContact(User);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("ILN error" + e.Message + " " + MessageSegments.Length);
            }
        }

        private void NowOnline(string[] MessageSegments)
        {
            try
            {
                // NLN fields: state at 1, address at 2, display name at 3, and optional client id
                // at 4 and object at 5.
                MsnUser User = (MsnUser)FUsers[MessageSegments[2]];
                User.OnlineState = MessageSegments[1];
                User.DisplayName_F = urlDecode(MessageSegments[3]);
                if (MessageSegments.Length > 4)
                    User.ClientID = MessageSegments[4];
                if (MessageSegments.Length > 5)
                {
                    User.MSNObject = urlDecode(MessageSegments[5]);

                }
                FUsers[MessageSegments[2]] = User;
                SendContact(User);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NLN error" + e.Message);
            }
        }

        private void Offline(string[] MessageSegments)
        {
            try
            {
                MsnUser User = (MsnUser)FUsers[MessageSegments[1]];
                // FLN carries only the address at segment 1. The state becomes the literal "FLN"
                // and all other stored details are kept.
                User.OnlineState = "FLN";
                FUsers[MessageSegments[1]] = User;
                SendContact(User);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("FLN error" + e.Message);
            }
        }

        #region events
        public delegate void DoContactOnline(MsnUser UserDetails);
        private event DoContactOnline onContactOnline;
        public event DoContactOnline OnContactOnline
        {
            add
            {
                onContactOnline += value;
            }
            remove
            {
                onContactOnline -= value;
            }
        }
        /// <summary>
        /// Fires for additions, presence changes and sign-offs alike. With no subscribers the
        /// change is kept only in FUsers. A subscriber's exception lands in the calling method's
        /// catch where one exists.
        /// </summary>
        private void SendContact(MsnUser UserDetails)
        {
            if (onContactOnline != null)
            {
                onContactOnline(UserDetails);
            }
        }
        #endregion

        #region private Data Members
        
        /// <summary>
        /// FUserGroups maps LSG segment 2 to segment 1.
        /// </summary>
        private Hashtable FUserGroups;
        /// <summary>
        /// Maps contact address, the N value, to its MsnUser; it is filled by LST lines and read by
        /// every presence line.
        /// </summary>
        private Hashtable FUsers;
        private string FLastUserProcessed;

        #endregion
    }
}
