using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public delegate void GeneralInfoReceived(GeneralInfo sender);
    public enum AlertColorType { Unknown, Bullish, Bearish, Neutral };
    /// <summary>
    /// This class keeps track of global information about what is supported by the server.  This class works by
    /// * Ask the server for information.
    /// * Digest that information and save it in a form that is easy to query.
    /// * Allow the rest of the code to query the information.
    /// This class was created to separate the code that sends out that one network request, from the code that
    /// digests it.  The rest of the library can just query the class.
    /// </summary>
    public class GeneralInfo
    {
        public event GeneralInfoReceived Received;
        /// <summary>
        /// When this is created, no information is yet known about the server.  So we are not ready to show this to
        /// the rest of the library.
        /// 
        /// After this transitions from false to true for the first time, we know what we need to know about the
        /// server.
        /// </summary>
        public bool DataReady { get; private set; }
        public bool LastResponseGood { get; private set; }
        /// <summary>
        /// This is for debugging.
        /// </summary>
        public TimeSpan LastGoodResponseAge
        {
            get
            {
                if (null == _lastGoodResponseTime)
                {
                    // Returns MaxValue until the first good response arrives.
                    return TimeSpan.MaxValue;
                }
                return DateTime.Now - _lastGoodResponseTime.Value;
            }
        }
        public void RequestNow(CyleNia.ZenbeLio.SendManager sendManager)
        {
            sendManager.SendMessage(
                ServerConnection.TalkWithServer.CreateMessage("command", "general_info"),
                new ServerConnection.TalkWithServer.Response(Response));
        }
        private void Response(byte[] body, Object clientId)
        {
            // A null body means the request failed. The earlier tables and DataReady stay as they
            // were.
            if (null == body)
            {
                _debugCountBad++;
                LastResponseGood = false;
                return;
            }
            _debugCountGood++;
            XmlDocument message = XmlHelper.Get(body);
            XmlNode alerts = XmlHelper.Node(XmlHelper.Node(message, 0), "ALERT_TYPES");
            {
                // New dictionaries are built and then swapped in whole. Readers copy the volatile
                // field into a local first, so each lookup uses either the old table or the new
                // one.
                Dictionary<string, AlertColorType> newColors = new Dictionary<string, AlertColorType>();
                Dictionary<string, XmlNode> newAlerts = new Dictionary<string, XmlNode>();
                List<String> alertsInOrder = new List<String>();
                foreach (XmlNode alert in XmlHelper.Enum(alerts))
                {
                    // For a repeated alert code, the later node wins in the dictionaries, but the
                    // ordered list keeps both entries.
                    string alertCode = XmlHelper.SafeName(alert, "");
                    alertsInOrder.Add(alertCode);
                    newAlerts[alertCode] = alert;
                    // Example: "+" maps to Bullish and "-" to Bearish. A missing DIRECTION or any
                    // other value maps to Neutral.
                    switch (XmlHelper.Property(alert, "DIRECTION", ""))
                    {
                        case "+":
                            newColors[alertCode] = AlertColorType.Bullish;
                            break;
                        case "-":
                            newColors[alertCode] = AlertColorType.Bearish;
                            break;
                        default:
                            newColors[alertCode] = AlertColorType.Neutral;
                            break;
                    }
                }
                _colors = newColors;
                _alertInfo = newAlerts;
                _alertsInOrder = alertsInOrder.AsReadOnly();
            }
            {
                XmlNode exchanges = XmlHelper.Node(XmlHelper.Node(message, 0), "EXCHANGES");
                {
                    Dictionary<string, XmlNode> newExchanges = new Dictionary<string, XmlNode>();
                    foreach (XmlNode exchange in XmlHelper.Enum(exchanges))
                    {
                        string code = XmlHelper.Property(exchange, "CODE", "");
                        newExchanges[code] = exchange;
                    }
                    _exchangeInfo = newExchanges;
                }
            }
            // Set only after all tables are replaced. Nothing here sets it back to false.
            DataReady = true;
            LastResponseGood = true;
            _lastGoodResponseTime = DateTime.Now;
            // The handler is copied to a local so removing it after the null check cannot cause a
            // null call. Exceptions from it are swallowed.
            var received = Received;
            if (null != received)
            {
                try
                {
                    received(this);
                }
                catch
                {
                }
            }
        }

        private volatile Dictionary<string, AlertColorType> _colors =
            new Dictionary<string, AlertColorType>();
        /// <summary>
        /// Returns Unknown for any code not in the table, including before the first good response.
        /// </summary>
        public AlertColorType GetAlertColor(string internalCode)
        {
            Dictionary<string, AlertColorType> c = this._colors;
            if (null == c)
            {
                return AlertColorType.Unknown;
            }
            else if (!c.ContainsKey(internalCode))
            {
                return AlertColorType.Unknown;
            }
            else
            {
                return c[internalCode];
            }
        }

        /// <summary>
        /// Map from the alert code to the XML information about that alert.  This is a bit unusual since we would
        /// normally map from the alert code to the color, or an alert name (or not at all).  However, all of those
        /// are just simple pieces of information from the XML, so that's a good place to go first.
        /// </summary>
        private volatile Dictionary<string, XmlNode> _alertInfo =
            new Dictionary<string, XmlNode>();
        public string GetAlertName(string internalCode)
        {
            var a = _alertInfo;
            if (null == a)
            {
                return "";
            }
            if (!a.ContainsKey(internalCode))
            {
                return "";
            }
            return XmlHelper.PropertyForCulture(a[internalCode], "DESCRIPTION", "");
        }
        public string GetAlertFilter(string internalCode)
        {
            var a = _alertInfo;
            if (null == a)
            {
                return "";
            }
            if (!a.ContainsKey(internalCode))
            {
                return "";
            }
            return XmlHelper.PropertyForCulture(a[internalCode], "QUALITY_NAME", "");
        }
        public string GetQualtyFormat(string internalCode)
        {
            var a = _alertInfo;
            if (null == a)
            {
                return "";
            }
            if (!a.ContainsKey(internalCode))
            {
                return "";
            }
            XmlNode node = a[internalCode];
            return XmlHelper.PropertyForCulture(node, "QUALITY_FORMAT", "");
        }

        /// <summary>
        /// Null until the first good response, and GetAlertsInOrder returns that null.
        /// </summary>
        volatile IList<string> _alertsInOrder;
        public IList<string> GetAlertsInOrder()
        {
            return _alertsInOrder;
        }

        private volatile Dictionary<string, XmlNode> _exchangeInfo =
            new Dictionary<string, XmlNode>();
        /// <summary>
        /// A null defaultValue falls back to the code itself. Example: "XYZ" with no entry returns
        /// "XYZ".
        /// </summary>
        public string GetExchangeName(string internalCode, string defaultValue = null)
        {
            if (null == defaultValue)
            {
                defaultValue = internalCode;
            }
            Dictionary<string, XmlNode> e = this._exchangeInfo;
            if (null == e)
            {
                return defaultValue;
            }
            else if (!e.ContainsKey(internalCode))
            {
                return defaultValue;
            }
            else
            {
                return XmlHelper.PropertyForCulture(e[internalCode], "DESCRIPTION", defaultValue);
            }
        }

        private DateTime? _lastGoodResponseTime = null;
        private int _debugCountBad = 0; // How many times we received a null response because of error?
        private int _debugCountGood = 0;// How many times we received a normal good response?
    }
}
