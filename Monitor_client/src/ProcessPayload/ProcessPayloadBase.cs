/*
 * Runs one check per timer tick. Each tick builds a payload from the subclass's name and command
 * and hands it to the Sensu client, logging any exception as a warning. The timer is then
 * restarted unless the client's quit flag is set, so the next run is scheduled only after the
 * current check has finished.
 */
using System;
using System.Timers;
using Newtonsoft.Json.Linq;
using NLog;

namespace Monitor_client.ProcessPayload
{
    public abstract class ProcessPayloadBase
    {
        protected SensuClient SensuClient;
        protected Logger Log = LogManager.GetCurrentClassLogger();

        protected abstract string Name { get; }
        protected abstract string Command { get; }
        protected abstract int Warning { get; set; } 
        protected abstract int Critical { get; set; }

        protected abstract void LogQuit();

        public void Process(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            if (SensuClient.Quitloop)
            {
                LogQuit();
                return;
            }

            var payload = SensuClient.Payload(Name, Command);

            try
            {
                SensuClient.ProcessCheck(payload);
            }
            catch (Exception e)
            {
                Log.Warn(e);
            }

            // The quit flag is read again because it may have been set while the check ran;
            // returning here skips the restart.
            if (SensuClient.Quitloop)
            {
                LogQuit();
                return;
            }

            // The sender has to be the Timer that raised Elapsed, otherwise this cast throws.
            var timer = (Timer) sender;
            timer.Start();
        }

    }
}
