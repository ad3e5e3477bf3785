using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    public delegate void ConfigurationReceived(ConfigurationWindowManager sender);

    /// <summary>
    /// What the server offers for a strategy:  alerts, filters, exchanges, symbol lists and
    /// display-only fields, and the prepared strategies built from them.  Like GeneralInfo, this
    /// asks the server once and swaps the new tables in when the reply comes.
    /// </summary>
    public class ConfigurationWindowManager {
        public event ConfigurationReceived Received;

        private volatile Dictionary<string, Alert> _alerts = new Dictionary<string, Alert>();
        private volatile Dictionary<string, Filter> _filters = new Dictionary<string, Filter>();
        private volatile Dictionary<string, Exchange> _exchanges = new Dictionary<string, Exchange>();
        private volatile Dictionary<string, SymbolList> _symbolLists = new Dictionary<string, SymbolList>();
        private volatile Dictionary<string, DisplayOnlyField> _displayOnlyFields = new Dictionary<string, DisplayOnlyField>();
        private volatile IList<PrepairedStrategy> _prepairedStrategies = new List<PrepairedStrategy>().AsReadOnly();

        /// <summary>
        /// The top lists and alert windows that the server suggests, in the server's order.
        /// </summary>
        public IList<PrepairedStrategy> PrepairedStrategies { get { return _prepairedStrategies; } }

        public void RequestNow(SendManager sendManager) {
            sendManager.SendMessage(TalkWithServer.CreateMessage("command", "edit_config"), Response);
        }

        /// <summary>
        /// A null body leaves the old tables in place.
        /// </summary>
        private void Response(byte[] body, Object clientId) {
            XmlNode root = XmlHelper.Node(XmlHelper.Get(body), 0);
            if (null == root) {
                return;
            }
            _alerts = Table(root, "ALERTS", node => new Alert(node), alert => alert.InternalCode);
            _filters = Table(root, "FILTERS", node => new Filter(node), filter => filter.InternalCode);
            _exchanges = Table(root, "EXCHANGES", node => new Exchange(node), exchange => exchange.InternalCode);
            _symbolLists = Table(root, "SYMBOL_LISTS", node => new SymbolList(node), symbolList => symbolList.InternalCode);
            _displayOnlyFields = Table(root, "DISPLAY_ONLY", node => new DisplayOnlyField(node), field => field.InternalCode);
            // The strategies are read last, since they look up the tables above.
            List<PrepairedStrategy> prepairedStrategies = new List<PrepairedStrategy>();
            foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(root, "STRATEGIES"))) {
                if ("TOP_LIST" == node.LocalName) {
                    prepairedStrategies.Add(new TopListStrategy(node, this));
                } else if ("ALERTS" == node.LocalName) {
                    prepairedStrategies.Add(new AlertStrategy(node, this));
                }
            }
            _prepairedStrategies = prepairedStrategies.AsReadOnly();
            ConfigurationReceived received = Received;
            if (null != received) {
                try {
                    received(this);
                } catch {
                }
            }
        }

        /// <summary>
        /// One table of the reply, by internal code.
        /// </summary>
        private static Dictionary<string, T> Table<T>(XmlNode root, string name, Func<XmlNode, T> create, Func<T, string> internalCode) {
            Dictionary<string, T> result = new Dictionary<string, T>();
            foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(root, name))) {
                T item = create(node);
                result[internalCode(item)] = item;
            }
            return result;
        }

        private static T Find<T>(Dictionary<string, T> table, string internalCode) where T : class {
            T result;
            if (null == internalCode || !table.TryGetValue(internalCode, out result)) {
                return null;
            }
            return result;
        }

        public Filter FindFilter(string internalCode) {
            return Find(_filters, internalCode);
        }

        /// <summary>
        /// Splits a name such as "MinPrice" or "MaxPrice" into the filter and its direction.  Any
        /// other name gives a null filter.
        /// </summary>
        public void FindFilter(string name, out Filter filter, out bool isMax) {
            filter = null;
            isMax = false;
            if (null == name) {
                return;
            }
            if (name.StartsWith("Max", StringComparison.Ordinal)) {
                isMax = true;
                filter = FindFilter(name.Substring(3));
            } else if (name.StartsWith("Min", StringComparison.Ordinal)) {
                filter = FindFilter(name.Substring(3));
            }
        }

        public Alert FindAlert(string internalCode) {
            return Find(_alerts, internalCode);
        }

        public Exchange FindExchange(string internalCode) {
            return Find(_exchanges, internalCode);
        }

        public SymbolList FindSymbolList(string internalCode) {
            return Find(_symbolLists, internalCode);
        }

        public DisplayOnlyField FindDisplayOnlyField(string internalCode) {
            return Find(_displayOnlyFields, internalCode);
        }
    }
}
