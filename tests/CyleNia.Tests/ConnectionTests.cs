/*
 * Exercises the connection layer from end to end. Each test builds a Session, or its own listener
 * or TalkWithServer, and hooks events that record into thread-safe queues or counters. It then
 * polls with Session.WaitFor until the expected state appears. The tests cover reconnecting after
 * the server drops its connections, the order of requests queued before a GatedFactory opens its
 * gate, the null answer on a closed connection, ping latency and status, the reset after
 * unanswered pings, GeneralInfo lookups, and the Example program loading an extension into its
 * menu.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// The connection, sending, ping, general information and extensions, against the stand-in.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void FullModeConnectsReportsADropAndConnectsAgain()
        {
            using (Session session = new Session())
            {
                // The handlers may run on threads other than the test's, so statuses go into a
                // ConcurrentQueue and the counter is raised with Interlocked.
                ConcurrentQueue<ConnectionStatusCallbackArgs> statuses = new ConcurrentQueue<ConnectionStatusCallbackArgs>();
                int goodMessages = 0;
                session.Master.ConnectionBase.ConnectionStatusUpdate += (source, args) => statuses.Enqueue(args);
                session.Master.ConnectionBase.Preview += (source, args) =>
                {
                    // Only previews flagged good and carrying a body are counted, so the counter
                    // tracks real replies and not failed or empty ones.
                    if (args.goodMessage && null != args.messageBody)
                    {
                        Interlocked.Increment(ref goodMessages);
                    }
                };
                // A first good message proves the first connection is up before the drop is
                // forced.
                Session.WaitFor(() => goodMessages > 0);

                session.Server.DropConnections();
                Session.WaitFor(() => statuses.Any(s => s.isServerDisconnect));
                // The count is taken after the disconnect is seen, so the next wait needs a
                // message on the new connection; if three had arrived, the wait ends only at a
                // fourth.
                int before = goodMessages;
                Session.WaitFor(() => goodMessages > before);
                // The server's log holding two or more pings shows that pinging went on across the
                // reconnect.
                Assert.True(session.Server.Received.Count(r => "ping" == r["command"]) >= 2);
            }
        }

        [Fact]
        public void RequestsMadeBeforeTheConnectionOpensAreSentInOrder()
        {
            // Connect blocks on the gate, so every send below is queued before any connection
            // exists.
            GatedFactory factory = new GatedFactory();
            using (Session session = new Session(factory))
            {
                ConcurrentQueue<string> answered = new ConcurrentQueue<string>();
                foreach (string command in new[] { "general_info", "get_list_of_lists", "edit_config" })
                {
                    // The command name doubles as clientId; the callback records it, plus "
                    // failed" when the body is null, so a failure also breaks the ordered
                    // comparison (for example "edit_config failed").
                    session.Master.SendManager.SendMessage(TalkWithServer.CreateMessage("command", command),
                        (body, clientId) => answered.Enqueue((string)clientId + (null == body ? " failed" : "")), false, command);
                }
                // The pause gives an early send time to be answered; an empty queue then shows
                // nothing went out before the gate opened.
                Thread.Sleep(600);
                Assert.Empty(answered);
                factory.Gate.Set();
                Session.WaitFor(() => answered.Count == 3);
                Assert.Equal(new[] { "general_info", "get_list_of_lists", "edit_config" }, answered);
                // Pings are filtered out because they can interleave with the three requests.
                Assert.Equal(new[] { "general_info", "get_list_of_lists", "edit_config" },
                    session.Server.Received.Select(r => r["command"]).Where(c => "ping" != c));
            }
        }

        /// <summary>
        /// A minimal IListener that keeps only the last disconnect message, which the test polls
        /// from its own thread.
        /// </summary>
        private class Listener : TalkWithServer.IListener
        {
            public string Disconnected;
            public void OnDisconnected(string errorMessage) { Disconnected = errorMessage; }
            public void OnAutoRetry(string errorMessage) { }
            public void OnMessagePreview(byte[] body) { }
        }

        [Fact]
        public void ASendOnAClosedConnectionIsAnsweredNullOnAnotherThread()
        {
            Listener listener = new Listener();
            TalkWithServer connection = new TalkWithServer(new TcpConnectionFactory("127.0.0.1", 1), listener);
            // The status changes to TIPDataShutdown at once and is checked synchronously, but the
            // listener hears of it later, hence the WaitFor.
            connection.Disconnect();
            Assert.Equal(TalkWithServer.Status.TIPDataShutdown, connection.GetStatus());
            Session.WaitFor(() => null != listener.Disconnected);
            ManualResetEvent answered = new ManualResetEvent(false);
            object seen = null;
            int caller = Thread.CurrentThread.ManagedThreadId;
            connection.SendMessage(TalkWithServer.CreateMessage("command", "ping"), (body, clientId) =>
            {
                // clientId is stored only when the body is null and the thread differs from the
                // caller's, otherwise "wrong", so one equality check covers both conditions.
                seen = null == body && Thread.CurrentThread.ManagedThreadId != caller ? clientId : "wrong";
                answered.Set();
            }, false, "me");
            // The five-second bound stops the test from hanging if the callback never runs.
            Assert.True(answered.WaitOne(5000));
            Assert.Equal("me", seen);
        }

        [Fact]
        public void PingReportsLatencyAndWorkingStatus()
        {
            using (Session session = new Session())
            {
                TimeSpan? latency = null;
                string working = null;
                // Ping updates and status messages arrive through separate events, so the wait
                // needs both.
                session.Master.PingManager.PingUpdate += value => latency = value;
                session.Master.ConnectionBase.ConnectionStatusUpdate += (source, args) =>
                {
                    // Disconnect notices are skipped, so working holds a status from a live
                    // connection, which must begin with "Working:".
                    if (!args.isServerDisconnect)
                    {
                        working = args.message;
                    }
                };
                Session.WaitFor(() => null != latency && null != working);
                Assert.True(latency.Value > TimeSpan.Zero);
                Assert.StartsWith("Working:", working);
            }
        }

        /// <summary>
        /// A server that takes the connection and never answers:  twenty seconds later the pings'
        /// cut-off resets the connection and a new one is made.
        /// </summary>
        [Fact]
        public void TwentySecondsWithoutAPingAnswerResetsTheConnection()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            int accepted = 0;
            TcpClient client = null;
            // The first accept keeps its client open but never reads or writes, then arms a second
            // accept that only counts, so accepted reaching 2 means a reconnection.
            silent.BeginAcceptTcpClient(result => { client = silent.EndAcceptTcpClient(result); accepted++;
                silent.BeginAcceptTcpClient(second => accepted++, null); }, null);
            using (ConnectionMaster master = new ConnectionMaster(new TcpConnectionFactory("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port)))
            {
                bool reset = false;
                master.ConnectionBase.ConnectionStatusUpdate += (source, args) => reset |= args.isServerDisconnect;
                Session.WaitFor(() => 1 == accepted);
                // Timing starts after the first accept, so the elapsed time measures how long the
                // silent connection lasted.
                Stopwatch stopwatch = Stopwatch.StartNew();
                // The limit is raised to 30 seconds because the reset is expected near 20; the 15
                // to 25 range allows for timing slack.
                Session.WaitFor(() => reset && 2 == accepted, 30);
                Assert.InRange(stopwatch.Elapsed.TotalSeconds, 15, 25);
            }
            // The accepted client is closed only after the master is disposed, so the silent
            // connection stays open for the whole wait.
            client.Close();
            silent.Stop();
        }

        [Fact]
        public void GeneralInfoReadsColoursNamesAndExchanges()
        {
            using (Session session = new Session())
            {
                // Before any request, lookups give Unknown, as the first assert shows.
                GeneralInfo generalInfo = new GeneralInfo();
                int received = 0;
                generalInfo.Received += sender => received++;
                Assert.Equal(AlertColorType.Unknown, generalInfo.GetAlertColor("NHP"));
                // RequestNow sends through the session's SendManager; the Received handler counts
                // answers.
                generalInfo.RequestNow(session.Master.SendManager);
                Session.WaitFor(() => received == 1);
                Assert.True(generalInfo.DataReady);
                Assert.Equal(new[] { "NHP", "NLP", "CA200", "CB200", "VOL" }, generalInfo.GetAlertsInOrder());
                Assert.Equal(AlertColorType.Bullish, generalInfo.GetAlertColor("NHP"));
                Assert.Equal(AlertColorType.Bearish, generalInfo.GetAlertColor("NLP"));
                Assert.Equal(AlertColorType.Neutral, generalInfo.GetAlertColor("VOL"));
                // An unknown code gives Unknown for its colour and "" for its name.
                Assert.Equal(AlertColorType.Unknown, generalInfo.GetAlertColor("NOPE"));
                Assert.Equal("New high", generalInfo.GetAlertName("NHP"));
                Assert.Equal("Min. total up ($)", generalInfo.GetAlertFilter("NHP"));
                Assert.Equal("2", generalInfo.GetQualtyFormat("NHP"));
                Assert.Equal("", generalInfo.GetAlertName("NOPE"));
                Assert.Equal("Nasdaq", generalInfo.GetExchangeName("NASDAQ"));
                // A missing exchange code comes back unchanged unless a default is passed, as "?"
                // shows.
                Assert.Equal("XYZ", generalInfo.GetExchangeName("XYZ"));
                Assert.Equal("?", generalInfo.GetExchangeName("XYZ", "?"));
            }
        }

        /// <summary>
        /// ExtensionHelper looks beside the entry program, so this runs the example program.  It
        /// runs in a folder that holds the extension again under the development path, which is
        /// looked for beside the program and not in the working directory, so the extension loads
        /// once.
        /// </summary>
        [Fact]
        public void TheExampleLoadsTheSampleExtensionIntoItsToolsMenu()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test's output folder until the folder holding Backend.slnx is
            // found.
            while (!File.Exists(Path.Combine(folder, "Backend.slnx")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName on such a path returns
                // the same folder, so without the trim the loop would not climb.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            // The configuration is chosen from whether the test runs from a Release folder, so it
            // matches the Example build it runs.
            string configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            string example = Path.Combine(folder, "example", "Example", "bin", configuration, "net48", "Example.exe");
            // A fresh folder named by a GUID serves as the working directory.
            string workingDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(workingDirectory);
            File.Copy(Path.Combine(Path.GetDirectoryName(example), "SampleExtension.DLL"),
                Path.Combine(workingDirectory, @"..\..\..\TIProDevExtension\bin\Debug\TIProDevExtension.dll"));
            using (Session session = new Session())
            {
                // Runs Example under mono, passing the session server's port so the program
                // connects to the same server.
                ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + example + "\" 127.0.0.1 " + session.Server.Port + " 1");
                start.WorkingDirectory = workingDirectory;
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                using (Process process = Process.Start(start))
                {
                    // All output is read before WaitForExit, so a full output pipe cannot block
                    // the child process.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Carriage returns are removed so the match holds with either line ending.
                    Assert.Contains("Tools menu:\n  Last ping\nLast ping: ", output.Replace("\r", ""));
                    // Exactly one "  Last ping" menu line shows the extension was loaded once.
                    Assert.Single(output.Split('\n'), line => "  Last ping" == line.TrimEnd('\r'));
                    Assert.Contains("Alert NLP: New low (Bearish)", output);
                }
            }
            Directory.Delete(workingDirectory, true);
        }
    }
}
