using System;
using System.Collections.Generic;
using System.Diagnostics;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio {
    public delegate void PingUpdate(TimeSpan latency);

    /// <summary>
    /// Check the connection with the server.  The timing works like this.
    /// Every five seconds we send a ping to the server.
    /// If we get no response for 20 seconds we reset the connection.
    /// </summary>
    public class PingManager {
        /// <summary>
        /// Notify the interested parties that we have a new (latency) measurement.
        /// </summary>
        public event PingUpdate PingUpdate;

        /// <summary>
        /// Measures the round trip of the current ping; restarted on every send, so an answer to an
        /// older ping is timed from the newest send.
        /// </summary>
        readonly private Stopwatch _stopwatch = new Stopwatch();

        /// <summary>
        /// Helper that reset the _cutOffTime to 20 seconds from now.
        /// </summary>
        private void ResetCutOffTime() {
            // Twenty seconds is four ping intervals; missing that many answers in a row triggers a
            // reset.
            _cutOffTime = DateTime.Now.AddSeconds(20);
        }

        /// <summary>
        /// Actually send the ping to the server.
        /// </summary>
        private void SendNow() {
            TalkWithServer serverConnection = _serverConnection;
            if(null == serverConnection) { // Is this really possible?
                return;
            }
            _lastSendTime = DateTime.Now;
            // OnTimer sends the next ping once this time has passed, so the real spacing depends
            // on how often the timer fires.
            _nextSendTime = _lastSendTime.AddSeconds(PING_INTERVAL);
            _stopwatch.Reset();
            _stopwatch.Start();
            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", "ping", "response", "1");
            serverConnection.SendMessage(message, PingResponse, false, null);
        }

        /// <summary>
        /// Handle the response to the Ping.
        /// </summary>
        private void PingResponse(byte[] body, object unused) {
            // A null body leaves the cut-off time alone, so repeated failures lead to a soft reset
            // in OnTimer.
            if (null != body) { // Otherwise, the socket will reconnect automatically.
                _stopwatch.Stop();
                long ticks = _stopwatch.Elapsed.Ticks;

                // Assume the latency to the server is half of the round trip time.
                // I did a test and verified this is basically correct.
                TimeSpan latency = TimeSpan.FromTicks(ticks / 2L);

                ResetCutOffTime();
                _connectionLifeCycle.SetStatus("Working:  " + ServerFormats.Now.ToString(), false);
                PingUpdate tmp = PingUpdate;
                if (null != tmp) {
                    // A throwing handler must not stop the status update or break the connection's
                    // callback thread.
                    try {
                        tmp(latency);
                    } catch { }
                }
            }
        }

        /// <summary>
        /// When we last sent a ping, when the next one is due, and when we give up on the connection.
        /// </summary>
        private DateTime _lastSendTime, _nextSendTime, _cutOffTime;

        /// <summary>
        /// We would prefer to do all of the sending and receiving on the same connection.
        /// This is a reference to the last connection we sent/received on.
        /// </summary>
        private TalkWithServer _serverConnection;

        /// <summary>
        /// OnConnect is called after a new connection is created.
        /// The new connection is passed into the method.
        /// </summary>
        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection) {
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full) {
                return; // Not started yet or shutting down
            }
            // Pings go on the newest connection, and the cut-off time restarts so a fresh
            // connection gets the full twenty seconds.
            _serverConnection = serverConnection;
            ResetCutOffTime();
            SendNow();
        }

        /// <summary>
        /// OnTimer is called periodically.
        /// If there's been no ping exchange in more than 20
        /// seconds then we trigger a reset on the connection.
        /// Otherwise we send a new ping when one is due.
        /// </summary>
        private void OnTimer(ConnectionLifeCycle sender) {
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full) {
                return; // Not started yet or shutting down
            }
            DateTime now = DateTime.Now;
            // Checked before sending, so a dead connection is reset instead of pinged again.
            if (now >= _cutOffTime) {
                _connectionLifeCycle.SoftReset();
                // Without this, every following timer tick would reset the connection again until
                // a ping answer arrived.
                ResetCutOffTime();
            } else if (now >= _nextSendTime) {
                SendNow();
            }
        }
        /// <summary>
        /// Controls how often the client sends pings to the server.
        /// </summary>
        private const int PING_INTERVAL = 5;

        /// <summary>
        /// Manages the connection to the server.
        /// </summary>
        private readonly ConnectionLifeCycle _connectionLifeCycle;

        /// <summary>
        /// This is set up by the constructor.
        /// We will save information that wants to periodically test our connection.
        /// </summary>
        internal PingManager(ConnectionLifeCycle connectionLifeCycle) {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += OnConnect;
            _connectionLifeCycle.OnTimer += OnTimer;
            // Gives the first connection twenty seconds before OnTimer may reset it.
            ResetCutOffTime();
        }
    }
}
