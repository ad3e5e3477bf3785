/*
 * Tests for the configuration catalog manager, histogram requests and the image cache, each run
 * inside a Session that exposes a master connection and a server whose received requests the tests
 * inspect. The Catalog and Send helpers issue a request and block until its completion event has
 * fired once, so the assertions after them read finished results. The icon tests use a
 * GatedFactory to hold connections back until its gate opens, or to make them fail. This lets them
 * check the download order under a full queue and the retry after a failure.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// The configuration catalog, histograms and icons, against the stand-in.
    /// </summary>
    public class CatalogTests
    {
        /// <summary>
        /// Subscribes to Received before calling RequestNow, so an answer that arrives at once
        /// still bumps the counter, then waits until exactly one notification has come.
        /// </summary>
        private static ConfigurationWindowManager Catalog(Session session)
        {
            ConfigurationWindowManager catalog = new ConfigurationWindowManager();
            int received = 0;
            catalog.Received += sender => received++;
            catalog.RequestNow(session.Master.SendManager);
            Session.WaitFor(() => 1 == received);
            return catalog;
        }

        [Fact]
        public void TheCatalogFindsWhatTheServerOffersAndReadsItsStrategies()
        {
            using (Session session = new Session())
            {
                // List 9 is renamed and given a symbol before the catalog is fetched. Waiting for
                // the update_list request means the catalog then offers SL_0_9. The later
                // assertion expects only the text after the separator as its ListName.
                ListManager.List list = session.Master.ListManager.Find(9);
                list.Name = "Tech | Favourites";
                list.AddSymbol("IBM");
                Session.WaitFor(() => session.Server.Received.Any(r => "update_list" == r["command"]));
                ConfigurationWindowManager catalog = Catalog(session);

                Assert.Equal("$", catalog.FindFilter("Price").Units);
                // The out overload splits a prefixed code: MaxPrice gives filter Price with isMax
                // true, and MinVolume gives Volume with isMax false. A bare code with no Min or
                // Max prefix gives a null filter, even though the one-argument overload finds
                // Price by that code.
                Filter filter;
                bool isMax;
                catalog.FindFilter("MaxPrice", out filter, out isMax);
                Assert.Equal("Price", filter.InternalCode);
                Assert.True(isMax);
                catalog.FindFilter("MinVolume", out filter, out isMax);
                Assert.Equal("Volume", filter.InternalCode);
                Assert.False(isMax);
                catalog.FindFilter("Price", out filter, out isMax);
                Assert.Null(filter);
                Assert.Null(catalog.FindFilter("Nope"));
                Assert.Equal("New high", catalog.FindAlert("NHP").Description);
                Assert.True(catalog.FindExchange("AMEX").Disabled);
                Assert.Equal("Favourites", catalog.FindSymbolList("SL_0_9").ListName);
                Assert.Equal("Symbol", catalog.FindDisplayOnlyField("D_Symbol").Description);
                // Every Find method returns null for a code the catalog does not hold, and the
                // display-only lookup does not match an ordinary filter code.
                Assert.Null(catalog.FindAlert("NOPE"));
                Assert.Null(catalog.FindExchange("NOPE"));
                Assert.Null(catalog.FindSymbolList("SL_0_1"));
                Assert.Null(catalog.FindDisplayOnlyField("Price"));

                // The casts depend on the order of PrepairedStrategies: a top-list strategy first,
                // an alert strategy second.
                TopListStrategy topList = (TopListStrategy)catalog.PrepairedStrategies[0];
                Assert.Equal("Busy stocks over $5", topList.Name);
                Assert.Equal(3, topList.Age);
                // sort=MaxRelVol is the biggest-on-top form of sorting by RelVol, and omh=1 marks
                // outside market hours. The columns end with an empty show slot and col_ver=1.
                Assert.Equal("form=1&sort=MaxRelVol&omh=1&count=25&MinPrice=5&MinVolume=100000&MaxPrice=100&NYSE=on&NASDAQ=on"
                    + "&WN=1&show0=D_Symbol&show1=Price&show2=RelVol&show3=&col_ver=1", topList.MakeConfigString());
                AlertStrategy alerts = (AlertStrategy)catalog.PrepairedStrategies[1];
                // Unlike the top-list strategy's Age of 3, the alert strategy reports no age.
                Assert.Null(alerts.Age);
                // Alert entries come before filters, each as Sh_<code>=on with its quality as
                // Q<code>. EntireUniverse=3 selects the single-symbol universe.
                Assert.Equal("form=1&Sh_NHP=on&QNHP=1&Sh_NLP=on&MinPrice=1&EntireUniverse=3&SingleSymbol=IBM"
                    + "&WN=2&show0=D_Symbol&show1=D_Time&show2=Price&show3=&col_ver=1", alerts.MakeConfigString());
            }
        }

        /// <summary>
        /// Same subscribe, send and wait-for-one pattern as Catalog, applied to a histogram
        /// request.
        /// </summary>
        private static void Send(HistogramRequest request)
        {
            int answers = 0;
            request.ResponseFromServer += sender => answers++;
            request.SendRequest();
            Session.WaitFor(() => 1 == answers);
        }

        [Fact]
        public void HistogramsCountTheStockTable()
        {
            using (Session session = new Session())
            {
                // A fixed request takes a raw config string and a filter code. With MinPrice=20
                // the server counts 8 rows, and the result runs from 27.8 with no row below it up
                // to 405 with 7 rows below it.
                HistogramRequestFixed fixedRequest = new HistogramRequestFixed("form=1&MinPrice=20&show0=Price", "Price",
                    session.Master.SendManager);
                Send(fixedRequest);
                Assert.Equal(8, fixedRequest.TotalCount);
                Assert.Equal(8, fixedRequest.Result.Count);
                Assert.Equal(27.8, fixedRequest.Result[0].value);
                Assert.Equal(0, fixedRequest.Result[0].cumulativeLessCount);
                Assert.Equal(1, fixedRequest.Result[0].cumulativeMoreCount);
                Assert.Equal(405, fixedRequest.Result[7].value);
                Assert.Equal(7, fixedRequest.Result[7].cumulativeLessCount);

                // The builder builds its config from BaseStrategy plus FilterString. Its lowest
                // value, 11.6, is below the strategy's Price minimum of 20, so the request is not
                // limited by a minimum on the histogram's own filter. The strategy still holds
                // both minimums afterwards, so building does not change it.
                ConfigurationWindowManager catalog = Catalog(session);
                TopListStrategy strategy = new TopListStrategy();
                strategy.MinFilters.Add(catalog.FindFilter("Price"), "20");
                strategy.MinFilters.Add(catalog.FindFilter("Volume"), "20000000");
                HistogramRequestBuilder builder = new HistogramRequestBuilder(catalog, session.Master.SendManager);
                builder.BaseStrategy = strategy;
                builder.FilterString = "Price";
                Send(builder);
                Assert.Equal(6, builder.TotalCount);
                Assert.Equal(11.6, builder.Result.First().value);
                Assert.Equal(405, builder.Result.Last().value);
                Assert.Equal(2, strategy.MinFilters.Count);

                // An unknown filter code gives an empty result and a total of zero instead of an
                // error.
                HistogramRequestFixed unknown = new HistogramRequestFixed("form=1&show0=Price", "Nope", session.Master.SendManager);
                Send(unknown);
                Assert.Empty(unknown.Result);
                Assert.Equal(0, unknown.TotalCount);
            }
        }

        [Fact]
        public void IconsAreDownloadedOnceAndCached()
        {
            using (Session session = new Session())
            {
                // GetAlert returns null until the icon is cached and starts a download. The event
                // is counted with Interlocked because it is raised from the download side.
                ImageCacheManager icons = session.Master.ImageCacheManager;
                int available = 0;
                icons.CachedImageAvailable += () => Interlocked.Increment(ref available);
                Assert.Null(icons.GetAlert("NHP"));
                Assert.Null(icons.GetAlert("VOL"));
                Session.WaitFor(() => null != icons.GetAlert("NHP") && available > 0);
                Bitmap bitmap = icons.GetAlert("NHP");
                // The cached bitmap has the cache's fixed icon dimensions.
                Assert.Equal(new Size(ImageCacheManager.ICON_WIDTH, ImageCacheManager.ICON_HEIGHT), bitmap.Size);
                Session.WaitFor(() => null != icons.GetFilter("Price"));
                // GetFilter and Get with FILTERS and the .gif file name return the same object, so
                // filter icons share one cache keyed by file name.
                Assert.Same(icons.GetFilter("Price"), icons.Get(ImageCacheManager.FILTERS, "Price.gif"));
                // The pause leaves time for any repeat request. VOL is still absent, yet both
                // icons were requested exactly once, so a miss is not downloaded again.
                Thread.Sleep(300);
                Assert.Null(icons.GetAlert("VOL"));
                Assert.Single(session.Server.Received, r => "download" == r["command"] && "VOL.gif" == r["file"]);
                Assert.Single(session.Server.Received, r => "download" == r["command"] && "NHP.gif" == r["file"]);
            }
        }

        [Fact]
        public void NormalIconsGoBeforeLowPriorityWithFiftyInFlight()
        {
            // The closed gate holds every download until all 52 are queued, so the order sent
            // shows queue priority.
            GatedFactory factory = new GatedFactory();
            using (Session session = new Session(factory))
            {
                ImageCacheManager icons = session.Master.ImageCacheManager;
                for (int i = 0; i < 50; i++)
                {
                    icons.GetAlert("X" + i);
                }
                // CA200 is asked for with the extra true argument before NHP, yet the expected
                // order sends NHP first, after the fifty X icons.
                icons.GetAlert("CA200", true);
                icons.GetAlert("NHP");
                factory.Gate.Set();
                // Waiting for all 52 prevents the list below from being taken while downloads are
                // still arriving.
                Session.WaitFor(() => session.Server.Received.Count(r => "download" == r["command"]) == 52);
                List<string> files = session.Server.Received.Where(r => "download" == r["command"]).Select(r => r["file"]).ToList();
                Assert.Equal(52, files.Count);
                Assert.All(files.Take(50), file => Assert.StartsWith("X", file));
                Assert.Equal(new[] { "NHP.gif", "CA200.gif" }, files.Skip(50));
            }
        }

        [Fact]
        public void AFailedIconRequestIsRetried()
        {
            // Failing with the gate already open makes every connection fail at once. The count is
            // read after the session starts, so only later failures count, and waiting for two
            // more proves a retry happened. Clearing Fail lets a later retry succeed.
            GatedFactory factory = new GatedFactory();
            factory.Fail = true;
            factory.Gate.Set();
            using (Session session = new Session(factory))
            {
                ImageCacheManager icons = session.Master.ImageCacheManager;
                int failures = factory.Failures;
                Assert.Null(icons.GetAlert("NLP"));
                Session.WaitFor(() => factory.Failures > failures + 1);
                factory.Fail = false;
                Session.WaitFor(() => null != icons.GetAlert("NLP"));
            }
        }
    }
}
