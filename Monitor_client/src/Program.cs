/*
 * Starts a Sensu client over a UDP listener, runs the CPU, disk and memory checks each on its own
 * timer, and waits until Ctrl+C.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Monitor_client.ProcessPayload;
using Newtonsoft.Json.Linq;

namespace Monitor_client
{
    class Program
    {
        /// <summary>
        /// Reads config.json beside the program, runs each check at start and then every interval,
        /// and closes the client on Ctrl+C.
        /// </summary>
        static void Main()
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json")));
            var closed = new ManualResetEvent(false);
            var sensuClient = new SensuClient(config, new UdpListener());
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets Close run and Main return through
                // WaitOne.
                e.Cancel = true;
                sensuClient.Close();
                closed.Set();
            };

            foreach (var payload in new ProcessPayloadBase[] { new CpuPayload(sensuClient), new DiskPayload(sensuClient), new MemPayload(sensuClient) })
            {
                // The interval is read in seconds, so 30 becomes 30000 ms; with AutoReset off,
                // each timer fires once per start.
                var timer = new System.Timers.Timer((double)config["interval"] * 1000) { AutoReset = false };
                timer.Elapsed += payload.Process;
                // The first run gets the timer as its sender, the same as a later Elapsed call.
                Task.Run(() => payload.Process(timer, null));
            }

            closed.WaitOne();
        }
    }
}
