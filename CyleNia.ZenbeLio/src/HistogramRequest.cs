using System;
using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.XML;
using System.Xml;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One bar of a histogram:  how many rows are below this value, and how many are not above it.
    /// </summary>
    public struct HistogramSelection
    {
        public double value;
        public int cumulativeLessCount;
        public int cumulativeMoreCount;
    }

    /// <summary>
    /// A function to generate a histogram for us.
    /// 
    /// If the user is asking for a histogram of RelativeVolume, then the server needs to know that.
    /// It needs to know all of the other filters as well.
    /// And it needs to know that all the rows in this table have real data.
    /// (If they are sorted the first rows would have blank data.  If the filter
    /// say "in play today" the first rows might not be in play today - i.e. blank.)
    /// 
    /// This class helps us give all the filters and do a basic validity check.
    /// </summary>
    public abstract class HistogramRequest
    {
        /// <summary>
        /// Both concrete request types send through this connection.
        /// </summary>
        private readonly SendManager _sendManager;

        /// <summary>
        /// Null if the server returned no body. Empty if the filter was not in the reply.
        /// </summary>
        public List<HistogramSelection> Result { get; private set; }
        /// <summary>
        /// Reset to 0 on every response and stays 0 when the filter is missing.
        /// </summary>
        public int TotalCount { get; private set; }

        protected abstract string GetFilterString();
        protected abstract string GetConfigString();

        public HistogramRequest(SendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>
        /// Each call sends a fresh request, and the reply replaces Result and TotalCount.
        /// </summary>
        public void SendRequest()
        {
            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", "symbol_count_request",
                "long_form", GetConfigString());

            _sendManager.SendMessage(message, Response, false, null);
        }

        private Action<HistogramRequest> _responseFromServer;

        private void Response(byte[] body, object unused)
        {
            // Reset first so a failed or empty reply never shows figures left over from an earlier
            // one.
            TotalCount = 0;
            if (null == body)
            {
                Result = null;
            }
            else
            {
                Result = new List<HistogramSelection>();

                string filter = GetFilterString();
                // Works only while HistogramSelection is a value type. A single tmp is reused and
                // each Add stores a copy.
                HistogramSelection tmp = new HistogramSelection();
                // With a non-null but unparsable body, XmlHelper returns null, the chain yields
                // nothing, and Result stays empty.
                foreach (XmlNode i in XmlHelper.Get(body).Node(0).Node("FILTERS").Enum())
                {
                    if (filter == i.Property("CODE", ""))
                    {
                        TotalCount = i.Property("TOTAL", 0);
                        foreach (XmlNode j in i.Enum())
                        {
                            tmp.value = j.Property("VALUE", 0.0);
                            tmp.cumulativeLessCount = j.Property("LESS", 0);
                            // When NOT_MORE is absent, it defaults to LESS, meaning no rows share
                            // exactly this value. Example: LESS=40 with no NOT_MORE gives 40 and
                            // 40.
                            tmp.cumulativeMoreCount = j.Property("NOT_MORE", tmp.cumulativeLessCount);
                            Result.Add(tmp);
                        }
                        // Only the first FILTERS entry with a matching code is used.
                        break;
                    }
                }
            }
            // Raised even on failure, so subscribers must check Result for null.
            Action<HistogramRequest> temp = this._responseFromServer;
            if (null != temp)
                temp(this);
        }

        public event Action<HistogramRequest> ResponseFromServer
        {
            // Thread safety (CompareExchange pattern)
            add
            {
                Action<HistogramRequest> prev = this._responseFromServer;
                Action<HistogramRequest> hope;
                do
                {
                    hope = prev;
                    Action<HistogramRequest> want = (Action<HistogramRequest>)Delegate.Combine(hope, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref this._responseFromServer, want, hope);
                }
                while (prev != hope);
            }
            remove
            {
                Action<HistogramRequest> prev = this._responseFromServer;
                Action<HistogramRequest> hope;
                do
                {
                    hope = prev;
                    Action<HistogramRequest> want = (Action<HistogramRequest>)Delegate.Remove(hope, value);
                    prev = System.Threading.Interlocked.CompareExchange(ref this._responseFromServer, want, hope);
                }
                while (prev != hope);
            }
        }
    }

    /// <summary>
    /// A function to generate a histogram for us.
    /// 
    /// If the user is asking for a histogram of RelativeVolume, then the server needs to know that.
    /// It needs to know all of the other filters as well.
    /// And it needs to know that all the rows in this table have real data.
    /// (If they are sorted the first rows would have blank data.  If the filter
    /// say "in play today" the first rows might not be in play today - i.e. blank.)
    /// 
    /// This class helps us give all the filters and do a basic validity check.
    /// </summary>
    public class HistogramRequestBuilder : HistogramRequest
    {
        /// <summary>
        /// Used to turn a filter code back into a Filter object in the FilterString setter.
        /// </summary>
        private readonly ConfigurationWindowManager _configurationWindowManager;

        /// <summary>
        /// The MinFilter we are testing with.
        /// </summary>
        public Filter Filter;
        /// <summary>
        /// Optional.  If this is non-null all of the rest of these values are ignored.
        /// If this is null we use some default values for everything else.
        /// Items are in this order:
        /// The strategy should already be rated.  (Or technically un-rated.)
        /// All class members should already be bound to this user.
        /// We will replace the display columns with this class's _filter.
        /// </summary>
        public TopListStrategy BaseStrategy;

        public HistogramRequestBuilder(ConfigurationWindowManager configurationWindowManager, SendManager sendManager)
            : base(sendManager)
        {
            this._configurationWindowManager = configurationWindowManager;
        }

        /// <summary>
        /// Setting an unknown code leaves Filter as whatever FindFilter returns for it. Reading
        /// back then gives null if Filter is null.
        /// </summary>
        public string FilterString
        { get
        {
            if (null == Filter)
                return null;
            return Filter.InternalCode;
        }
            set
        {
            Filter = _configurationWindowManager.FindFilter(value);
        }}

        protected override string GetFilterString()
        {
            return FilterString;
        }

        /// <summary>
        /// Builds a strategy whose only display column is Filter, so the server reports values for
        /// that filter alone.
        /// </summary>
        protected override string GetConfigString()
        {
            TopListStrategy strategy;
            if (null == BaseStrategy)
            {
                strategy = new TopListStrategy();
            }
            else
            {
                // Works on a copy so BaseStrategy is left unchanged. Filter is removed from the
                // min and max limits so the histogram covers its full range instead of the
                // already-filtered one.
                strategy = new TopListStrategy(BaseStrategy);
                strategy.Columns.Clear();
                strategy.MinFilters.Remove(Filter);
                strategy.MaxFilters.Remove(Filter);
            }
            // Filter must be set before sending. It is added as a column even when null.
            strategy.Columns.Add(Filter);
            return strategy.MakeConfigString();
        }
    }
}
