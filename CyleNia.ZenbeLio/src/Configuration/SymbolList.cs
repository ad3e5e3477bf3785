using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration {
    /// <summary>
    /// A symbol list that a custom portfolio might have or might not have.
    /// </summary>
    public class SymbolList {
        private const char PATH_DELIMITER = '|';
        public readonly string InternalCode;
        /// <summary>
        /// For example "Your Watchlist [A]"
        /// </summary>
        public readonly string Description;
        /// <summary>
        /// Built codes look like "SL_0_42" for list 42 with the default owner 0.
        /// </summary>
        public SymbolList(string name, int listId, int owner = 0) {
          InternalCode = "SL_" + owner + "_" + listId;
          Description = name;
        }
        internal SymbolList(XmlNode node) {
            InternalCode = node.LocalName;
            Description = XmlHelper.Property(node, "NAME", "");
        }
        /// <summary>
        /// The short name displayed on the selection GUI.
        /// </summary>
        public String ListName {
            get {
                // Description holds a path split on '|'; "A | B | C" gives ListName "C" and
                // FolderPath ["A", "B"].
                string[] parts = Description.Split(PATH_DELIMITER);
                return parts[parts.Length - 1].Trim();
            }
        }
        /// <summary>
        /// The hierarchy of folders above "ListName".  This is all the same as "Description",
        /// for when you want to be able to navigate the list.
        /// </summary>
        public List<String> FolderPath {
            get {
                string[] parts = Description.Split(PATH_DELIMITER);
                List<String> result = new List<string>();
                // The last part is ListName, so it is left out; a Description with no '|' gives an
                // empty path.
                for (int i = 0; i < parts.Length-1; i++) {
                    result.Add(parts[i].Trim());
                }
                return result;
            }
        }

        #region IEquatable<SymbolList> Members

        /// <summary>
        /// Identity is InternalCode alone, so two lists with the same code but different names are
        /// equal and share a hash.
        /// </summary>
        public bool Equals(SymbolList other) {
            if (null == other) {
                return false;
            }
            return InternalCode == other.InternalCode;
        }

        #endregion

        #region Equals

        public override bool Equals(object obj) {
            return Equals(obj as SymbolList);
        }
        #endregion

        #region ==, !=
        public static bool operator==(SymbolList a, SymbolList b) {
            // ReferenceEquals handles both null, and a null left side is checked before calling
            // Equals.
            if (object.ReferenceEquals(a, b)) {
                return true;
            }
            if (null == a) {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(SymbolList a, SymbolList b) {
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
            return InternalCode + ":  '" + Description + "'";
        }
        #endregion ToString
    }
}
