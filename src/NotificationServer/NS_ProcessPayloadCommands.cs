using System;
using MsnClient.ServerCommon;
using MsnClient.Utils;

namespace MsnClient.NotificationServer
{
    /// <summary>
    /// This class deals with payload that needs to be sent from client to server, it currently is of limited use
    /// </summary>
    public class ProcessPayloadCommands : AbstractProtocalHandler
    {
        public ProcessPayloadCommands(ProxyConnection proxy)
            : base(proxy)
        {
            try
            {
                // The only entry is an empty string, so this handler claims no real command, and
                // both overloads do nothing.
                PROTOCALS_KNOWN = new string[] { "" };
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("NS_ProcessPayloadCommands.cs {NotificationServerLogin(ProxyConnection proxy):base(proxy)} With message :" + e.Message);
            }
        }
        public override void ProcessMessage(string[] MessageSegments)
        {
            
        }
        public override void ProcessMessage(string protocal, string MessageSegments)
        {
        }

    }
}
