using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using CyleNia.ServerConnection;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace CyleNia.XML
{
    /// <summary>
    /// Contains extension functions for XmlNode and List<XmlNode> that we use to read CyleNia Pro XML messages.
    /// 
    /// All of these functions are intended to be safe.  For example, if you ask for child 20 when
    /// there are fewer than 20 child elements, you get null instead of a thrown exception, and the
    /// other read functions accept that null.
    /// 
    /// Our parse protocols typically have defaults where the full data is spread out across several nodes.
    /// The functions for a List<XmlNode> use the last non-null node in the list.
    /// 
    /// The read functions are safe to call on a null object.  They accept null and return a default value.
    /// This makes life easier because you don't need to know when you have a valid value until you are done.
    /// The means that the code that calls these functions does not need to know when these nodes are the result
    /// of a Property or a Node function that failed, a node is not available, or simply because the lists
    /// do not contain any element / node that matches the index you want.
    /// 
    /// Basically, you never need to worry about
    /// - missing nodes
    /// - missing attributes
    /// - data conversion errors
    /// - etc.
    /// You will always get reasonable / empty data.  You can always recurse one level deeper without crashing.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Parse the raw bytes from the server as an XML document.
        /// </summary>
        /// <param name="raw">The bytes we received.  This may be null.</param>
        /// <returns>The document, or null if the input was null or not valid XML.</returns>
        public static XmlDocument Get(byte[] raw)
        {
            if (null == raw)
                return null;
            MemoryStream stream = new MemoryStream(raw);
            XmlDocument document = new XmlDocument();
            // With no resolver, external DTDs and entities in server replies are never fetched.
            document.XmlResolver = null;
            try
            {
                // Any parse error, including an empty array, yields null rather than an exception.
                document.Load(stream);
            }
            catch
            {
                return null;
            }
            return document;
        }

        /// <summary>
        /// Given an XmlNode object convert it to an enumeration of XmlElement objects.
        /// If the node is null and empty IEnumberable object is returned.
        /// </summary>
        /// <param name="node">the parent node</param>
        /// <returns>zero or more child nodes</returns>
        public static IEnumerable<XmlElement> Enum(this XmlNode node)
        {
            // Returns a shared read-only empty list, so callers must not try to add to the result.
            if (null == node)
                return EmptyList;
            // Text, comment and whitespace nodes are skipped, so only element children are
            // counted.
            List<XmlElement> ans = new List<XmlElement>();
            XmlElement temp;
            foreach ( XmlNode i in node)
            {
                temp = i as XmlElement;
                if ( null != temp )
                {
                    ans.Add(temp);
                }
            }
            return ans;
        }

        /// <summary>
        /// If the node in question has child elements return one of them..
        /// If the node is null or has no children, return null.
        /// </summary>
        /// <param name="node">The parent node.</param>
        /// <param name="index">Which child to return.  0 = the first child.  A negative index returns null.</param>
        /// <returns>One or zero.  Never more than one.</returns>
        public static XmlElement Node(this XmlNode node, int index)
        {
            if (null == node)
                return null;
            if (index < 0)
                return null;
            XmlElement tmp;
            // Counts elements only. Example: with index 1 over [text, A, comment, B], this returns
            // B.
            foreach (XmlNode i in node)
            {
                tmp=i as XmlElement;
                if(null!=tmp)
                {
                    if (0 == index)
                        return tmp;
                    index--;
                }
            }
            return null;
        }

        /// <summary>
        /// If there is a child node that matches this name, return it.
        /// Otherwise return null.
        /// 
        /// We do not support regular XPATH.
        /// </summary>
        public static XmlNode Node(this XmlNode node, string index)
        {
            if (null == node)
                return null;
            // Uses the indexer, which returns the first child element with that name, or null.
            return node[index];
        }

        /// <summary>
        /// Get the value of a property.  If there is no property with the given name return the default value.
        /// </summary>
        /// <param name="node">An optional element, that has not necessarily been initialized, who's name we are checking.</param>
        /// <param name="name">The name of the property whos value we want to return.</param>
        /// <param name="def">The result to return if the node was null or has no such property.</param>
        /// <returns>Either the value we have or the default value.</returns>
        public static string Property(this XmlNode node, string name, string def = "")
        {
            if (null == node)
                return def;
            // Throws if node is not an element and has no attribute collection, such as a text
            // node.
            XmlAttribute attribute = node.Attributes[name];
            if (null == attribute)
                return def;
            return attribute.Value;
        }

        /// <summary>
        /// Like the other Property function but converts the string to an int.
        /// If there are any errors (missing node, missing property, string can't be converted to an int)
        /// the result will be the default value.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="name">Which property we are interested in.</param>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The value of the indicated property or the default.</returns>
        public static int Property(this XmlNode node, string name, int def)
        {
            string text = Property(node, name, "");
            int temp;
            // Uses ServerFormats rather than int.TryParse so the server's number format is
            // honoured.
            if (ServerFormats.TryParse(text, out temp))
                return temp;
            return def;
        }

        /// <summary>
        /// Like the other Property function but converts the string to an long.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="name">Which property we are interested in.</param>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The value of the indicated property or the default.</returns>
        /// <see cref=" Property(this XmlNode node, string name, int def)"/>
        public static long Property(this XmlNode node, string name, long def)
        {
            string text = Property(node, name, "");
            long temp;
            // Parsed with the current culture, unlike the int and double overloads.
            if (long.TryParse(text, out temp))
                return temp;
            return def;
        }

        /// <summary>
        /// Like the other Property function but converts the string to an bool.
        /// Accepts the standard C# bool names, but also accepts 0 and 1.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="name">Which property we are interested in.</param>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The value of the indicated property or the default.</returns>
        /// <see cref=" Property(this XmlNode node, string name, int def)"/>
        public static bool Property(this XmlNode node, string name, bool def)
        {
            string text = Property(node, name, "");
            // "0" and "1" are checked first because they are the server's usual form.
            if ("0" == text)
                return false;
            if ("1" == text)
                return true;
            bool temp;
            if (bool.TryParse(text, out temp))
                return temp;
            long temp2;
            // Any other integer counts as true when non-zero. Example: "-2" gives true.
            if (long.TryParse(text, out temp2))
                return temp2 != 0;
            return def;
        }

        /// <summary>
        /// Convert this XML property to a color.  Fail if the string in question can not possibly
        /// be converted to a color.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="name">Which property we are interested in.</param>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The value of the indicated property or the default.</returns>
        /// <see cref=" Property(this XmlNode node, string name, int def)"/>
        public static Color Property(this XmlNode node, string name, Color def)
        {
            //This does not parse strings like "red".  It needs an integer.
            return Color.FromArgb(node.Property(name, def.ToArgb()));
        }

        /// <summary>
        /// Works as a sentinel colour for values that could not be read.
        /// </summary>
        public static Color InvalidColor { get { return Color.FromArgb(12245933); } } // "#BADBAD"

        /// <summary>
        /// Like the other Property function but converts the string to a double.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="name">Which property we are interested in.</param>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The value of the indicated property or the default.</returns>
        /// <see cref=" Property(this XmlNode node, string name, int def)"/>
        public static double Property(this XmlNode node, string name, double def)
        {
            string text = Property(node, name, "");
            double temp;
            if (ServerFormats.TryParse(text, out temp))
                return temp;
            return def;
        }

        /// <summary>
        /// Like the other Property function but converts the string to an enumeration.
        /// If there are any errors (missing node, missing property, string can't be converted to an int)
        /// the result will be the default value.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="name">Which property we are interested in.</param>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The value of the indicated property or the default.</returns>
        /// <see cref=" Property(this XmlNode node, string name, int def)"/>
        public static E PropertyEnum<E>(this XmlNode node, string name, E def)
        {
            string text = Property(node, name, "");
            try
            {
                // Enum.Parse is case-sensitive and also accepts numeric strings. Example: "3" maps
                // to the member with value 3 even if none is defined.
                return (E)System.Enum.Parse(typeof(E), text); 
            }
            catch 
            {
            }
            return def;
        }

        /// <summary>
        /// Return the text within a node.  If the node is null or has no children, return the default value.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="def">The default value.</param>
        /// <returns>The text inside an XML node.</returns>
        public static String Text(this XmlNode node, string def = "")
        {
            if (null == node)
                return def;
            return node.InnerText;
        }

        /// <summary>
        /// Name the element (tag) of this node.  If the node is null or can't be named, return the
        /// default value.
        /// </summary>
        /// <param name="node">An optional element, it may be null.  If it is null we return the default.</param>
        /// <param name="def">A backup name.</param>
        public static string SafeName(this XmlNode node, string def = "")
        {
            if (null == node)
                return def;
            return node.LocalName;
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// But this one looks for properties in this node that match the current culture.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property for the current user's locale.</returns>
        public static string PropertyForCulture(this XmlNode node, string name, string def="")
        {
            // Tries the most specific culture first, then each parent. Example: "fr-CA_TITLE",
            // then "fr_TITLE", then plain "TITLE".
            CultureInfo culture=Thread.CurrentThread.CurrentUICulture;
            while(true)
            {
                // Every culture's parent chain ends at InvariantCulture, so the loop always ends.
                if(culture == CultureInfo.InvariantCulture)
                    return node.Property(name,def);
                string cultureName=culture.Name;
                // A null default here tells "attribute missing" apart from "attribute present but
                // empty".
                string test=node.Property(cultureName + "_" + name,null);
                if(null!=test)
                    return test;
                culture=culture.Parent;
            }
        }

        /// <summary>
        /// We need a way to select an item from a list of XmlNodes.
        /// We test them from last to first and return the first non-null node we find.
        /// If there is no non-null node, we return null.
        /// 
        /// Why is this here?  Normally you don't need to worry about it.  All of the following say "give me something safe from this node or from
        /// the node's backup."
        /// </summary>
        public static XmlNode Select(this List<XmlNode> nodes)
        {
            // Later nodes take priority, so a list written as [defaults, overrides] reads the
            // overrides first.
            for (int i = nodes.Count - 1; i >= 0; i--)
                if (null != nodes[i])
                    return nodes[i];
            return null;
        }

        /// <summary>
        /// Only the last non-null node's children are listed. They are not merged with the others.
        /// </summary>
        public static IEnumerable<XmlElement> Enum(this List<XmlNode> nodes)
        {
            XmlNode last = nodes.Select();
            return last.Enum();
        }

        public static string PropertyForCulture(this List<XmlNode> nodes, string name, string def="")
        {
            return Select(nodes).PropertyForCulture(name, def);
        }

        /// <summary>
        /// If any of the XmlNode in the list has a child node of this index, add it to the list.
        /// 
        /// You often need a list containing zero or one node.
        /// </summary>
        /// <param name="nodes">A list of nodes.</param>
        /// <param name="index">Which child of each node to return.</param>
        /// <returns>A list having zero or more XmlNodes.</returns>
        public static List<XmlNode> Node(this List<XmlNode> nodes, int index)
        {
            List<XmlNode> ans = new List<XmlNode>();
            XmlNode temp;
            // The list may hold null entries. i.Node accepts null and returns null, so they are
            // skipped.
            foreach (XmlNode i in nodes)
            {
                temp = i.Node(index);
                if (null != temp)
                    ans.Add(temp);
            }
            return ans;
        }

        /// <summary>
        /// If any of the XmlNode in the list has a child node of this name, add it to the list.
        /// </summary>
        /// <param name="nodes">A list of nodes.</param>
        /// <param name="index">Which child node name we are looking for.</param>
        /// <returns>A list having zero or more XmlNodes.</returns>
        public static List<XmlNode> Node(this List<XmlNode> nodes, string index)
        {
            List<XmlNode> ans = new List<XmlNode>();
            XmlNode temp;
            foreach (XmlNode i in nodes)
            {
                temp = i.Node(index);
                if (null != temp)
                    ans.Add(temp);
            }
            return ans;
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property from that node or the default.</returns>
        public static string Property(this List<XmlNode> nodes, string name, string def = "")
        {
            return Select(nodes).Property(name, def);
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property from that node or the default.</returns>
        public static int Property(this List<XmlNode> nodes, string name, int def)
        {
            return Select(nodes).Property(name, def);
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property from that node or the default.</returns>
        public static bool Property(this List<XmlNode> nodes, string name, bool def)
        {
            return Select(nodes).Property(name, def);
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property from that node or the default.</returns>
        public static Color Property(this List<XmlNode> nodes, string name, Color def)
        {
            return Select(nodes).Property(name, def);
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property from that node or the default.</returns>
        public static double Property(this List<XmlNode> nodes, string name, double def)
        {
            return Select(nodes).Property(name, def);
        }

        /// <summary>
        /// Like the other property functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if the property was not found.</param>
        /// <returns>The property from that node or the default.</returns>
        public static E PropertyEnum<E>(this List<XmlNode> nodes, string name, E def)
        {
            return PropertyEnum<E>(Select(nodes), name, def);
        }

        /// <summary>
        /// Like the other text functions, returns a default value if something goes wrong.
        /// This function uses the last non-null node in the list.
        /// </summary>
        /// <param name="def">What to return if there is no such node.</param>
        /// <returns>The text inside that node or the default.</returns>
        public static string Text(this List<XmlNode> nodes, string def = "")
        {
            return Select(nodes).Text(def);
        }

        public static string SafeName(this List<XmlNode> nodes, string def = "")
        {
            return Select(nodes).SafeName(def);
        }

        /// <summary>
        /// Add a new element as the last child.
        /// </summary>
        /// <param name="node">The node to which we are adding a child.  This is allowed to be null.</param>
        /// <param name="name">THe name of the new element.</param>
        /// <returns>The new node we created or null.</returns>
        public static XmlNode NewNode(this XmlNode node, string name = "NODE")
        {
            if (null == node)
                return null;
            // Throws if node is itself an XmlDocument, because OwnerDocument is null there.
            XmlNode ans = node.OwnerDocument.CreateElement(name);
            node.AppendChild(ans);
            return ans;
        }

        /// <summary>
        /// Create an attribute.  Overwrite the old value if there alreay was one.
        /// Add the attribute to this element.
        /// </summary>
        /// <param name="node">The node that is getting this attribute.</param>
        /// <param name="name">The name of the attribute like "x" or "COLOR"</param>
        /// <param name="value">The value of the attribute.</param>
        /// <returns>The node on which the function was called.</returns>
        public static XmlNode SetProperty(this XmlNode node, string name, string value)
        {
            // SetNamedItem replaces any existing attribute with the same name.
            XmlAttribute tmp=node.OwnerDocument.CreateAttribute(name);
            tmp.Value = value;
            node.Attributes.SetNamedItem(tmp);
            return node;
        }
        /// <summary>
        /// Like SetProperty(this XmlNode node, string name, double value).
        /// </summary>
        /// <param name="node">The node that is getting this attribute.</param>
        /// <param name="name">The name of the attribute like "x" or "COLOR"</param>
        /// <param name="value">The value of the attribute.</param>
        /// <returns>The node on which the function was called.</returns>
        /// <see cref="SetProperty(this XmlNode node, string name, double value)"/>
        public static XmlNode SetProperty(this XmlNode node, string name, Color value)
        {
            // Stored as a signed ARGB integer, the same form the Color reader expects.
            return node.SetProperty(name, value.ToArgb() );
        }
        /// <summary>
        /// Like SetProperty(this XmlNode node, string name, string value).
        /// </summary>
        /// <param name="node">The node that is getting this attribute.</param>
        /// <param name="name">The name of the attribute like "x" or "COLOR"</param>
        /// <param name="value">The value of the attribute.</param>
        /// <returns>The node on which the function was called.</returns>
        /// <see cref="SetProperty(this XmlNode node, string name, string value)"/>
        public static XmlNode SetProperty(this XmlNode node, string name, double value)
        {
            return node.SetProperty(name, ServerFormats.ToString(value));
        }
        /// <summary>
        /// Like SetProperty(this XmlNode node, string name, string value).
        /// </summary>
        /// <param name="node">The node that is getting this attribute.</param>
        /// <param name="name">The name of the attribute like "x" or "COLOR"</param>
        /// <param name="value">The value of the attribute.</param>
        /// <returns>The node on which the function was called.</returns>
        /// <see cref="SetProperty(this XmlNode node, string name, string value)"/>
        public static XmlNode SetProperty(this XmlNode node, String name, object value)
        {
            // Throws when value is null.
            return node.SetProperty(name, value.ToString());
        }

        #region local copies of constants

        /// <summary>
        /// The standard way to return an empty IEnumberable object.
        /// Basically shared.Constant.
        /// </summary>
        private static readonly IEnumerable<XmlElement> EmptyList=new List<XmlElement>().AsReadOnly();

        #endregion
    }
}
