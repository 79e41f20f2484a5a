using System;
using System.Xml.Linq;
using NLog;
using SharpXMPP.XMPP;
using SharpXMPP.XMPP.Client.Elements;

namespace DotNetXmppPipe
{
    /// <summary>
    /// The network half of the pipe: signs in through CustomXMPPClient, writes each incoming
    /// message body to stdout, sends stdin's lines and the system metrics to the peer, the last
    /// other entity that sent this account a message or a presence.
    /// </summary>
    public class XmppNetwork
    {
        private static readonly XNamespace Ping = "urn:xmpp:ping";
        private static readonly Logger logger = LogManager.GetLogger("DotNetXmppPipe.XmppNetwork");

        private readonly CustomXMPPClient m_client;
        private readonly SystemMetrics m_systemMetrics = new SystemMetrics();
        private volatile JID m_peer;

        public XmppNetwork(string userName, string password)
        {
            m_client = new CustomXMPPClient(new JID(userName), password);
            m_client.SetPort(5222);
            m_client.Message += (sender, message) =>
            {
                SetPeer(message.From);
                if (message.Text != null)
                    Console.WriteLine(message.Text);
            };
            m_client.Presence += (sender, presence) =>
            {
                if (!SetPeer(presence.From))
                    return;
                if (presence.Type == null)
                    m_systemMetrics.ClientConnected();
                else if (presence.Type == "unavailable")
                    m_systemMetrics.ClientDisconnect();
            };
            m_client.Iq += (sender, iq) =>
            {
                if (iq.Type != "get" || iq.Element(Ping + "ping") == null)
                    return;
                m_client.Send(new XMPPIq("result", (string)iq.Attribute("id")) { To = iq.From });
                m_systemMetrics.ClientPing();
            };
            m_systemMetrics.MetricsUpdated += (sender, metrics) =>
                SendMessage(metrics.ToXML().ToString(SaveOptions.DisableFormatting), null);
        }

        /// <summary>
        /// Connects and signs in; CustomXMPPClient then announces the presence.
        /// </summary>
        public void Login()
        {
            m_client.Connect();
        }

        public void SendUniversalSDPMessage(string line)
        {
            SendMessage(line, null);
        }

        /// <summary>
        /// Sends the text after the leading ':' as chat.
        /// </summary>
        public void SendChatMessage(string line)
        {
            SendMessage(line.Substring(1), "chat");
        }

        public void SendPing()
        {
            var ping = new XMPPIq("get") { To = new JID(m_client.Jid.Domain) };
            ping.Add(new XElement(Ping + "ping"));
            m_client.Send(ping);
        }

        public void SendPresence()
        {
            m_client.Send(new XMPPPresence());
        }

        public void SendPresenceOffline()
        {
            m_client.Send(new XMPPPresence { Type = "unavailable" });
        }

        /// <summary>
        /// Takes the sender as the peer when it is another entity; returns whether it was one.
        /// </summary>
        private bool SetPeer(JID from)
        {
            if (from == null || from.BareJid == m_client.Jid.BareJid)
                return false;
            m_peer = from;
            return true;
        }

        private void SendMessage(string text, string type)
        {
            var peer = m_peer;
            if (peer == null)
            {
                logger.Warn("No peer to send to yet; message dropped.");
                return;
            }
            m_client.Send(new XMPPMessage { To = peer, Type = type, Text = text });
        }
    }
}
