/*
 * Drives History objects from HistoryManager against the Session server. A Recorder collects
 * delivered rows and disposition changes. Tests check paging by MaxCount, that Stop ends a request
 * at once and sends remove_config_info, and that a request made before connecting is sent on the
 * first connection and sent again after a drop. Rows come back newest first, so the range runs
 * from StartTime backwards to the earlier EndTime.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// Alert history through ConnectionMaster's HistoryManager, against the stand-in.
    /// </summary>
    public class HistoryTests
    {
        /// <summary>
        /// Ten new highs and new lows from 2026-12-01 to 2026-12-03 in the stand-in's data.
        /// </summary>
        private static HistoryRequest Request(int maxCount)
        {
            HistoryRequest request = new HistoryRequest();
            // The two non-empty show entries become the Columns checked below, D_Symbol then
            // Price; the empty show2 adds none.
            request.Config = "form=1&Sh_NHP=on&Sh_NLP=on&WN=Highs+and+lows&show0=D_Symbol&show1=Price&show2=&col_ver=1";
            request.StartTime = new DateTime(2026, 12, 3, 23, 0, 0);
            request.EndTime = new DateTime(2026, 12, 1, 0, 0, 0);
            request.MaxCount = maxCount;
            return request;
        }

        private class Recorder
        {
            public readonly ConcurrentQueue<RowData> Rows = new ConcurrentQueue<RowData>();
            public readonly ConcurrentQueue<HistoryDisposition> States = new ConcurrentQueue<HistoryDisposition>();

            public Recorder(History history)
            {
                // Each delivered batch is appended row by row, keeping delivery order.
                history.HistoryData += (rows, source) => rows.ForEach(Rows.Enqueue);
                history.HistoryStatus += source => States.Enqueue(source.HistoryDisposition);
            }
        }

        [Fact]
        public void PagesOfHistoryThenDone()
        {
            using (Session session = new Session())
            {
                // MaxCount 6 splits the ten rows into a page of six, then MoreAvailable, then the
                // other four on the next Start.
                History history = session.Master.HistoryManager.GetHistory(Request(6));
                Recorder recorder = new Recorder(history);
                Assert.True(history.CanStart());
                history.Start();
                Session.WaitFor(() => recorder.States.Contains(HistoryDisposition.MoreAvailable));
                // IDs descend, matching the newest-first order.
                Assert.Equal(new[] { "1014", "1012", "1011", "1010", "1009", "1007" }, recorder.Rows.Select(r => (string)r.Data["ID"]));
                Assert.Equal("IBM", recorder.Rows.First().Data["COL0"]);
                Assert.Equal("Highs and lows", history.WindowName);
                Assert.Equal(new[] { "D_Symbol", "Price" }, history.Columns.Select(c => c.InternalCode));
                Assert.Equal("Price", history.Columns[1].Description);

                Assert.True(history.CanStart());
                history.Start();
                Session.WaitFor(() => recorder.States.Contains(HistoryDisposition.Done));
                Assert.Equal(10, recorder.Rows.Count);
                Assert.Equal("1001", recorder.Rows.Last().Data["ID"]);
                // After Done there is nothing left to fetch, so CanStart turns false.
                Assert.False(history.CanStart());
                Assert.Equal(new[] { HistoryDisposition.Working, HistoryDisposition.MoreAvailable,
                    HistoryDisposition.Working, HistoryDisposition.Done }, recorder.States.ToArray());
            }
        }

        [Fact]
        public void StopSendsRemoveAndNoMoreRowsArrive()
        {
            using (Session session = new Session())
            {
                // The server has to log a message before Start, so the connection is up when Start
                // and Stop run back to back.
                session.Server.StepMilliseconds = 0;
                Session.WaitFor(() => session.Server.Received.Any());
                History history = session.Master.HistoryManager.GetHistory(Request(100));
                Recorder recorder = new Recorder(history);
                history.Start();
                history.Stop();
                // Stop sets Done synchronously, before the server has answered.
                Assert.Equal(HistoryDisposition.Done, history.HistoryDisposition);
                Session.WaitFor(() => session.Server.Received.Any(r => "remove_config_info" == r["command"]));
                // The pause gives any late rows a chance to arrive; none must.
                Thread.Sleep(300);
                Assert.Empty(recorder.Rows);
                Assert.Equal(new[] { HistoryDisposition.Working, HistoryDisposition.Done }, recorder.States.ToArray());
            }
        }

        [Fact]
        public void ARequestWaitsForTheConnectionAndIsSentAgainOnANewOne()
        {
            GatedFactory factory = new GatedFactory();
            using (Session session = new Session(factory))
            {
                // StepMilliseconds is 700 while the first request is outstanding, then 0 after the
                // drop, so the second run finishes within the wait.
                session.Server.StepMilliseconds = 700;
                History history = session.Master.HistoryManager.GetHistory(Request(100));
                Recorder recorder = new Recorder(history);
                history.Start();
                Thread.Sleep(600);
                // The gate is still closed, so nothing has reached the server yet.
                Assert.Empty(session.Server.Received);
                factory.Gate.Set();
                Session.WaitFor(() => session.Server.Received.Any(r => "set_config_info" == r["command"]));
                session.Server.DropConnections();
                session.Server.StepMilliseconds = 0;
                Session.WaitFor(() => HistoryDisposition.Done == history.HistoryDisposition);
                List<Dictionary<string, string>> received = session.Server.Received;
                // Each connection got its own history_listen and set_config_info, and the row
                // total is still the ten in range.
                Assert.Equal(2, received.Count(r => "history_listen" == r["command"]));
                Assert.Equal(2, received.Count(r => "set_config_info" == r["command"]));
                Assert.Equal(10, recorder.Rows.Count);
            }
        }
    }
}
