using System;
using System.Collections.Generic;
using System.Threading;

namespace DotNetXmppPipe
{
    /// <summary>
    /// Reads standard input on its own thread and hands every line to all registered listeners in
    /// order.
    /// </summary>
    public class StdInOut
    {
        /// <summary>
        /// Not synchronized; listeners must be added before Run.
        /// </summary>
        List<ICommandListerner> m_listeners = new List<ICommandListerner>();
        private bool m_running;

        public void AddReadListener(ICommandListerner toAdd)
        {
            m_listeners.Add(toAdd);
        }

        void OnRead(string line)
        {
            foreach (var listener in m_listeners) {
                listener.OnRead(line);
            }
        }

        public void Run()
        {
            m_running = true;
            // A background thread, so a reader blocked on input doesn't keep the process alive after
            // Main returns.
            Thread thread = new Thread(StartListeningToConsole) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// End of input is handed on as a null line and ends the loop; an exception is written to
        /// standard error and reading goes on, save the abort that ends the process.
        /// </summary>
        private void StartListeningToConsole()
        {
            while (m_running)
            {
                try
                {
                    var stdIn = Console.ReadLine();
                    m_running = stdIn != null;
                    OnRead(stdIn);
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }
    }
}
