// Stand-in for the SharpXMPP library, which NuGet does not serve: a small XMPP client with only
// what CustomXMPPClient and XmppNetwork use, speaking plain XMPP over TCP (stream, SASL PLAIN,
// resource binding, stanzas out and in). No TLS: it is meant for a server on this machine.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using SharpXMPP.XMPP;
using SharpXMPP.XMPP.Client.Elements;

namespace SharpXMPP
{
    public class XmppTcpConnection
    {
        private static readonly XNamespace Sasl = "urn:ietf:params:xml:ns:xmpp-sasl";
        private static readonly XNamespace Bind = "urn:ietf:params:xml:ns:xmpp-bind";

        private readonly string _ns;
        private readonly string _password;
        private NetworkStream _stream;
        private XmlReader _reader;

        public XmppTcpConnection(string ns, JID jid, string password)
        {
            _ns = ns;
            Jid = jid;
            _password = password;
        }

        public JID Jid { get; private set; }
        protected virtual int TcpPort { get; set; } = 5222;

        public event EventHandler SignedIn;
        public event EventHandler<XMPPMessage> Message;
        public event EventHandler<XMPPPresence> Presence;
        public event EventHandler<XMPPIq> Iq;

        /// <summary>
        /// Connects, signs in with SASL PLAIN and binds the resource; stanzas are then read on a
        /// background thread. Throws when the server refuses the account.
        /// </summary>
        public void Connect()
        {
            _stream = new TcpClient(Jid.Domain, TcpPort).GetStream();
            OpenStream();
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Jid.User + "\0" + _password));
            Send(new XElement(Sasl + "auth", new XAttribute("mechanism", "PLAIN"), credentials));
            if (ReadElement().Name != Sasl + "success")
                throw new AuthenticationException("XMPP sign-in refused for " + Jid.BareJid);

            OpenStream();
            var bind = new XMPPIq("set");
            bind.Add(new XElement(Bind + "bind", Jid.Resource == null ? null : new XElement(Bind + "resource", Jid.Resource)));
            Send(bind);
            Jid = new JID(ReadElement().Descendants(Bind + "jid").First().Value);

            new Thread(ReadStanzas) { IsBackground = true }.Start();
            SignedIn?.Invoke(this, EventArgs.Empty);
        }

        public void Send(XElement element)
        {
            Write(element.ToString(SaveOptions.DisableFormatting));
        }

        private void Write(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            lock (_stream)
            {
                _stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Starts a stream (again after SASL) and reads up to its features.
        /// </summary>
        private void OpenStream()
        {
            Write("<?xml version='1.0'?><stream:stream xmlns='" + _ns + "' xmlns:stream='http://etherx.jabber.org/streams' to='"
                  + Jid.Domain + "' version='1.0'>");
            _reader = XmlReader.Create(_stream, new XmlReaderSettings { IgnoreWhitespace = true });
            _reader.MoveToContent();
            ReadElement();
        }

        /// <summary>
        /// Reads the next child of the stream without reading past it, so nothing the server
        /// sends later is needed to return.
        /// </summary>
        private XElement ReadElement()
        {
            do
            {
                if (!_reader.Read() || _reader.NodeType == XmlNodeType.EndElement && _reader.Depth == 0)
                    throw new EndOfStreamException("XMPP stream closed");
            } while (_reader.NodeType != XmlNodeType.Element);

            using (var subtree = _reader.ReadSubtree())
            {
                return XElement.Load(subtree);
            }
        }

        private void ReadStanzas()
        {
            try
            {
                while (true)
                {
                    var element = ReadElement();
                    switch (element.Name.LocalName)
                    {
                        case "message":
                            Message?.Invoke(this, new XMPPMessage(element));
                            break;
                        case "presence":
                            Presence?.Invoke(this, new XMPPPresence(element));
                            break;
                        case "iq":
                            Iq?.Invoke(this, new XMPPIq(element));
                            break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is ObjectDisposedException)
            {
            }
        }
    }
}

namespace SharpXMPP.XMPP
{
    /// <summary>
    /// An address of the form user@domain/resource.
    /// </summary>
    public class JID
    {
        public JID(string jid)
        {
            var slash = jid.IndexOf('/');
            var bare = slash < 0 ? jid : jid.Substring(0, slash);
            Resource = slash < 0 ? null : jid.Substring(slash + 1);
            var at = bare.IndexOf('@');
            User = at < 0 ? null : bare.Substring(0, at);
            Domain = bare.Substring(at + 1);
        }

        public string User { get; }
        public string Domain { get; }
        public string Resource { get; }
        public string BareJid => User == null ? Domain : User + "@" + Domain;
        public string FullJid => Resource == null ? BareJid : BareJid + "/" + Resource;

        public override string ToString() => FullJid;
    }
}

namespace SharpXMPP.XMPP.Client.Elements
{
    public abstract class Stanza : XElement
    {
        protected static readonly XNamespace Client = "jabber:client";

        protected Stanza(string name) : base(Client + name)
        {
        }

        protected Stanza(XElement other) : base(other)
        {
        }

        public JID From => Attribute("from") == null ? null : new JID((string)Attribute("from"));

        public JID To
        {
            get => Attribute("to") == null ? null : new JID((string)Attribute("to"));
            set => SetAttributeValue("to", value?.FullJid);
        }

        public string Type
        {
            get => (string)Attribute("type");
            set => SetAttributeValue("type", value);
        }
    }

    public class XMPPMessage : Stanza
    {
        public XMPPMessage() : base("message")
        {
        }

        public XMPPMessage(XElement other) : base(other)
        {
        }

        public string Text
        {
            get => (string)Element(Client + "body");
            set => SetElementValue(Client + "body", value);
        }
    }

    public class XMPPPresence : Stanza
    {
        public XMPPPresence() : base("presence")
        {
        }

        public XMPPPresence(XElement other) : base(other)
        {
        }
    }

    public class XMPPIq : Stanza
    {
        private static int _lastId;

        public XMPPIq(string type, string id = null) : base("iq")
        {
            Type = type;
            SetAttributeValue("id", id ?? "iq" + Interlocked.Increment(ref _lastId));
        }

        public XMPPIq(XElement other) : base(other)
        {
        }
    }
}

namespace SharpXMPP.XMPP.Client.Capabities
{
    /// <summary>
    /// Named by CustomXMPPClient, which never creates one.
    /// </summary>
    public class CapabilitiesManager
    {
    }
}

namespace SharpXMPP.XMPP.Client.MUC.Bookmarks
{
    /// <summary>
    /// Asks the server for the account's stored conference bookmarks once signed in.
    /// </summary>
    public class BookmarksManager
    {
        public BookmarksManager(XmppTcpConnection connection, bool autoAsk)
        {
            if (autoAsk)
                connection.SignedIn += (sender, args) =>
                {
                    var request = new XMPPIq("get");
                    request.Add(new XElement((XNamespace)"jabber:iq:private" + "query", new XElement((XNamespace)"storage:bookmarks" + "storage")));
                    connection.Send(request);
                };
        }
    }
}

namespace SharpXMPP.XMPP.Client.Roster
{
    /// <summary>
    /// Asks the server for the account's roster once signed in.
    /// </summary>
    public class RosterManager
    {
        public RosterManager(XmppTcpConnection connection, bool autoAsk)
        {
            if (autoAsk)
                connection.SignedIn += (sender, args) =>
                {
                    var request = new XMPPIq("get");
                    request.Add(new XElement((XNamespace)"jabber:iq:roster" + "query"));
                    connection.Send(request);
                };
        }
    }
}
