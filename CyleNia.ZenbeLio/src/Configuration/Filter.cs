using System;
using System.Text;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// A configurable range for a column.  For example, "Min10DayVolume", "Max1MinuteVolume",
    /// or for a Tops List session "MaxDistanceFromHighForEasyShorts".  It might require a
    /// unit like "shares" or "$".
    /// 
    /// This is the thing you can set to ask for volume >= 1M shares no matter what column you
    /// are looking at.  Or you can set RSI to >= 70%, no matter what the other three letters are.
    /// </summary>
    public class Filter : IDisplayColumn {
        /// <summary>
        /// Filter is both a range and a display column, which is why PrepairedStrategy can use one
        /// as a column.
        /// </summary>
        public string InternalCode { get; private set; }
        public string Description { get; private set; }
        public readonly string Units;
        public readonly string MinCode;
        public readonly string MaxCode;
        internal Filter(string internalCode, String description, String units) {
            Units = units;
            InternalCode = internalCode;
            Description = description;
            // MinCode and MaxCode are the parameter names sent to the server; for "Price" they are
            // "MinPrice" and "MaxPrice".
            MinCode = "Min" + InternalCode;
            MaxCode = "Max" + InternalCode;
        }
        internal Filter(XmlNode node) {
            // Filters from XML take their code from BASE, not the element name, unlike Alert and
            // Exchange.
            InternalCode = XmlHelper.Property(node, "BASE", "");
            Description = XmlHelper.Property(node, "DESCRIPTION", "");
            Units = XmlHelper.Property(node, "UNITS", "");
            MinCode = "Min" + InternalCode;
            MaxCode = "Max" + InternalCode;
        }

        #region IEquatable<Filter> Members

        /// <summary>
        /// Equality depends only on InternalCode, so Description and Units play no part in
        /// dictionary keys.
        /// </summary>
        public bool Equals(Filter other) {
            if (null == other) {
                return false;
            }
            return InternalCode == other.InternalCode;
        }

        #endregion

        #region Equals

        public override bool Equals(object obj) {
            return Equals(obj as Filter);
        }
        #endregion

        #region ==, !=
        public static bool operator==(Filter a, Filter b) {
            if (object.ReferenceEquals(a, b)) {
                return true;
            }
            if (null == a) {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(Filter a, Filter b) {
            return !(a == b);
        }
        #endregion ==. !=

        #region GetHashCode
        public override int GetHashCode() {
            return InternalCode.GetHashCode();
        }
        #endregion GetHashCode

        #region ToString
        public override String ToString() {
            StringBuilder result = new StringBuilder(InternalCode);
            result.Append(":  '");
            result.Append(Description);
            result.Append("' ('");
            result.Append(Units);
            result.Append("')");
            return result.ToString();
        }
        #endregion ToString
    }
}
