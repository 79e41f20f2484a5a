/*
 * Integration tests against a RabbitMQ broker on 127.0.0.1. Each test binds its own server-named
 * queue to both exchanges, then builds a SensuClient from the config.json beside the test binary.
 * Next polls that queue for up to 10 seconds, and Check narrows it to results for one check name.
 * Tests run one at a time, as AssemblyInfo disables parallel execution.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;
using Monitor_client;
using Monitor_client.ProcessPayload;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs against the RabbitMQ that .ci/run starts, with a queue bound to both Sensu exchanges.
    /// </summary>
    public class MonitorClientTests : IDisposable
    {
        private readonly IConnection _connection;
        private readonly IModel _channel;
        private readonly string _queue;
        private readonly SensuClient _client;

        public MonitorClientTests()
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json")));
            _connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection();
            _channel = _connection.CreateModel();
            // With no arguments, QueueDeclare creates a server-named, exclusive, auto-delete
            // queue, which goes away when _connection closes.
            _queue = _channel.QueueDeclare().QueueName;
            foreach (var exchange in new[] { "results", "keepalives" })
            {
                // The type matches the client's own declaration, so neither declaration fails. The
                // queue is bound before the client exists, which lets it catch the client's first
                // keepalive.
                _channel.ExchangeDeclare(exchange, ExchangeType.Direct);
                _channel.QueueBind(_queue, exchange, "");
            }
            // The constructor publishes a keepalive at once and starts listening for UDP
            // datagrams.
            _client = new SensuClient(config, new UdpListener());
        }

        public void Dispose()
        {
            // This skips a second Close after a test has already closed the client.
            if (!_client.Quitloop)
                _client.Close();
            _connection.Close();
        }

        private JObject Next(string exchange, Func<JObject, bool> match)
        {
            for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end; )
            {
                // With autoAck set to true, every fetched message is removed, including those
                // skipped as not matching. A message passed over here is therefore gone for later
                // calls.
                var message = _channel.BasicGet(_queue, true);
                if (message == null)
                    Thread.Sleep(50);
                else if (message.Exchange == exchange && match(JObject.Parse(Encoding.UTF8.GetString(message.Body.ToArray()))))
                    return JObject.Parse(Encoding.UTF8.GetString(message.Body.ToArray()));
            }
            // Returns null when nothing matched in time, so the caller's next access fails the
            // test.
            return null;
        }

        /// <summary>
        /// Returns only the inner "check" object, not the wrapper that carries the client name.
        /// </summary>
        private JObject Check(string name) => (JObject)Next("results", m => (string)m["check"]["name"] == name)?["check"];

        [Fact]
        public void StartPublishesAKeepaliveAndCloseEndsTheLoop()
        {
            var keepalive = Next("keepalives", m => true);

            Assert.Equal("monitor-client", (string)keepalive["name"]);
            Assert.Equal("local", (string)keepalive["account"]);
            // The timestamp is in Unix seconds and must be within 10 seconds of now.
            Assert.True(Math.Abs((long)keepalive["timestamp"] - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) < 10);
            _client.Close();
            Assert.True(_client.Quitloop);
        }

        [Fact]
        public void ThePayloadsPublishThePluginsOutputAndStatus()
        {
            var timer = new System.Timers.Timer(3600000) { AutoReset = false };
            new CpuPayload(_client).Process(timer, null);
            new DiskPayload(_client).Process(timer, null);
            new MemPayload(_client).Process(timer, null);
            timer.Dispose();

            // Check discards any result it passes over, so the checks are looked up in the same
            // order in which the payloads ran.
            foreach (var (name, output) in new[] { ("cpu_load_windows", "CheckCpuLoad OK"), ("disk_usage_windows", "CheckDisk OK"), ("mem_usage_windows", "CheckRAM OK") })
            {
                var check = Check(name);
                Assert.StartsWith(output, (string)check["output"]);
                Assert.Equal(0, (int)check["status"]);
            }
        }

        [Fact]
        public void ACheckReportsThePluginsExitStatusAndAPluginThatCannotRun()
        {
            // :::account::: is filled from config.json's client settings. The test expects "-w 0"
            // to yield status 1 with a WARNING output.
            _client.ProcessCheck(_client.Payload("warned", @"plugins\mem-usage-windows.exe :::account::: -w 0 -c 100"));
            // No such file exists, so Process.Start throws, and ProcessCheck reports status 3 with
            // the exception's message.
            _client.ProcessCheck(_client.Payload("missing", @"plugins\no-such-plugin.exe -w 1 -c 2"));

            var warned = Check("warned");
            Assert.Equal(1, (int)warned["status"]);
            Assert.StartsWith("CheckRAM WARNING", (string)warned["output"]);
            var missing = Check("missing");
            Assert.Equal(3, (int)missing["status"]);
            Assert.NotEmpty((string)missing["output"]);
        }

        [Fact]
        public void SessionEventsArriveAsConnectionEventsAndAMalformedOneIsDropped()
        {
            using (var udp = new UdpClient())
            {
                foreach (var datagram in new[]
                         {
                             "{\"event\":1,\"session_id\":\"s1\",\"remote_ip\":\"10.1.1.1\",\"remote_jid\":\"a@x\"}",
                             "{\"event\":6,\"session_id\":\"s1\",\"remote_ip\":\"10.1.1.1\",\"remote_jid\":\"a@x\"}",
                             "{\"event\":5,\"session_id\":\"s2\",\"remote_ip\":\"10.1.1.2\",\"remote_jid\":\"b@x\"}",
                             "{ not json",
                             "{\"event\":4,\"session_id\":\"s2\",\"remote_jid\":\"b@x\"}",
                             "{\"event\":2,\"session_id\":\"s1\",\"ice_state\":4,\"remote_jid\":\"a@x\"}",
                             "{\"event\":1,\"session_id\":\"s3\",\"remote_ip\":\"10.1.1.3\",\"remote_jid\":\"c@x\"}",
                             "{\"event\":2,\"session_id\":\"s3\",\"ice_state\":6,\"remote_jid\":\"c@x\"}"
                         })
                {
                    var bytes = Encoding.UTF8.GetBytes(datagram);
                    // The datagrams go to port 3030 on this machine, 50 ms apart, so they are
                    // handled in the order sent.
                    udp.Send(bytes, bytes.Length, "127.0.0.1", 3030);
                    Thread.Sleep(50);
                }
            }

            // The malformed datagram yields no result, giving eight datagrams and seven results. A
            // datagram without remote_ip shows 0.0.0.0. The ice_state datagrams for s1 and s3 come
            // out as events 3 and 4, carrying the address from each session's first datagram.
            foreach (var output in new[] { "1 s1 10.1.1.1 a@x", "6 s1 10.1.1.1 a@x", "5 s2 10.1.1.2 b@x", "4 s2 0.0.0.0 b@x", "3 s1 10.1.1.1 a@x", "1 s3 10.1.1.3 c@x", "4 s3 10.1.1.3 c@x" })
            {
                var check = Check("connection_event");
                Assert.Equal(output, (string)check["output"]);
                Assert.Equal(0, (int)check["status"]);
            }
        }
    }
}
