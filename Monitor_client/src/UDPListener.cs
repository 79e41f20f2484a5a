/*
 * Listens on loopback UDP port 3030 for JSON messages about remote sessions and turns some of them
 * into check results raised through OnNotify. Start begins an asynchronous receive loop: each
 * datagram is decoded as UTF-8, parsed and dispatched by its event code, and the next receive is
 * issued only while the running flag is set. A session's remote IP is stored when the connection
 * is established, then looked up and dropped when its ICE state reports failure or closure.
 */
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Monitor_client
{
    class UdpListener
    {
        /// <summary>
        /// Values match the incoming ice_state field; only Failed and Closed are acted on.
        /// </summary>
        private enum IceConnectionState
        {
            New = 0,
            Checking = 1,
            Connected = 2,
            Completed = 3,
            Failed = 4,
            Disconnected = 5,
            Closed = 6
        }

        /// <summary>
        /// Values match the incoming event field and are reused as the status number in
        /// notifications.
        /// </summary>
        private enum MonitoringEventType
        {
            ConnAttempt = 0,
            ConnEstablished = 1,
            ConnChange = 2,
            ConnFailed = 3,
            ConnClosed = 4,
            AuthFail = 5,
            AuthSuccess = 6
        }

        private static readonly Logger _log = LogManager.GetLogger("Monitor_client.UdpListener");

        private const int kUDPServerPort = 3030;
        /// <summary>
        /// Cleared by Close and read in the receive callback, which runs on a thread-pool thread.
        /// </summary>
        private volatile bool _isRunning;

        /// <summary>
        /// Maps session id to remote IP. Only one receive is outstanding at a time, so datagrams
        /// are handled one after another. A ConnClosed event leaves the entry in place.
        /// </summary>
        private readonly Dictionary<string, string> sessionStore = new Dictionary<string, string>();
        /// <summary>
        /// The port is bound at construction, so the constructor throws if port 3030 is already in
        /// use.
        /// </summary>
        private readonly UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, kUDPServerPort));

        public event EventHandler<ConnectionEventArgs> OnNotify;

        public void Start()
        {
            _isRunning = true;
            // The client is passed as state so that the callback can end this receive and start
            // the next one.
            receiver.BeginReceive(DataReceived, receiver);
        }

        private void DataReceived(IAsyncResult ar)
        {
            UdpClient u = (UdpClient)ar.AsyncState;
            if (ar == null || u == null)
            {
                _log?.Warn("Invalid state in UDP DataReceived");
                return;
            }

            try
            {
                // EndReceive overwrites this placeholder with the sender's endpoint, which is not
                // used afterwards.
                IPEndPoint e = new IPEndPoint(IPAddress.Any, 0);
                Byte[] receiveBytes = u.EndReceive(ar, ref e);
                string receiveString = Encoding.UTF8.GetString(receiveBytes);

                // The inner catch keeps a malformed message from ending the receive loop.
                try
                {
                    JObject o = JObject.Parse(receiveString);
                    ProcessMonitoringMessage(o);
                }
                catch (Exception ex)
                {
                    _log?.Warn(ex, "Error processing UDP monitoring message");
                }

                // The flag is checked after processing, so a Close that happens during handling
                // stops the loop.
                if (!_isRunning)
                {
                    return;
                }

                u.BeginReceive(DataReceived, ar.AsyncState);
            }
            catch (ObjectDisposedException)
            {
                // UDP client was disposed during shutdown, ignore silently
                _log?.Debug("UDP socket disposed — ignoring EndReceive during shutdown.");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
            {
                _log?.Debug("UDP receive operation aborted: " + ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure ends the loop, because no further receive is issued.
                _log?.Error(ex, "Unexpected error in UDP DataReceived");
            }
        }

        void Notify(int status, string sessionID, string ip, string remoteJid)
        {
            // Whole seconds since the Unix epoch in UTC, used for both issued and executed.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
            int secondsSinceEpoch = (int)t.TotalSeconds;

            // The result always reports status 0; the event details travel only in the output
            // field.
            JObject jsonRoot = new JObject
            {
                ["name"] = "connection_event",
                ["status"] = 0,
                ["command"] = "empty",
                ["issued"] = secondsSinceEpoch,
                ["executed"] = secondsSinceEpoch,
                ["duration"] = 0
            };

            // Example: event 1, session "s1", IP "ip1" and jid "j1" give "1 s1 ip1 j1". A null
            // value becomes an empty field.
            var jsonOut = status.ToString() + " " + sessionID + " " + ip + " " + remoteJid;

            jsonRoot["output"] = jsonOut;

            ConnectionEventArgs eventArgs = new ConnectionEventArgs
            {
                JMessage = jsonRoot
            };

            // The event is raised on the receive thread, so a slow handler delays the next
            // datagram.
            OnNotify?.Invoke(this, eventArgs);
        }
        
        void ProcessMonitoringMessage(JObject json)
        {
            // A missing event field makes this cast throw, and the caller logs that as a warning.
            int eventCode = (int)json["event"];
            string sessionID = (string)json["session_id"];
            string remoteJid = (string)json["remote_jid"];
            switch ((MonitoringEventType)eventCode)
            {
                case MonitoringEventType.ConnEstablished:
                    // notify of connection established
                    string remoteIP = (string)json["remote_ip"];
                    // Add throws on a repeated session id, so a second ConnEstablished for the
                    // same session is logged and produces no notification.
                    sessionStore.Add(sessionID, remoteIP);
                    Notify(eventCode, sessionID, remoteIP, remoteJid);
                    break;
                case MonitoringEventType.ConnChange:
                    // connection state changed
                    int iceState = (int)json["ice_state"];
                    ProcessIceConnectionState(sessionID, iceState, remoteJid);
                    break;
                case MonitoringEventType.ConnClosed:
                    // notify of connection closed
                    Notify(eventCode, sessionID, "0.0.0.0", remoteJid);
                    break;
                case MonitoringEventType.AuthFail:
                    // notify of auth failed
                    Notify(eventCode, sessionID, (string)json["remote_ip"], remoteJid);
                    break;
                case MonitoringEventType.AuthSuccess:
                    // notify of auth succeeded
                    Notify(eventCode, sessionID, (string)json["remote_ip"], remoteJid);
                    break;
                // These codes, and any unknown code, produce no notification.
                case MonitoringEventType.ConnAttempt:
                case MonitoringEventType.ConnFailed:
                    break;
            }
        }

        void ProcessIceConnectionState(string sessionID, int iceState, string remoteJid)
        {
            switch ((IceConnectionState)iceState)
            {
                case IceConnectionState.Failed:
                    // For an unknown session the IP stays null and is reported as an empty field.
                    sessionStore.TryGetValue(sessionID, out string remoteIP2);
                    // An ICE failure is the only path that emits ConnFailed.
                    Notify((int)MonitoringEventType.ConnFailed, sessionID, remoteIP2, remoteJid);
                    sessionStore.Remove(sessionID);
                    break;
                case IceConnectionState.Closed:
                    sessionStore.TryGetValue(sessionID, out string remoteIP);
                    Notify((int)MonitoringEventType.ConnClosed, sessionID, remoteIP, remoteJid);
                    sessionStore.Remove(sessionID);
                    break;
                default:
                    break;
            }
        }

        public void Close()
        {
            _isRunning = false;
            // Closing the socket ends the pending receive, and the callback handles that through
            // its disposal and abort branches.
            try { receiver?.Close(); } catch (Exception ex) { _log?.Warn(ex, "Error closing UDP listener"); }
        }
    }


    /// <summary>
    /// Carries the check-result JSON built by Notify.
    /// </summary>
    public class ConnectionEventArgs : EventArgs
    {
        public JObject JMessage { get; set; }
    }
}
