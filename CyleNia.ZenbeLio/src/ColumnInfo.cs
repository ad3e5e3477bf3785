using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio {

    /// <summary>
    /// This means something different in different contexts.  
    /// Sometimes it's used to describe one column of data.
    /// Sometimes it's used to to request one column of data.
    /// Sometimes it's used to describe one (perhaps hypothetical)
    /// column of data.
    /// </summary>
    public class ColumnInfo {

        /// <summary>
        /// This special version of Equal works with either
        /// regular list or column info sets.
        /// </summary>
        public static bool Equal(IList<ColumnInfo> a, IList<ColumnInfo> b) {
            if (ReferenceEquals(a, b)) {
                return true;
            }
            // Reached only when the two lists are different objects, so exactly one null list
            // means they differ.
            if (a == null || b == null) {
                return false;
            }
            if (a.Count != b.Count) {
                return false;
            }
            // Order matters: the same columns in a different order count as unequal.
            for (int index = 0; index < a.Count; index++) {
                // Uses the ColumnInfo == operator, so this compares field values, not references,
                // and a null entry matches only a null entry.
                if (a[index] != b[index]) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Kept so Description and Units can be read from the node later rather than copied out at
        /// construction.
        /// </summary>
        private XmlNode _xml;
        public string WireName { get; private set; }

        public string InternalCode { get; private set; }

        public bool TextHeader { get; private set; }

        public string Description {
            get {
                return FindField("DESCRIPTION");
            }
        }

        public string Units {
            get {
                return FindField("UNITS");
            }
        }

        public string Format { get; private set; }

        public string Graphics { get; private set; }

        /// <summary>
        /// This is how HTML will transform the requested column 
        /// into an actual column when displaying it.  This will
        /// be in pixels by default, but could also be a 
        ///      percent
        /// header value
        /// etc.
        /// For the purpose in this class, this is arbitrary.  But
        /// it will affect the value you set here.
        /// </summary>
        public int PreferredWidth {
            get;
            set;
        }

        /// <summary>
        /// Should the column wrap?  In more normal language, should the user be encouraged
        /// this column as wide as the longest entry in the column?  Or should the user be 
        /// expected to make the column one size and have long entries wrap to
        /// a second or third line if needed?
        /// </summary>
        public bool WrapMode {
            get;
            set;
        }

        /// <summary>
        /// Like PreferredWidth but used in a different way.  See
        /// XML/SizeHint.htm
        /// </summary>
        public string SizeHint {
            get;
            set;
        }

        /// <summary>
        /// Empty string is the fallback when the node has no value for this field.
        /// </summary>
        private string FindField(string xmlName) {
            return _xml.PropertyForCulture(xmlName, "");
        }

        /// <summary>
        /// Convert from a weird format that's really quite efficient for communicating 
        /// over the internet to a more normal C# style object.
        /// Normally you can just start with the XmlNode constructor below.
        /// </summary>
        public ColumnInfo(List<XmlNode> columnXml)
            : this(columnXml.Select()){
        }

        /// <summary>
        /// Convert from a weird format that's really quite efficient for communicating 
        /// over the internet to a more normal C# style object.
        /// Normally you can just use this constructor.
        /// </summary>
        public ColumnInfo(XmlNode columnXml) {
            WireName = columnXml.SafeName();
            InternalCode = columnXml.Property("CODE", "");
            TextHeader = columnXml.Property("TEXT_HEADER", "") == "1";
            Format = columnXml.Property("FORMAT", "");
            Graphics = columnXml.Property("GRAPHICS", "");
            // "-1" marks a missing SIZE_HINT; in that case SizeHint stays null rather than holding
            // "-1".
            string sizeHint = columnXml.Property("SIZE_HINT", "-1");
            if ("-1" != sizeHint) {
                SizeHint = sizeHint;
            }
            // Must be set before the width and wrap lookups, and before any read of Description or
            // Units, since FindField reads from it.
            _xml = columnXml;
            // Width and wrap are computed defaults only; both have public setters, so callers may
            // override them afterward.
            PreferredWidth = GetPreferredWidth();
            WrapMode = GetPreferredWrapMode();
        }

        /// <summary>
        /// The wire name is checked first and wins over the internal code, so a column named
        /// "SYMBOL" gets 70 whatever its code is. Anything unmatched gets 40.
        /// </summary>
        private int GetPreferredWidth() { 
            string wireName = WireName;
            {
                if ("SYMBOL" == wireName) {
                    return 70;
                }
                if ("DESCRIPTION" == wireName) {
                    return 300;
                }
                if ("STDDEV" == wireName) {
                    return 60;
                }
                if ("QUALITY" == wireName) {
                    return 50;
                }
                if ("TIME" == wireName) {
                    return 80;
                }
                if ("TYPE" == wireName) {
                    return 41;
                }
                if ("EXCHANGE" == wireName) {
                    return 70;
                }
            }
            // Each code here mirrors a wire name above where one exists, such as D_Symbol and
            // SYMBOL at 70, so both routes give the same width. Keep the two lists in step when
            // changing one.
            switch (InternalCode)
            {
                case "D_Desc":
                    return 300;
                case "D_Sector":
                    return 200;
                case "D_SubSector":
                    return 200;
                case "D_IndGrp":
                    return 200;
                case "D_Industry":
                    return 200;
                case "D_SubIndustry":
                    return 200;
                case "D_Name":
                    return 200;
                case "D_Exch":
                    return 70;
                case "D_Type":
                    return 41;
                case "D_Time":
                    return 80;
                case "D_Symbol":
                    return 70;
                case "D_Quality":
                    return 50;
            }
            return 40;
        }

        /// <summary>
        /// Same lookup order as GetPreferredWidth: wire name first, then internal code, then false.
        /// The two lists do not fully agree; D_Exch wraps, but the wire name EXCHANGE does not.
        /// </summary>
        private bool GetPreferredWrapMode()
        {
            string wireName = WireName;
            {
                if ("SYMBOL" == wireName) {
                    return false;
                }
                if ("DESCRIPTION" == wireName) {
                    return true;
                }
                if ("STDDEV" == wireName) {
                    return false;
                }
                if ("QUALITY" == wireName) {
                    return false;
                }
                if ("TIME" == wireName) {
                    return false;
                }
                if ("TYPE" == wireName) {
                    return false;
                }
                if ("EXCHANGE" == wireName) {
                    return false;
                }
            }
            switch (InternalCode)
            {
                case "D_Desc":
                    return true;
                case "D_Sector":
                    return true;
                case "D_SubSector":
                    return true;
                case "D_IndGrp":
                    return true;
                case "D_Industry":
                    return true;
                case "D_SubIndustry":
                    return true;
                case "D_Name":
                    return true;
                case "D_Exch":
                    return true;
                case "D_Type":
                    return false;
                case "D_Time":
                    return false;
                case "D_Symbol":
                    return false;
                case "D_Quality":
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Appends to the caller's builder, so it can be used inside a larger dump; it does not
        /// include Graphics, TextHeader or the width settings.
        /// </summary>
        public void DebugString(StringBuilder result) {
            result.Append("Column(WireName=\"");
            result.Append(WireName);
            result.Append("\", InternalCode=\"");
            result.Append(InternalCode);
            result.Append("\", Description=\"");
            result.Append(Description);
            result.Append("\", Units=\"");
            result.Append(Units);
            result.Append("\", Format=\"");
            result.Append(Format);
            result.Append("\")");
        }

        public override string ToString() {
            StringBuilder result = new StringBuilder();
            DebugString(result);
            return result.ToString();
        }

        /// <summary>
        /// We need a longer string if we're going to give the user an in
        /// depth description of the field.
        /// </summary>
        public string LongDescription() {
            // For example, Description "Price" with Units "$" gives "Price ($)"; with empty Units
            // it gives just "Price".
            return Units == ""
                ? Description
                : Description + " (" + Units + ")";
        }

        public bool Equals(ColumnInfo other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            // PreferredWidth, WrapMode and SizeHint are left out, so two columns that differ only
            // in display settings are equal.
            return WireName == other.WireName &&
                InternalCode == other.InternalCode &&
                TextHeader == other.TextHeader &&
                Description == other.Description &&
                Format == other.Format &&
                Graphics == other.Graphics &&
                Units == other.Units;
        }

        public override bool Equals(object obj) {
            return Equals(obj as ColumnInfo);
        }

        public static bool operator ==(ColumnInfo a, ColumnInfo b) {
            if (ReferenceEquals(a, b)) {
                return true;
            }
            // Here a is null and b is not, so they are unequal; this also keeps a.Equals from
            // being called on null.
            if (ReferenceEquals(a, null)) {
                return false;
            }
            return a.Equals(b);
        }
        public static bool operator !=(ColumnInfo a, ColumnInfo b) {
            return !(a == b);
        }

        /// <summary>
        /// Hashes only InternalCode, which Equals also compares, so equal objects always share a
        /// hash. InternalCode comes from a property read with an empty-string fallback at
        /// construction.
        /// </summary>
        public override int GetHashCode() {
            return InternalCode.GetHashCode();
        }
    }
}
