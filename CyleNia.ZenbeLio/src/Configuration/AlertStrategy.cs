/*
 * Extends the shared strategy settings with a set of requested alerts and an optional quality
 * string for each alert. Alerts are loaded from CONFIG/ALERT_TYPES through the window manager's
 * lookup, copied from another strategy, or set directly. MakeConfigString writes them ahead of the
 * inherited filter, exchange, symbol-list and column parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyleNia.ServerConnection;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// A particular type of PrepairedStrategy.  It's an Alert session.
    /// </summary>
    public class AlertStrategy : PrepairedStrategy {
        public HashSet<Alert> Alerts = new HashSet<Alert>();
        public Dictionary<Alert, String> AlertQuality = new Dictionary<Alert,String>();
        public AlertStrategy() : base() {}
        /// <summary>
        /// The base constructor copies the shared fields. Alerts and qualities are copied into new
        /// collections only when the source is itself an AlertStrategy; otherwise both start empty.
        /// </summary>
        public AlertStrategy(PrepairedStrategy from) : base(from) {
            AlertStrategy asAlertStrategy = from as AlertStrategy;
            if (asAlertStrategy != null) {
                Alerts = new HashSet<Alert>(asAlertStrategy.Alerts);
                AlertQuality = new Dictionary<Alert, String>(asAlertStrategy.AlertQuality);
            }
        }
        internal AlertStrategy(System.Xml.XmlNode xmlNode, ConfigurationWindowManager configurationWindowManager) : base(xmlNode, configurationWindowManager) {
            XmlNode CONFIG = XmlHelper.Node(xmlNode, "CONFIG");
            XmlNode ALERT_TYPES = XmlHelper.Node(CONFIG, "ALERT_TYPES");
            foreach (XmlNode ALERT in XmlHelper.Enum(ALERT_TYPES)) {
                // An element whose tag name the manager does not know is skipped, along with any
                // QUALITY it carries.
                Alert alert = configurationWindowManager.FindAlert(ALERT.LocalName);
                if (alert != null) {
                    Alerts.Add(alert);
                    string quality = XmlHelper.Property(ALERT, "QUALITY", null);
                    if (null != quality) {
                      AlertQuality.Add(alert, quality);
                    }
                }
            }
        }
        protected override void MakeConfigString(StringBuilder result) {
            string quality;
            foreach (Alert alert in Alerts) {
                result.Append("&Sh_");
                result.Append(alert.InternalCode);
                result.Append("=on");
                // Example: an alert coded X with quality 5 adds &Sh_X=on&QX=5. An empty or missing
                // quality leaves only &Sh_X=on.
                if (AlertQuality.TryGetValue(alert, out quality) && quality != "") {
                    result.Append("&Q");
                    result.Append(alert.InternalCode);
                    result.Append('=');
                    result.Append(quality);
                }
            }
            base.MakeConfigString(result);
        }
    }
}
