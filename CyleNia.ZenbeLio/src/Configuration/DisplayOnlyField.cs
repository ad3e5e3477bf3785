using System;
using System.Text;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// Something that can be displayed which is not a Filter.  For example "Company Name".
    /// It's odd, but even something like "Inside Best Bid" is not a filter in this implementation.
    /// (Likewise "Stock Transferability")
    /// </summary>
    public class DisplayOnlyField : IDisplayColumn {
        /// <summary>
        /// This class defines no Equals or GetHashCode, so two instances compare by reference.
        /// </summary>
        public string InternalCode { get; private set; }
        public string Description { get; private set; }
        public DisplayOnlyField(string internalCode, String description) {
            InternalCode = internalCode;
            Description = description;
        }
        internal DisplayOnlyField(XmlNode node) {
            // As with Filter, the code comes from BASE rather than the element name.
            InternalCode = XmlHelper.Property(node, "BASE", "");
            Description = XmlHelper.Property(node, "DESCRIPTION", "");
        }
        public override string ToString() {
            StringBuilder result = new StringBuilder(InternalCode);
            result.Append(":  '");
            result.Append(Description);
            result.Append("'");
            return result.ToString();
        }
    }
}
