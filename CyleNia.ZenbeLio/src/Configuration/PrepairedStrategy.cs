using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyleNia.ServerConnection;
using CyleNia.XML;
using System.Xml;
using System.Web;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// Which symbols a strategy looks at.
    /// </summary>
    public enum SymbolListDisposition { All, OnlyThese, ExcludeThese, SingleSymbol };

    /// <summary>
    /// This is a configuration that has already been serialized.  In other words, a configuration
    /// that you would give to server.pl (or ultimately to the scanner).  We still want to retain
    /// the pieces of the original configuration, for informative purposes and so that we can modify
    /// more easily some possibilities.  So this keeps that part of the configuration separately.
    /// 
    /// This object is fairly similar to the CustomStrategy.  The big difference is that this one
    /// is read only and that one is very much editable.  Another big difference is that a CustomStrategy
    /// can reference the objects in a ConfigurationWindowManager, but that's generally not what we want for
    /// prepared strategies.  Turning that section of XML and those fields off isn't an option.  And
    /// we don't want to start reading a bunch of extra data until we are much closer to the point
    /// of actually using it.
    /// 
    /// Note that there is no guarantee that the server will interpret these values correctly.  We
    /// can create this based on XML from the server, but we can also create the equivalent of that
    /// XML and use a NetReadyCustomStrategy as well.
    /// </summary>
    public class PrepairedStrategy {
        /// <summary>
        /// How to interpret SymbolLists, for both STRATEGY and CGI versions.
        /// </summary>
        public SymbolListDisposition SymbolListDisposition;
        /// <summary>
        /// Example:
        /// form=1&Heat_Age=166.124897&EntireUniverse=0&NSD=0&ASE=0&OTC=0&BATS=0&BIZ=0&INET=0&ISL=0&BTA=0&SC100=on&ST5HIGH=on&ST5LOW=on&ST5OPEN=on&ST10HIGH=on&ST10LOW=on&ST10OPEN=on&ST20HIGH=on&ST20LOW=on&ST20OPEN=on&ST30HIGH=on&ST30LOW=on&ST30OPEN=on&RF_AddOnsL=on&RF_Leveraged=on&RF_AddOnsS=on&NYSE=on&RF_DomesticEquity=on&RF_InternationalEquity=on&RF_Sector=on&RF_OtherEquity=on&RF_CurrencyHedged=on&RF_Bond=on&RF_MonthsHigh=&RF_MonthsLow=&MinPrice=50&MaxFloat=7&Th=5&submit=Finished&show0=LHeat_Age&show1=LRelVolume&show2=LPrice&show3=LDailyAverageVolume&show4=LFloat&show5=LCompany&show6=&col_ver=1
        /// 
        /// Valid for cgi-bin/server.pl and SHOW_COLUMNS.TXT (1:  Three Month);
        /// </summary>
        public string MakeConfigString() {
            // Every config string starts with "form=1", and every later piece is prefixed with
            // '&', so the pieces can be appended in any order after it.
            StringBuilder result = new StringBuilder("form=1");
            MakeConfigString(result);
            return result.ToString();
        }
        /// <summary>
        /// The information from Columns, in a format that SHOW_COLUMNS.TXT likes.
        /// </summary>
        public string GetColumnConfig() {
            StringBuilder result = new StringBuilder();
            GetColumnConfig(result);
            return result.ToString();
        }
        /// <summary>
        /// The implementation of GetColumnConfig()
        /// </summary>
        private void GetColumnConfig(StringBuilder result) {
            // Columns are numbered from zero in list order, so the order of Columns decides show0,
            // show1 and so on.
            int i = 0;
            foreach (IDisplayColumn f in Columns) {
                result.Append("&show");
                result.Append(i++);
                result.Append('=');
                result.Append(f.InternalCode);
            }
            // A trailing empty entry always closes the list; with three columns this ends in
            // "&show3=", and with no columns the whole output is "&show0=".
            result.Append("&show");
            result.Append(i++);
            result.Append('=');
        }
        protected virtual void MakeConfigString(StringBuilder result) {
            // Empty values are skipped, so a filter present with "" sends nothing rather than an
            // empty parameter.
            foreach (KeyValuePair<Filter, String> kid in MinFilters) {
                if (kid.Value != "") {
                    result.Append('&');
                    result.Append(kid.Key.MinCode);
                    result.Append('=');
                    result.Append(kid.Value);
                }
            }
            foreach (KeyValuePair<Filter, String> kid in MaxFilters) {
                if (kid.Value != "") {
                    result.Append('&');
                    result.Append(kid.Key.MaxCode);
                    result.Append('=');
                    result.Append(kid.Value);
                }
            }
            // Only the chosen exchanges are sent, as "CODE=on"; nothing is written for the others.
            foreach (Exchange exchange in Exchanges) {
                result.Append('&');
                result.Append(exchange.InternalCode);
                result.Append("=on");
            }
            // All writes nothing and OnlyThese writes just the lists, while ExcludeThese adds
            // EntireUniverse=2 and SingleSymbol adds EntireUniverse=3 ahead of its fields.
            switch (SymbolListDisposition) {
                case SymbolListDisposition.All:
                    break;
                case SymbolListDisposition.OnlyThese:
                    foreach (SymbolList symbolList in SymbolLists) {
                        result.Append('&');
                        result.Append(symbolList.InternalCode);
                        result.Append("=on");
                    }
                    break;
                case SymbolListDisposition.ExcludeThese:
                    result.Append("&EntireUniverse=2");
                    foreach (SymbolList symbolList in SymbolLists) {
                        result.Append('&');
                        result.Append(symbolList.InternalCode);
                        result.Append("=on");
                    }
                    break;
                case SymbolListDisposition.SingleSymbol:
                    result.Append("&EntireUniverse=3");
                    result.Append("&SingleSymbol=");
                    // SingleSymbol is URL encoded, like WindowName.
                    result.Append(HttpUtility.UrlEncode(SingleSymbol));
                    break;
            }
            // WindowName is compared with "", so a null WindowName would still be encoded and
            // sent.
            if (WindowName != "") {
                result.Append("&WN=");
                // Should usually only be a number.
                result.Append(HttpUtility.UrlEncode(WindowName));
            }
            // The column list and col_ver always come last, after all filters and symbol choices.
            GetColumnConfig(result);
            result.Append("&col_ver=1");
        }
        /// <summary>
        /// The name of this filter.  Examples:  "Watch List", "BestWSTH", "UP PCWV Alert", "DOWN PCWV Alert"
        /// </summary>
        public string Name = "";
        /// <summary>
        /// The number at the start of this window in the tab.  Example:  "7"
        /// </summary>
        public string WindowName = "";
        /// <summary>
        /// What minimums to use, for the CGI version.
        /// For example [MinMinuteVolume, "200000"]
        /// </summary>
        public Dictionary<Filter, String> MinFilters = new Dictionary<Filter, String>();
        /// <summary>
        /// What maximums to use, for the CGI version.
        /// For example [MaxMinuteVolume, "6000"]
        /// </summary>
        public Dictionary<Filter, String> MaxFilters = new Dictionary<Filter, String>();
        /// <summary>
        /// What constraints to use, for both STRATEGY and CGI versions.
        /// </summary>
        public HashSet<Exchange> Exchanges = new HashSet<Exchange>();
        /// <summary>
        /// Used only when SymbolListDisposition is OnlyThese or ExcludeThese, for both STRATEGY and CGI versions.
        /// </summary>
        public HashSet<SymbolList> SymbolLists = new HashSet<SymbolList>();
        public List<IDisplayColumn> Columns = new List<IDisplayColumn>();
        /// <summary>
        /// How to set the filter parameter EntireUniverse = 3.
        /// </summary>
        public String SingleSymbol = "";
        /// <summary>
        /// The unmodified URL request.  For example: 
        /// 
        /// form=1&amp;Heat_Age=166.124897&amp;EntireUniverse=0&amp;NSD=0&amp;ASE=0&amp;OTC=0&amp;BATS=0&amp;BIZ=0&amp;INET=0&amp;ISL=0&amp;BTA=0&amp;SC100=on&amp;ST5HIGH=on&amp;ST5LOW=on&amp;ST5OPEN=on&amp;ST10HIGH=on&amp;ST10LOW=on&amp;ST10OPEN=on&amp;ST20HIGH=on&amp;ST20LOW=on&amp;ST20OPEN=on&amp;ST30HIGH=on&amp;ST30LOW=on&amp;ST30OPEN=on&amp;RF_AddOnsL=on&amp;RF_Leveraged=on&amp;RF_AddOnsS=on&amp;NYSE=on&amp;RF_DomesticEquity=on&amp;RF_InternationalEquity=on&amp;RF_Sector=on&amp;RF_OtherEquity=on&amp;RF_CurrencyHedged=on&amp;RF_Bond=on&amp;RF_MonthsHigh=&amp;RF_MonthsLow=&amp;MinPrice=50&amp;MaxFloat=7&amp;Th=5&amp;submit=Finished&amp;show0=LHeat_Age&amp;show1=LRelVolume&amp;show2=LPrice&amp;show3=LDailyAverageVolume&amp;show4=LFloat&amp;show5=LCompany&amp;show6=&amp;col_ver=1
        /// 
        /// (Depricated)
        /// </summary>
        public string OriginalConfigString = "";
        /// <summary>
        /// A brief description of what this does (not how it works, but what it does and who it
        /// might be useful for.)  For example:
        ///
        /// You can use this filter to advantage in numerous ways. Our Premium stocks set
        /// makes for an excellent combination with this filter with its news feed and High
        /// Activity alert. When a Premium stock rises to the top of this list you know something
        /// is happening. The fact that this list is not set up to include news releases
        /// and pre-market so that you won't have to clean out a lot of junk makes it that
        /// much more desirable. We have added the Inside Best Bid Today (on 4/20/10) and
        /// Consecutive Highs (on 3/9/10) to this filter. For additional information on
        /// Inside Best Bid check out the Pro Traders see...do...win tutorial as well
        /// as this weeks Market Monkey video. Checking in on our news feeds for any of
        /// these stock movements is critical since it could be something big and often
        /// times a whole lot easier to watch and play than chasing low-priced stocks up
        /// or down the screen. Keep in mind because this list looks for trending stocks
        /// it will appear quieter than the other lists but when things do happen they can
        /// happen fast and we all know this stock market gets volatile at times!
        /// </summary>
        public string Description = "";
        /// <summary>
        /// Probably from the AlertGallery.ICO file.  Loosely corresponds to the strategy type.
        /// </summary>
        public string Icon = "";
        public int? Age = null;
        /// <summary>
        /// Collections are copied into new containers, so editing the copy does not change the
        /// source's sets or lists, though both still share the same Filter, Exchange and column
        /// objects.
        /// </summary>
        protected PrepairedStrategy(PrepairedStrategy from) {
            Name = from.Name;
            WindowName = from.WindowName;
            MinFilters = new Dictionary<Filter, String>(from.MinFilters);
            MaxFilters = new Dictionary<Filter, String>(from.MaxFilters);
            Exchanges = new HashSet<Exchange>(from.Exchanges);
            SymbolListDisposition = from.SymbolListDisposition;
            SymbolLists = new HashSet<SymbolList>(from.SymbolLists);
            SingleSymbol = from.SingleSymbol;
            Columns = new List<IDisplayColumn>(from.Columns);
            OriginalConfigString = from.OriginalConfigString;
            Description = from.Description;
            Icon = from.Icon;
            Age = from.Age;
        }
        public PrepairedStrategy() {
        }
        /// <summary>
        /// XML entries whose names the ConfigurationWindowManager does not recognize are dropped
        /// silently throughout this constructor.
        /// </summary>
        protected PrepairedStrategy(System.Xml.XmlNode xmlNode, ConfigurationWindowManager configurationWindowManager) {
            Name = XmlHelper.Property(xmlNode, "NAME", "");
            OriginalConfigString = XmlHelper.Property(xmlNode, "SETTINGS", "");
            #region ICON, DESCRIPTION
            Icon = XmlHelper.Property(xmlNode, "ICON", "");
            Description = XmlHelper.Property(xmlNode, "DESCRIPTION", "");
            #endregion ICON, DESCRIPTION
            #region CONFIG
            XmlNode CONFIG = XmlHelper.Node(xmlNode, "CONFIG");
            WindowName = XmlHelper.Property(CONFIG, "WINDOW_NAME", "");
            #region WINDOW_SPECIFIC_FILTERS
            XmlNode WINDOW_SPECIFIC_FILTERS = XmlHelper.Node(CONFIG, "WINDOW_SPECIFIC_FILTERS");
            foreach (XmlNode FILTER in XmlHelper.Enum(WINDOW_SPECIFIC_FILTERS)) {
                string fieldName = FILTER.LocalName;
                bool isMax;
                Filter filter;
                // A single XML name resolves to both a filter and a direction; isMax picks which
                // dictionary the value goes into.
                configurationWindowManager.FindFilter(fieldName, out filter, out isMax);
                if (filter != null) {
                    string value = XmlHelper.Property(FILTER, "VALUE", "");
                    if (isMax) {
                        // Dictionary.Add throws if the same filter appears twice in the same
                        // direction.
                        MaxFilters.Add(filter, value);
                    } else {
                        MinFilters.Add(filter, value);
                    }
                }
            }
            #endregion WINDOW_SPECIFIC_FILTERS
            #region EXCHANGES
            XmlNode EXCHANGES = XmlHelper.Node(CONFIG, "EXCHANGES");
            foreach (XmlNode EXCHANGE in XmlHelper.Enum(EXCHANGES)) {
                Exchange exchange = configurationWindowManager.FindExchange(EXCHANGE.LocalName);
                if (exchange != null) {
                    Exchanges.Add(exchange);
                }
            }
            #endregion EXCHANGES
            XmlNode SYMBOL_LIST = XmlHelper.Node(CONFIG, "SYMBOL_LISTS");
            switch (XmlHelper.Property(SYMBOL_LIST, "MODE", "")) {
                case "single":
                    SymbolListDisposition = SymbolListDisposition.SingleSymbol;
                    SingleSymbol = XmlHelper.Property(SYMBOL_LIST, "SYMBOL", "");
                    // "single" with no SYMBOL falls back to All, so EntireUniverse=3 is never sent
                    // with an empty symbol.
                    if ("" == SingleSymbol) { // No symbol was given, so use all symbols.
                        SymbolListDisposition = SymbolListDisposition.All;
                    }
                    break;
                case "only":
                    SymbolListDisposition = SymbolListDisposition.OnlyThese;
                    // Unlike the other loops here, this one iterates the node directly rather than
                    // through XmlHelper.Enum.
                    foreach (XmlNode LIST in SYMBOL_LIST) {
                        SymbolList symbolList = configurationWindowManager.FindSymbolList(LIST.LocalName);
                        if (symbolList != null) {
                            SymbolLists.Add(symbolList);
                        }
                    }
                    break;
                case "exclude":
                    SymbolListDisposition = SymbolListDisposition.ExcludeThese;
                    foreach (XmlNode LIST in SYMBOL_LIST) {
                        SymbolList symbolList = configurationWindowManager.FindSymbolList(LIST.LocalName);
                        if (symbolList != null) {
                            SymbolLists.Add(symbolList);
                        }
                    }
                    break;
                default:
                    SymbolListDisposition = SymbolListDisposition.All;
                    break;
            }
            #region COLUMNS
            XmlNode COLUMNS = XmlHelper.Node(CONFIG, "COLUMNS");
            #region CLIENT_COOKIE
            // CLIENT_COOKIE_VALUE is read here but not stored on the strategy.
            XmlNode CLIENT_COOKIE = XmlHelper.Node(CONFIG, "CLIENT_COOKIE");
            string CLIENT_COOKIE_VALUE = XmlHelper.Property(CLIENT_COOKIE, "VALUE", "");
            #endregion CLIENT_COOKIE
            foreach (XmlNode COLUMN in XmlHelper.Enum(COLUMNS)) {
                IDisplayColumn column;
                // Filters are tried first; a BASE that names both a filter and a display-only
                // field becomes the filter.
                column = configurationWindowManager.FindFilter(XmlHelper.Property(COLUMN, "BASE", ""));
                if (column != null) {
                    Columns.Add(column);
                } else {
                    column = configurationWindowManager.FindDisplayOnlyField(XmlHelper.Property(COLUMN, "BASE", ""));
                    if (column != null) {
                        Columns.Add(column);
                    }
                }
            }
            #endregion COLUMNS
            #region AGE
            // A missing AGE defaults to -1, and any negative age is stored as null, meaning no
            // age.
            Age = XmlHelper.Property(xmlNode, "AGE", -1);
            if (Age < 0) {
                Age = null;
            }
            #endregion AGE
            #endregion CONFIG
        }
    }
}
