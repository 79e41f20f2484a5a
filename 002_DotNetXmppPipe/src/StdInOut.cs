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
            Thread thread = new Thread(new ThreadStart(StartListeningToConsole));
            thread.Start();
        }

        /// <summary>
        /// Any exception from ReadLine or a listener ends the loop for good; nothing restarts it.
        /// </summary>
        private void StartListeningToConsole()
        {
            while (m_running)
            {
                try
                {
                    var stdIn = Console.ReadLine();
                    OnRead(stdIn);
                }
                catch (Exception)
                {
                    m_running = false;
                }
            }
        }
    }
}
