/*
 * Publishes check results, session events and keepalives as JSON to two RabbitMQ direct exchanges,
 * "results" and "keepalives". The constructor reads the config's "client" and "rabbitmq" sections,
 * opens an auto-recovering connection with a single channel, starts the keepalive timer and then
 * the UdpListener. ProcessCheck runs a plugin and sends its result through PublishResult, the same
 * path the UDP notifications take. All publishing shares one channel under a lock, and a failed
 * publish is logged, not thrown. A shutdown of the connection stops keepalives, a recovery
 * restarts them, and Close tears everything down and sets Quitloop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using Newtonsoft.Json.Linq;
using NLog;
using RabbitMQ.Client;

namespace Monitor_client
{
    /// <summary>
    /// Runs the check plugins and publishes their results, the session events of the UdpListener
    /// and the keepalives to the Sensu transport (RabbitMQ).
    /// </summary>
    public class SensuClient : ISensuClientListener
    {
        private static readonly Logger _log = LogManager.GetLogger("Monitor_client.SensuClient");

        private readonly JObject _client;
        private readonly UdpListener _udpListener;
        private readonly IConnection _connection;
        private readonly IModel _channel;
        /// <summary>
        /// The interval is in milliseconds, so a keepalive goes out every 20 seconds. AutoReset
        /// defaults to true, so the timer repeats; Elapsed runs on a thread-pool thread.
        /// </summary>
        private readonly Timer _keepaliveTimer = new Timer(20000);
        /// <summary>
        /// Volatile, so callers reading Quitloop on other threads see the value that Close writes.
        /// </summary>
        private volatile bool _quitloop;

        public bool Quitloop => _quitloop;

        internal SensuClient(JObject config, UdpListener udpListener)
        {
            _client = (JObject)config["client"];
            var rabbitmq = config["rabbitmq"];
            var factory = new ConnectionFactory
            {
                HostName = (string)rabbitmq["host"],
                Port = (int)rabbitmq["port"],
                VirtualHost = (string)rabbitmq["vhost"],
                UserName = (string)rabbitmq["user"],
                Password = (string)rabbitmq["password"],
                AutomaticRecoveryEnabled = true
            };
            _connection = factory.CreateConnection();
            // While the connection is down no keepalive is attempted; on recovery
            // ConnectionRecovered sends one at once and restarts the timer. The cast relies on
            // AutomaticRecoveryEnabled being set above.
            _connection.ConnectionShutdown += (sender, args) => DisableKeepalive();
            ((IAutorecoveringConnection)_connection).RecoverySucceeded += (sender, args) => ConnectionRecovered();
            _channel = _connection.CreateModel();
            // Redeclaring an existing exchange with a different type fails in RabbitMQ, so anyone
            // else who declares these must also use Direct.
            _channel.ExchangeDeclare("results", ExchangeType.Direct);
            _channel.ExchangeDeclare("keepalives", ExchangeType.Direct);

            _keepaliveTimer.Elapsed += (sender, args) => PublishKeepalive();
            // EnableKeepalive publishes one keepalive immediately instead of waiting for the first
            // 20-second tick.
            EnableKeepalive();

            _udpListener = udpListener;
            // The handler is attached before Start, so no notification can arrive unhandled.
            _udpListener.OnNotify += (sender, args) => PublishResult(args.JMessage);
            _udpListener.Start();
        }

        public JObject Payload(string name, string command)
        {
            return new JObject { ["name"] = name, ["command"] = command, ["issued"] = UnixTime() };
        }

        /// <summary>
        /// Fills the :::attribute::: tokens from the client's settings, runs the plugin and
        /// publishes its output and exit status.
        /// </summary>
        public void ProcessCheck(JObject payload)
        {
            // Each :::name::: token is replaced by that client setting. With the client setting
            // account "local", "plugins\x.exe :::account::: -w 0" becomes "plugins\x.exe local -w
            // 0".
            var command = Regex.Replace((string)payload["command"], ":::([^:]+):::", m => (string)_client[m.Groups[1].Value]);
            // Backslashes, including any in the arguments, become the platform separator. The
            // command is split at the first space only, into the program and its whole argument
            // string.
            var parts = command.Replace('\\', Path.DirectorySeparatorChar).Split(new[] { ' ' }, 2);
            var stopwatch = Stopwatch.StartNew();
            payload["executed"] = UnixTime();
            try
            {
                // The program path is resolved against the application's base directory, not the
                // current directory.
                var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, parts[0]), parts.Length > 1 ? parts[1] : "")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    // Reading all of the output before WaitForExit keeps a plugin that fills the
                    // pipe buffer from blocking forever.
                    payload["output"] = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    payload["status"] = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                payload["output"] = e.Message;
                // A plugin that cannot be started reports status 3, Sensu's unknown status, with
                // the exception message as its output.
                payload["status"] = 3;
            }
            // The duration in seconds also covers a failed start.
            payload["duration"] = stopwatch.Elapsed.TotalSeconds;
            PublishResult(payload);
        }

        private void PublishResult(JObject check)
        {
            Publish("results", new JObject { ["client"] = _client["name"], ["check"] = check });
        }

        private void PublishKeepalive()
        {
            // Working on a deep copy keeps the timestamp out of _client, which ProcessCheck's
            // token replacement and every result's client name also read.
            var keepalive = (JObject)_client.DeepClone();
            keepalive["timestamp"] = UnixTime();
            Publish("keepalives", keepalive);
        }

        private void Publish(string exchange, JObject message)
        {
            try
            {
                // The channel is shared by the timer thread, the UDP notifications and direct
                // callers, and a RabbitMQ channel must not be used concurrently.
                lock (_channel)
                {
                    _channel.BasicPublish(exchange, "", null, Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None)));
                }
            }
            catch (Exception e)
            {
                // The message is dropped, not queued: results produced during an outage are lost.
                _log.Warn(e, "Publishing to " + exchange + " failed");
            }
        }

        private static long UnixTime() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public void ConnectionRecovered()
        {
            _log.Info("Transport connection recovered");
            EnableKeepalive();
        }

        public void Close()
        {
            // Quitloop is set first, then keepalives stop before the listener and the connection
            // close.
            _quitloop = true;
            DisableKeepalive();
            _udpListener.Close();
            _connection.Close();
        }

        public void DisableKeepalive()
        {
            _keepaliveTimer.Stop();
        }

        public void EnableKeepalive()
        {
            PublishKeepalive();
            _keepaliveTimer.Start();
        }
    }
}
