/*
 * Supplies the disk-usage check to the shared timer-driven check loop in ProcessPayloadBase: a
 * check name, a plugin command line and a stop message.
 */
using Newtonsoft.Json.Linq;
using NLog;

namespace Monitor_client.ProcessPayload
{
    public class DiskPayload : ProcessPayloadBase
    {
        protected override string Name => "disk_usage_windows";
        /// <summary>
        /// Thresholds are read each time the command is built, so the default values give "-w 93 -c
        /// 99".
        /// </summary>
        protected override string Command => @"plugins\disk-usage-windows.exe :::account::: -w " + Warning + " -c " + Critical;

        protected override int Warning { get; set; } = 93;
        protected override int Critical { get; set; } = 99;

        public DiskPayload(SensuClient sensuClient)
        {
            SensuClient = sensuClient;
        }

        protected override void LogQuit()
        {
            Log.Info("DiskCheck stopping.");
        }
    }
}
