/*
 * Describes one alert type a strategy can request: a code, a display description and an optional
 * filter description. An instance is built either from explicit values or from an XML element
 * whose tag name becomes the code. Equality, ==, != and the hash code all use only InternalCode.
 * Two alerts with the same code but different descriptions are therefore the same key in the
 * HashSet and Dictionary that AlertStrategy keeps.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// An alert that someone can choose to get, like "PreBreakoutBullFlag", "PCWVHigh", or "StockNews",
    /// with an optional extra qualifier.
    /// </summary>
    public class Alert {
        public readonly string InternalCode;
        public readonly String Description;
        public readonly String FilterDescription;
        /// <summary>
        /// True only when a non-empty filter description was supplied, because both constructors
        /// turn an empty string into null.
        /// </summary>
        public bool HasFilter() {
            return null != FilterDescription;
        }
        internal Alert(string internalCode, String description, String filterDescription) {
            InternalCode = internalCode;
            Description = description;
            if (filterDescription != "") {
                FilterDescription = filterDescription;
            }
        }
        internal Alert(XmlNode node) {
            InternalCode = node.LocalName;
            Description = XmlHelper.Property(node, "DESCRIPTION", "");
            FilterDescription = XmlHelper.Property(node, "QUALITY_NAME", "");
            if (FilterDescription == "") {
                FilterDescription = null;
            }
        }

        #region IEquatable<Alert> Members

        public bool Equals(Alert other) {
            if (null == other) {
                return false;
            }
            return InternalCode == other.InternalCode;
        }

        #endregion

        #region Equals

        public override bool Equals(object obj) {
            return Equals(obj as Alert);
        }
        #endregion

        #region ==, !=
        /// <summary>
        /// Null on both sides is equal through ReferenceEquals. A null left side alone is unequal,
        /// and a null right side is rejected by Equals.
        /// </summary>
        public static bool operator==(Alert a, Alert b) {
            if (object.ReferenceEquals(a, b)) {
                return true;
            }
            if (null == a) {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(Alert a, Alert b) {
            return !(a == b);
        }
        #endregion ==. !=

        #region GetHashCode
        public override int GetHashCode() {
            return InternalCode.GetHashCode();
        }
        #endregion GetHashCode

        #region ToString
        /// <summary>
        /// Example: code X, description Desc and filter Q give X:  'Desc' ('Q'). Without a filter
        /// the result is X:  'Desc'.
        /// </summary>
        public override String ToString() {
            StringBuilder result = new StringBuilder(InternalCode);
            result.Append(":  '");
            result.Append(Description);
            if (HasFilter()) {
                result.Append("' ('");
                result.Append(FilterDescription);
                result.Append("')");
            } else {
                result.Append('\'');
            }
            return result.ToString();
        }
        #endregion ToString
    }
}
