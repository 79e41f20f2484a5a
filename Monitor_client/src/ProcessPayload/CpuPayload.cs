/*
 * Supplies the CPU-load check to the shared timer-driven check loop in ProcessPayloadBase: a check
 * name, a plugin command line and a stop message.
 */
using Newtonsoft.Json.Linq;
using NLog;

namespace Monitor_client.ProcessPayload
{
    public class CpuPayload : ProcessPayloadBase
    {
        protected override string Name => "cpu_load_windows";
        /// <summary>
        /// Thresholds are read each time the command is built, so the default values give "-w 98 -c
        /// 99".
        /// </summary>
        protected override string Command => @"plugins\cpu-load-windows.exe :::account::: -w " + Warning + " -c " + Critical;

        protected override int Warning { get; set; } = 98;
        protected override int Critical { get; set; } = 99;

        public CpuPayload(SensuClient sensuClient)
        {
            SensuClient = sensuClient;
        }

        protected override void LogQuit()
        {
            Log.Info("CpuCheck stopping.");
        }
    }
}
