/*
 * Runs the XMPP pipe against a live server. A peer connection, opened per test, queues every
 * message, presence and iq it receives. FromPipe takes stanzas from that queue and keeps only
 * those from this test's pipe resource. The pipe side is an XmppNetwork signed in as
 * pipe@localhost with the test's id as resource, and it is optionally wired to a Parser whose
 * OnRead turns input lines into commands or outgoing messages. The tests check presence, routing
 * between stdin, stdout and the peer, the text commands, how the real executable exits, and the
 * SystemMetrics reports sent to a peer that is online to the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using DotNetXmppPipe;
using SharpXMPP;
using SharpXMPP.XMPP;
using SharpXMPP.XMPP.Client.Elements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs against the Prosody that .ci/run starts, where pipe@localhost and peer@localhost are in
    /// each other's roster. Each test signs in with resources of its own.
    /// </summary>
    public class XmppPipeTests : IDisposable
    {
        private static readonly XNamespace Ping = "urn:xmpp:ping";
        /// <summary>
        /// Eight hex characters from the GUID, used as the resource on both sides so concurrent
        /// tests do not see each other's stanzas.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// The handlers add from connection threads while the test thread takes with a timeout.
        /// </summary>
        private readonly BlockingCollection<Stanza> _received = new BlockingCollection<Stanza>();
        private readonly XmppTcpConnection _peer;

        public XmppPipeTests()
        {
            _peer = new XmppTcpConnection("jabber:client", new JID("peer@localhost/" + _id), "peer-secret");
            // All three kinds share one queue, and FromPipe drops every stanza it skips, so a
            // stanza passed over by one call is gone for later calls.
            _peer.Message += (sender, stanza) => _received.Add(stanza);
            _peer.Presence += (sender, stanza) => _received.Add(stanza);
            _peer.Iq += (sender, stanza) => _received.Add(stanza);
            _peer.Connect();
            // An initial presence with no type makes the peer available.
            _peer.Send(new XMPPPresence());
        }

        /// <summary>
        /// Goes offline, so that no later test's pipe takes this peer for its own.
        /// </summary>
        public void Dispose()
        {
            _peer.Send(new XMPPPresence { Type = "unavailable" });
        }

        private JID PipeJid => new JID("pipe@localhost/" + _id);

        /// <summary>
        /// The next stanza from this test's pipe that matches, or null after the timeout.
        /// </summary>
        private Stanza FromPipe(Func<Stanza, bool> match, int seconds = 10)
        {
            // The remaining time is recomputed on every take and clamped at zero, because TryTake
            // throws on a negative timeout other than -1 ms.
            for (var end = DateTime.Now.AddSeconds(seconds); _received.TryTake(out var stanza, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero); )
                if (stanza.From?.FullJid == PipeJid.FullJid && match(stanza))
                    return stanza;
            return null;
        }

        private XmppNetwork SignIn(Parser parser = null)
        {
            var network = new XmppNetwork(PipeJid.FullJid, "pipe-secret");
            parser?.SetXmppClient(network);
            network.Login();
            return network;
        }

        [Fact]
        public void SignInAnnouncesPresenceAndTooFewArgumentsAreRefused()
        {
            SignIn();
            // A presence with no type is the available presence announced at sign-in.
            Assert.NotNull(FromPipe(s => s is XMPPPresence && s.Type == null));

            var output = new StringWriter();
            Console.SetOut(output);
            // Main is static and non-public, so it is invoked by reflection, here with only one
            // argument.
            typeof(Parser).Assembly.GetType("DotNetXmppPipe.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { new[] { "pipe@localhost" } });
            // Restores the real stdout with AutoFlush so later output is not lost in a buffer.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.Equal("Invalid command line parameters", output.ToString().Trim());
            // Login with a wrong password must throw rather than fail quietly.
            Assert.Throws<System.Security.Authentication.AuthenticationException>(() => new XmppNetwork("pipe@localhost/" + _id, "wrong").Login());
        }

        [Fact]
        public void LinesGoToThePeerAndMessagesToStdout()
        {
            // The exit event is never set in this test.
            ICommandListerner parser = new Parser(new ManualResetEvent(false));
            var output = new StringWriter();
            Console.SetOut(output);
            SignIn((Parser)parser);

            _peer.Send(new XMPPMessage { To = PipeJid, Text = "from the peer" });
            // Waits up to 5 s for the peer's message to reach the captured stdout before the
            // console is restored.
            for (var end = DateTime.Now.AddSeconds(5); !output.ToString().Contains("from the peer") && DateTime.Now < end; )
                Thread.Sleep(50);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            // A JSON line is expected to go to the peer as a message with no type, and a line
            // starting with a colon as a chat with the colon removed.
            parser.OnRead("{\"sdp\":\"v=0\"}");
            parser.OnRead(":hello peer");

            Assert.Contains("from the peer" + Environment.NewLine, output.ToString());
            // Texts starting with "<" are excluded so a SystemMetrics report is not mistaken for
            // the JSON line.
            Assert.Equal("{\"sdp\":\"v=0\"}", ((XMPPMessage)FromPipe(s => s is XMPPMessage m && m.Type == null && !m.Text.StartsWith("<"))).Text);
            var chat = (XMPPMessage)FromPipe(s => s is XMPPMessage m && m.Type == "chat");
            Assert.Equal("hello peer", chat.Text);
        }
    
        [Fact]
        public void CommandsSuspendWakeUpPingAndExitAndTheEndOfInputEndsThePipe()
        {
            var exit = new ManualResetEvent(false);
            ICommandListerner parser = new Parser(exit);
            SignIn((Parser)parser);
            Assert.NotNull(FromPipe(s => s is XMPPPresence && s.Type == null));

            // suspend is expected to send unavailable presence, and wakeup available presence
            // again.
            parser.OnRead("suspend");
            Assert.NotNull(FromPipe(s => s is XMPPPresence && s.Type == "unavailable"));
            parser.OnRead("wakeup");
            Assert.NotNull(FromPipe(s => s is XMPPPresence && s.Type == null));
            parser.OnRead("ping");
            parser.OnRead("exit");
            // WaitOne(0) only checks that exit has already set the event, without waiting.
            Assert.True(exit.WaitOne(0));

            // Runs the real executable three times: exit and quit must end it, and ping followed
            // by closing stdin must end it through the end of input.
            foreach (var (command, closeStdin) in new[] { ("exit", false), ("quit", false), ("ping", true) })
            {
                // Appending the command to the resource gives each process a distinct full JID.
                var pipe = Process.Start(new ProcessStartInfo("mono", "DotNetXmppPipe.exe pipe@localhost/" + _id + command + " pipe-secret")
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
                pipe.StandardInput.WriteLine(command);
                if (closeStdin)
                    pipe.StandardInput.Close();
                // A process still running after 20 s is killed so it does not outlive the test
                // before the assertion fails.
                var exited = pipe.WaitForExit(20000);
                if (!exited)
                    pipe.Kill();
                Assert.True(exited, command);
            }
        }

        [Fact]
        public void TheConnectedPeerGetsTheMetricsAtOnceOnPingAndEveryTenSeconds()
        {
            SignIn();
            // A presence sent straight to the pipe makes this peer the one that receives reports.
            _peer.Send(new XMPPPresence { To = PipeJid });

            Func<Stanza, bool> report = s => s is XMPPMessage m && m.Text.StartsWith("<SystemMetrics>");
            var first = XElement.Parse(((XMPPMessage)FromPipe(report, 25)).Text);
            // Casting the element to ulong parses its text, so a missing or non-numeric value
            // throws.
            Assert.True((ulong)first.Element("TotalMemoryMB") > 0);
            Assert.NotEmpty(first.Element("HardwareInfo").Element("CpuModel").Value);
            Assert.NotEmpty(first.Element("NetworkInfo").Elements("NetworkCard"));
            Assert.NotEmpty(first.Element("SystemDiskInfo").Elements("DiskInfo"));
            Assert.NotEmpty(first.Element("SystemProcessInfo").Elements("Process"));
            var stopwatch = Stopwatch.StartNew();
            var next = XElement.Parse(((XMPPMessage)FromPipe(report, 12)).Text);
            // The next report must come 7 to 13 s after the first, around the ten-second period.
            Assert.InRange(stopwatch.Elapsed.TotalSeconds, 7, 13);
            Assert.Null(next.Element("WindowsUpdateStatus"));

            var ping = new XMPPIq("get") { To = PipeJid };
            ping.Add(new XElement(Ping + "ping"));
            _peer.Send(ping);
            // The pipe must answer the ping with a result carrying the same id within 2 s.
            Assert.NotNull(FromPipe(s => s is XMPPIq iq && iq.Type == "result" && (string)iq.Attribute("id") == (string)ping.Attribute("id"), 2));
            // The ping also triggers a report at once.
            Assert.NotNull(FromPipe(report, 2));

            _peer.Send(new XMPPPresence { To = PipeJid, Type = "unavailable" });
            // A report already under way may still arrive, so one is taken and discarded before
            // none may come within 11 s.
            FromPipe(report, 11);
            Assert.Null(FromPipe(report, 11));
        }
    }
}
