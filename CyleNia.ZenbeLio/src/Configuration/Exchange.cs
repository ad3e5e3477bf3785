/*
 * Represents one exchange constraint with a code, a description and a disabled flag. It is built
 * from explicit values or from an XML element whose tag name becomes the code. Equality, ==, !=
 * and the hash code compare only InternalCode, so PrepairedStrategy's HashSet holds one exchange
 * per code.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// A constrain dealing with where the stocks are traded.
    /// </summary>
    public class Exchange {
        public readonly string InternalCode;
        public readonly string Description;
        public readonly bool Disabled;
        internal Exchange(string internalCode, String description, bool disabled) {
            InternalCode = internalCode;
            Description = description;
            Disabled = disabled;
        }
        internal Exchange(XmlNode node) {
            InternalCode = node.LocalName;
            Description = XmlHelper.Property(node, "DESCRIPTION", "");
            // Only the exact text 1 marks an exchange disabled. A missing property or any other
            // value leaves it enabled.
            Disabled = XmlHelper.Property(node, "DISABLED", "") == "1";
        }

        #region IEquatable<Exchange> Members

        public bool Equals(Exchange other) {
            if (null == other) {
                return false;
            }
            return InternalCode == other.InternalCode;
        }

        #endregion

        #region Equals

        public override bool Equals(object obj) {
            return Equals(obj as Exchange);
        }
        #endregion

        #region ==, !=
        /// <summary>
        /// Null on both sides is equal through ReferenceEquals. A null left side alone is unequal,
        /// and a null right side is rejected by Equals.
        /// </summary>
        public static bool operator==(Exchange a, Exchange b) {
            if (object.ReferenceEquals(a, b)) {
                return true;
            }
            if (null == a) {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(Exchange a, Exchange b) {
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
        /// Example: code X with description Desc gives X:  'Desc', followed by DISABLED when the
        /// flag is set.
        /// </summary>
        public override String ToString() {
            StringBuilder result = new StringBuilder(InternalCode);
            result.Append(":  '");
            result.Append(Description);
            result.Append('\'');
            if (Disabled) {
                result.Append(" DISABLED");
            }
            return result.ToString();
        }
        #endregion ToString
    }
}
