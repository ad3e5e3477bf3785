/*
 * Checks the exact config strings that hand-built strategies produce, with no server. The expected
 * strings fix the parameter order: form, then sort or history, omh, count, alerts, filters,
 * universe, exchanges, WN, and the numbered columns ending in an empty slot and col_ver=1.
 */
using System;
using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// The config strings that strategies send to the server.
    /// </summary>
    public class ConfigStringTests
    {
        /// <summary>
        /// Shared read-only filters, which no test changes.
        /// </summary>
        private static readonly Filter Price = new Filter("Price", "Price", "$");
        private static readonly Filter Volume = new Filter("Volume", "Volume", "Shares");

        [Fact]
        public void TopListWritesSortCountFiltersExchangesAndColumns()
        {
            TopListStrategy strategy = new TopListStrategy();
            strategy.SortBy = Price;
            strategy.MaxRecords = 50;
            strategy.MinFilters.Add(Price, "5");
            // An empty minimum value is left out, so no MinVolume appears.
            strategy.MinFilters.Add(Volume, "");
            strategy.MaxFilters.Add(Volume, "1000");
            strategy.Exchanges.Add(new Exchange("NYSE", "New York", false));
            // The space in the window name is form-encoded as '+'.
            strategy.WindowName = "7 up";
            strategy.Columns.Add(Price);
            strategy.Columns.Add(new DisplayOnlyField("D_Symbol", "Symbol"));
            Assert.Equal("form=1&sort=MaxPrice&count=50&MinPrice=5&MaxVolume=1000&NYSE=on&WN=7+up"
                + "&show0=Price&show1=D_Symbol&show2=&col_ver=1", strategy.MakeConfigString());

            // Turning BiggestOnTop off flips the sort prefix from Max to Min, and omh=1 goes
            // between sort and count.
            strategy.BiggestOnTop = false;
            strategy.OutsideMarketHours = true;
            Assert.StartsWith("form=1&sort=MinPrice&omh=1&count=50&", strategy.MakeConfigString());
        }

        [Fact]
        public void TopListHistoryWinsOverOutsideMarketHours()
        {
            // With History on, hist=1 and exact_time as a time_t from ServerFormats replace omh
            // even though OutsideMarketHours is set. The count defaults to 100.
            DateTime time = new DateTime(2026, 3, 4, 10, 30, 0);
            TopListStrategy strategy = new TopListStrategy();
            strategy.History = true;
            strategy.OutsideMarketHours = true;
            strategy.Time = time;
            Assert.Equal("form=1&hist=1&exact_time=" + ServerFormats.ToTimeT(time) + "&count=100&show0=&col_ver=1",
                strategy.MakeConfigString());
            // The time survives a round trip, and a time_t of 0 reads back as null.
            Assert.Equal(time, ServerFormats.FromTimeT(ServerFormats.ToTimeT(time)));
            Assert.Null(ServerFormats.FromTimeT(0));
        }

        /// <summary>
        /// Lists and a symbol are set in every case, so each expected string shows what the
        /// disposition ignores. All writes neither, and OnlyThese writes SL_0_7. ExcludeThese adds
        /// EntireUniverse=2, and SingleSymbol writes only the symbol.
        /// </summary>
        [Theory]
        [InlineData(SymbolListDisposition.All, "form=1&show0=&col_ver=1")]
        [InlineData(SymbolListDisposition.OnlyThese, "form=1&SL_0_7=on&show0=&col_ver=1")]
        [InlineData(SymbolListDisposition.ExcludeThese, "form=1&EntireUniverse=2&SL_0_7=on&show0=&col_ver=1")]
        [InlineData(SymbolListDisposition.SingleSymbol, "form=1&EntireUniverse=3&SingleSymbol=IBM&show0=&col_ver=1")]
        public void EachSymbolListDisposition(SymbolListDisposition disposition, string expected)
        {
            PrepairedStrategy strategy = new PrepairedStrategy();
            strategy.SymbolListDisposition = disposition;
            strategy.SymbolLists.Add(new SymbolList("Watch", 7));
            strategy.SingleSymbol = "IBM";
            Assert.Equal(expected, strategy.MakeConfigString());
        }

        [Fact]
        public void AlertStrategyPutsAlertsFirstAndSendsOnlyNonEmptyQualities()
        {
            // Crossed has an empty quality, so it gets Sh_CA but no QCA.
            Alert newHigh = new Alert("NHP", "New high", "Min. up");
            Alert crossed = new Alert("CA", "Crossed above", "");
            AlertStrategy strategy = new AlertStrategy();
            strategy.Alerts.Add(newHigh);
            strategy.Alerts.Add(crossed);
            strategy.AlertQuality.Add(newHigh, "2");
            strategy.AlertQuality.Add(crossed, "");
            strategy.MinFilters.Add(Price, "1");
            Assert.Equal("form=1&Sh_NHP=on&QNHP=2&Sh_CA=on&MinPrice=1&show0=&col_ver=1", strategy.MakeConfigString());

            // Removing an alert from the copy leaves the original with 2, so the copy constructor
            // does not share the Alerts collection.
            AlertStrategy copy = new AlertStrategy(strategy);
            copy.Alerts.Remove(crossed);
            Assert.Equal(2, strategy.Alerts.Count);
            Assert.Equal("form=1&Sh_NHP=on&QNHP=2&MinPrice=1&show0=&col_ver=1", copy.MakeConfigString());
        }
    }
}
