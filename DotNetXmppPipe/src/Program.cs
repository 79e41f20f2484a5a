/*
 * Entry point: with a user name and password as the first two arguments, it wires standard-input
 * lines to the Parser and the Parser to an XmppNetwork, logs in, starts the background reader and
 * waits on the shared event.
 */
using System.Threading;

namespace DotNetXmppPipe
{
    class Program
    {
        static void Main(string[] args)
        {
            // Any further arguments are ignored.
            if (args.Length >= 2)
            {
                ManualResetEvent manualResetEvent = new ManualResetEvent(false);

                var userName = args[0];
                var password = args[1];

                var parser = new Parser(manualResetEvent);

                StdInOut stdInOut = new StdInOut();
                stdInOut.AddReadListener(parser);

                XmppNetwork xmppNetwork = new XmppNetwork(userName, password);
                parser.SetXmppClient(xmppNetwork);

                xmppNetwork.Login();

                stdInOut.Run();

                // Blocks until "exit", "quit" or the end of input sets the event.
                manualResetEvent.WaitOne();
            }
            else
            {
                System.Console.WriteLine("Invalid command line parameters");
            }
        }
    }
}
