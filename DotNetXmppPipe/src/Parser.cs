/*
 * Routes each line read from standard input. A null line, or the exit and quit commands, releases
 * the shared ManualResetEvent that Main waits on. Lines that begin with a brace or bracket go
 * whole to the XMPP network as SDP messages, and lines that begin with a colon are sent as chat.
 * Other lines are echoed and their first word is matched against the wakeup, suspend and ping
 * commands. Sending needs SetXmppClient first; until then such lines are dropped.
 */
using System.Threading;

namespace DotNetXmppPipe
{
    public class Parser : ICommandListerner
    {
        private XmppNetwork m_xmppClient;
        private ManualResetEvent m_manualResetEvent;
        public Parser(ManualResetEvent manualResetEvent)
        {
            m_manualResetEvent = manualResetEvent;
        }

        void ICommandListerner.OnRead(string line)
        {
            // A null line is the end of input, which ends the program like "exit".
            if (line == null)
            {
                m_manualResetEvent.Set();
                return;
            }

            if (line.StartsWith("{") || line.StartsWith("["))
            {
                ProcessJsonLine(line);
                return;
            }

            // There is no return here, so a colon line also goes on through the echo and command
            // matching below.
            if (line.StartsWith(":"))
            {
                ProcessMessage(line);
            }

            System.Console.WriteLine("command line: {0}", line);
            ProcessLine(line);
        }

        public void SetXmppClient(XmppNetwork xmppClient)
        {
            m_xmppClient = xmppClient;
        }

        private void ProcessJsonLine(string line)
        {
            if (m_xmppClient != null)
                m_xmppClient.SendUniversalSDPMessage(line);
        }

        private void ProcessMessage(string line)
        {
            if (m_xmppClient != null)
                m_xmppClient.SendChatMessage(line);
        }

        private void ProcessLine(string line)
        {
            var words = line.Split(' ');
            System.Console.WriteLine("Processing line");

            if (words.Length > 0)
            {
                // Matching uses only the first space-separated word and is case-sensitive, so
                // "exit now" exits but "Exit" is ignored; unknown words do nothing.
                switch (words[0])
                {
                    case "exit":
                        m_manualResetEvent.Set();
                    break;
                    case "quit":
                        m_manualResetEvent.Set();
                        System.Environment.Exit(0);
                    break;
                    case "wakeup":
                        Wakeup();
                    break;
                    case "suspend":
                        Suspend();
                    break;
                    case "ping":
                        DoPing();
                    break;
                }
            }
        }

        void Wakeup()
        {
            if (m_xmppClient != null)
            {
                m_xmppClient.SendPing();
                m_xmppClient.SendPresence();
            }
        }
        void Suspend()
        {
            if (m_xmppClient != null)
            {
                m_xmppClient.SendPresenceOffline();
            }
        }
        void DoPing()
        {
            if (m_xmppClient != null)
            {
                m_xmppClient.SendPing();
            }
        }
    }
}
