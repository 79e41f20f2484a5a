/*
 * Extends the SharpXMPP TCP connection for the jabber:client namespace, optionally announcing
 * presence on sign-in, attaching bookmark and roster managers to itself, and letting callers set
 * the TCP port through SetPort.
 */
using SharpXMPP;
using SharpXMPP.XMPP;
using SharpXMPP.XMPP.Client.Elements;
using SharpXMPP.XMPP.Client.Capabities;
using SharpXMPP.XMPP.Client.MUC.Bookmarks;
using SharpXMPP.XMPP.Client.Roster;

namespace DotNetXmppPipe
{

    class CustomXMPPClient : XmppTcpConnection
    {
        /// <summary>
        /// With autoPresence true, a bare presence stanza goes out on every SignedIn event; the
        /// flag is also handed to both managers.
        /// </summary>
        public CustomXMPPClient(JID jid, string password, bool autoPresence = true) : base ("jabber:client", jid, password)
        {
            this.SignedIn += (sender, args) =>
            {
                if (autoPresence)
                {
                    var presence = new XMPPPresence();
                    this.Send(presence);
                }
            };
            this.BookmarkManager = new BookmarksManager(this, autoPresence);
            this.RosterManager = new RosterManager(this, autoPresence);
        }

        /// <summary>
        /// Never assigned, so it stays null.
        /// </summary>
        public CapabilitiesManager CapbilitiesManager { get; private set; }

        public BookmarksManager BookmarkManager {  get; private set; }
        public RosterManager RosterManager { get; private set; }

        // override tcp port
        protected override int TcpPort { get; set; }
        // make public wrapper for setting the port
        public void SetPort(int port) => TcpPort = port;
    }
}
