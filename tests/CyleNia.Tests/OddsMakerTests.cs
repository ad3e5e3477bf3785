/*
 * Runs OddsMaker back-tests from OddsMakerManager against the Session server and checks saved
 * settings. Recorder turns every OddsMaker event into a tagged string in one queue, so the order
 * across event types can be checked. The tests cover text progress, CSV and debug output, XML
 * progress under XmlMode, and that Stop ends events and sends oddsmaker_cancel_request. The theory
 * saves a request into an XML element, loads it into a new one and compares the public properties
 * under different cultures.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// Back-tests through ConnectionMaster's OddsMakerManager, against the stand-in, and their
    /// saved settings.
    /// </summary>
    public class OddsMakerTests
    {
        /// <summary>
        /// New highs over the last two days of the stand-in's data:  four entries, two of them up
        /// by a dollar or more.
        /// </summary>
        private static OddsMakerRequest Request()
        {
            OddsMakerRequest request = new OddsMakerRequest();
            request.EntryCondition = "form=1&Sh_NHP=on";
            request.SuccessDirectionUp = true;
            request.SuccessMinMove = 1;
            request.DaysOfTest = 2;
            request.RequestCsvFile = true;
#pragma warning disable 612, 618
            request.ShowDebugInfo = true;
#pragma warning restore 612, 618
            return request;
        }

        private class Recorder
        {
            public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<XmlNode> Xml = new ConcurrentQueue<XmlNode>();

            public Recorder(OddsMaker oddsMaker)
            {
                oddsMaker.OddsMakerProgress += (text, source) => Events.Enqueue("progress " + text);
                // The XML node is kept apart from the tag, so the XML test can read its
                // properties.
                oddsMaker.OddsMakerProgressXml += (node, source) => { Xml.Enqueue(node); Events.Enqueue("xml"); };
                oddsMaker.OddsMakerCSV += (csv, source) => Events.Enqueue("csv " + csv);
                oddsMaker.OddsMakerDebug += (text, source) => Events.Enqueue("debug " + text);
                oddsMaker.OddsMakerStatus += source => Events.Enqueue("status " + source.OddsMakerDisposition);
            }
        }

        [Fact]
        public void ABackTestGivesProgressCsvDebugAndDone()
        {
            using (Session session = new Session())
            {
                OddsMaker oddsMaker = session.Master.OddsMakerManager.GetOddsMaker(Request());
                Recorder recorder = new Recorder(oddsMaker);
                Assert.True(oddsMaker.CanStart());
                oddsMaker.Start();
                // CanStart is false as soon as Start is called, before any answer.
                Assert.False(oddsMaker.CanStart());
                Session.WaitFor(() => recorder.Events.Contains("status Done"));
                string[] events = recorder.Events.ToArray();
                Assert.Equal("status Working", events.First());
                Assert.Equal("status Done", events.Last());
                // Progress text comes wrapped in RTF, one message per day, counted "Day n of 2".
                Assert.Equal(new[] { @"progress {\rtf\ansiDay 1 of 2: 2026-12-02, 2 entries\par }",
                    @"progress {\rtf\ansiDay 2 of 2: 2026-12-03, 2 entries\par }" }, events.Where(e => e.StartsWith("progress")));
                // Success is 1 when the move reaches SuccessMinMove of 1 upwards: 2.4 and 3.2 give
                // 1, while 0.9 and -0.3 give 0.
                Assert.Equal("csv Symbol,Time,Type,Price,Move,Success\r\n"
                    + "GE,2026-12-02 10:10:10,NHP,121.30,2.4,1\r\nMSFT,2026-12-02 13:05:00,NHP,405.00,0.9,0\r\n"
                    + "GE,2026-12-03 09:58:40,NHP,123.90,-0.3,0\r\nIBM,2026-12-03 12:12:12,NHP,152.40,3.2,1\r\n",
                    events.Single(e => e.StartsWith("csv")));
                // The debug line sums the CSV: four entries, two successes.
                Assert.Equal("debug Alert types: NHP; entries: 4; successes: 2", events.Single(e => e.StartsWith("debug")));
            }
        }

        [Fact]
        public void XmlModeGivesTheProgressAsXml()
        {
            using (Session session = new Session())
            {
                OddsMakerRequest request = Request();
                request.XmlMode = true;
                OddsMaker oddsMaker = session.Master.OddsMakerManager.GetOddsMaker(request);
                Recorder recorder = new Recorder(oddsMaker);
                oddsMaker.Start();
                Session.WaitFor(() => OddsMakerDisposition.Done == oddsMaker.OddsMakerDisposition);
                // Property reads DATE with "" as the default; XmlMode replaces the text progress
                // events with these nodes.
                Assert.Equal(new[] { "2026-12-02", "2026-12-03" }, recorder.Xml.Select(x => x.Property("DATE", "")));
                Assert.DoesNotContain(recorder.Events, e => e.StartsWith("progress"));
            }
        }

        [Fact]
        public void StopBeforeTheEndCancelsWithNoMoreEvents()
        {
            using (Session session = new Session())
            {
                // The 400 ms step keeps the test running past the first progress, so Stop comes
                // before the end.
                session.Server.StepMilliseconds = 400;
                OddsMaker oddsMaker = session.Master.OddsMakerManager.GetOddsMaker(Request());
                Recorder recorder = new Recorder(oddsMaker);
                oddsMaker.Start();
                Session.WaitFor(() => recorder.Events.Any(e => e.StartsWith("progress")));
                oddsMaker.Stop();
                Assert.Equal(OddsMakerDisposition.Done, oddsMaker.OddsMakerDisposition);
                // The count is taken after Stop; the same count after the sleep shows no events
                // followed, and the last one is the Done raised by Stop itself.
                int count = recorder.Events.Count;
                Session.WaitFor(() => session.Server.Received.Any(r => "oddsmaker_cancel_request" == r["command"]));
                Thread.Sleep(1200);
                Assert.Equal(count, recorder.Events.Count);
                Assert.Equal("status Done", recorder.Events.Last());
            }
        }

        [Theory]
        [InlineData(true, "")]
        [InlineData(false, "")]
        [InlineData(true, "de-DE")]
        public void SavedSettingsLoadBackEqual(bool withTargets, string cultureName)
        {
            OddsMakerRequest saved = new OddsMakerRequest();
            saved.SuccessDirectionUp = false;
            saved.SuccessTypePercent = true;
            saved.SuccessMinMove = 0.25;
            saved.EntryTimeStart = 5;
            saved.EntryTimeEnd = 45;
            saved.TimeoutType = TimeoutType.FutureClose;
            saved.BeforeCloseMinutes = 10;
            saved.TimeoutMinutes = 20;
            saved.AtOpenDays = 2;
            saved.AtCloseDays = 3;
            saved.DaysOfTest = 30;
            saved.SkipDays = 4;
            // Without targets both are null, so the round trip also covers empty optional values.
            saved.ProfitTarget = withTargets ? 1.5 : (double?)null;
            saved.StopLoss = withTargets ? 0.75 : (double?)null;
            saved.StopLossWiggle = true;
            saved.EntryCondition = "form=1&Sh_NHP=on";
            saved.ExitConditionType = ExitConditionType.TrailingPercent;
            saved.ExitConditionTrailingStop = 2.5;
            saved.ExitConditionAlert = "form=1&Sh_NLP=on";
            saved.Location = SelectedLocation.Canada;
            saved.RequestCsvFile = false;
            saved.ColumnConfig = OddsMakerColumnConfiguration.Strategy;
            XmlDocument document = new XmlDocument();
            document.LoadXml("<SETTINGS/>");
            OddsMakerRequest loaded = new OddsMakerRequest();
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is changed only around Save and Load and restored in finally, so a
            // failure cannot leave it changed for other tests.
            CultureInfo.CurrentCulture = new CultureInfo(cultureName);
            try
            {
                saved.Save(document.DocumentElement);
                loaded.Load(document.DocumentElement);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Reflection compares every public property except XmlMode, so a property added later
            // is checked without editing the test.
            foreach (System.Reflection.PropertyInfo property in typeof(OddsMakerRequest).GetProperties().Where(p => "XmlMode" != p.Name))
            {
                Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
            }
        }
    }
}
