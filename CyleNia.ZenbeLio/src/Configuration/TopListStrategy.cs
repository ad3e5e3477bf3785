/*
 * Extends the shared strategy settings with top-list options: the sort column and direction, a
 * historical time or an outside-market-hours flag, and a row limit. The XML constructor reads
 * these from CONFIG after the base has read the shared parts. MakeConfigString writes them before
 * handing over to the base.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// A particular type of PrepairedStrategy.  It's an top list session.
    /// </summary>
    public class TopListStrategy : PrepairedStrategy {
        public Filter SortBy;
        public bool BiggestOnTop = true;
        public bool History;
        public bool OutsideMarketHours;
        public DateTime Time;
        public int MaxRecords = 100;
        public TopListStrategy() : base() { }
        /// <summary>
        /// When the source is not a TopListStrategy, the top-list fields keep their defaults of 100
        /// rows and biggest on top.
        /// </summary>
        public TopListStrategy(PrepairedStrategy from) : base(from) {
            TopListStrategy asTopListStrategy = from as TopListStrategy;
            if (asTopListStrategy != null) {
                SortBy = asTopListStrategy.SortBy;
                BiggestOnTop = asTopListStrategy.BiggestOnTop;
                History = asTopListStrategy.History;
                Time = asTopListStrategy.Time;
                OutsideMarketHours = asTopListStrategy.OutsideMarketHours;
                MaxRecords = asTopListStrategy.MaxRecords;
            }
        }
        internal TopListStrategy(System.Xml.XmlNode xmlNode, ConfigurationWindowManager configurationWindowManager) : base(xmlNode, configurationWindowManager) {
            XmlNode CONFIG = XmlHelper.Node(xmlNode, "CONFIG");
            // The sort code resolves to a filter and to whether it was that filter's Max form.
            // Both are out arguments, so they are always assigned, and BiggestOnTop's default does
            // not survive this constructor.
            configurationWindowManager.FindFilter(
                XmlHelper.Property(CONFIG, "SORT", ""),
                out SortBy,
                out BiggestOnTop);
            DateTime? HISTORY = ServerFormats.FromTimeT(
                XmlHelper.Property(CONFIG, "HISTORY", 0));
            MaxRecords = XmlHelper.Property(CONFIG, "COUNT", 100);
            History = HISTORY != null;
            // The market-hours flag is read only for non-historical lists, so a historical list
            // keeps it false.
            if (History) {
                Time = HISTORY.Value;
            } else {
                OutsideMarketHours = "1" == XmlHelper.Property(CONFIG, "OUTSIDE_MARKET_HOURS", "");
            }
        }
        protected override void MakeConfigString(StringBuilder result) {
            // This reverses the lookup in the XML constructor. Example: filter Price with
            // BiggestOnTop gives &sort=MaxPrice, and without it gives &sort=MinPrice.
            if (null != SortBy) {
                result.Append("&sort=");
                result.Append(BiggestOnTop ? SortBy.MaxCode : SortBy.MinCode);
            }
            // History takes precedence, so omh=1 is never written alongside a historical time. The
            // count follows in every case, for example &count=100.
            if (History) {
                result.Append("&hist=1&exact_time=");
                result.Append(ServerFormats.ToTimeT(Time));
            } else if (OutsideMarketHours) {
                result.Append("&omh=1");
            }
            result.Append("&count=" + ServerFormats.ToString(MaxRecords));
            base.MakeConfigString(result);
        }
    }
}
