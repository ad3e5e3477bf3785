/*
 * xUnit tests for the XmlHelper read and write extensions, ColumnInfo and OldCodeHelper. Parse
 * feeds a string's UTF-8 bytes through XmlHelper.Get, and each test builds its own document, so no
 * state is shared between tests. The tests show that reads fall back to the caller's default on
 * null nodes, missing attributes and unparseable values, that written attributes read back, and
 * how ColumnInfo derives its width, wrap mode and equality.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// The safe XML reads and writes, ColumnInfo and the collection helpers.
    /// </summary>
    public class XmlHelperTests
    {
        /// <summary>
        /// Fixtures go through Get rather than loading the string directly, so a malformed string
        /// gives null instead of throwing.
        /// </summary>
        private static XmlDocument Parse(string xml)
        {
            return XmlHelper.Get(Encoding.UTF8.GetBytes(xml));
        }

        [Fact]
        public void ReadsAreSafeOnMissingNodesAndBadValues()
        {
            Assert.Null(XmlHelper.Get(null));
            // "<A>" is never closed, so Get is expected to absorb the parse failure and return
            // null.
            Assert.Null(XmlHelper.Get(Encoding.UTF8.GetBytes("<A>")));
            XmlDocument document = Parse("<API><X N=\"12\" D=\"1.5\" B=\"-2\" BAD=\"x\"/>text<Y/></API>");
            XmlNode root = document.Node(0);
            // The text node between X and Y is not counted, so index 1 lands on Y and only element
            // children are indexed.
            Assert.Equal("Y", root.Node(1).SafeName());
            Assert.Null(root.Node(2));
            Assert.Null(root.Node(-1));
            // Enum likewise skips the text node, giving the two elements X and Y.
            Assert.Equal(2, new List<XmlElement>(root.Enum()).Count);
            XmlNode x = root.Node("X");
            Assert.Equal(12, x.Property("N", 0));
            Assert.Equal(1.5, x.Property("D", 0.0));
            // D holds 1.5, which the int overload does not accept, so it returns the default 7.
            Assert.Equal(7, x.Property("D", 7));
            // A numeric value of -2 reads as true for the bool overload.
            Assert.True(x.Property("B", false));
            Assert.False(x.Property("BAD", false));
            Assert.Equal(3, x.Property("BAD", 3));
            // Each lookup on a null node returns null instead of throwing, which lets lookups
            // chain safely.
            XmlNode missing = root.Node("NOPE").Node(0).Node("DEEPER");
            Assert.Null(missing);
            Assert.Equal("d", missing.Property("A", "d"));
            Assert.Equal(4L, missing.Property("A", 4L));
            Assert.Empty(missing.Enum());
            Assert.Equal("t", missing.Text("t"));
            Assert.Equal(SymbolListDisposition.OnlyThese, missing.PropertyEnum("A", SymbolListDisposition.OnlyThese));
        }

        [Fact]
        public void ListReadsUseTheLastNodeThatIsThere()
        {
            XmlDocument document = Parse("<API><A V=\"1\"><C/></A><B V=\"2\"/></API>");
            // The trailing null is skipped, so list reads use B, the last node that exists.
            List<XmlNode> nodes = new List<XmlNode> { document.Node(0).Node("A"), document.Node(0).Node("B"), null };
            Assert.Equal("2", nodes.Property("V", ""));
            Assert.Equal("B", nodes.SafeName());
            // Only A has a child element, so each child lookup on the list yields one match, C.
            Assert.Single(nodes.Node(0));
            Assert.Single(nodes.Node("C"));
        }

        [Fact]
        public void WrittenValuesReadBack()
        {
            XmlDocument document = Parse("<API/>");
            XmlNode node = document.Node(0).NewNode("N");
            node.SetProperty("C", Color.FromArgb(1, 2, 3));
            node.SetProperty("D", 2.25);
            node.SetProperty("E", SymbolListDisposition.ExcludeThese);
            // Setting D a second time replaces the value, so the read below gives 3.5, not 2.25.
            node.SetProperty("D", 3.5);
            // Colors are compared by ARGB value, because Color equality also compares name and
            // known-color state.
            Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), node.Property("C", Color.Empty).ToArgb());
            Assert.Equal(3.5, node.Property("D", 0.0));
            Assert.Equal(SymbolListDisposition.ExcludeThese, node.PropertyEnum("E", SymbolListDisposition.All));
            Assert.Null(((XmlNode)null).NewNode("X"));
        }

        [Fact]
        public void ColumnInfoWidthsWrapAndEquality()
        {
            XmlNode columns = Parse("<COLUMNS>"
                + "<SYMBOL CODE=\"Other\" DESCRIPTION=\"Symbol\"/>"
                + "<c1 CODE=\"D_Exch\" DESCRIPTION=\"Exchange\"/>"
                + "<c2 CODE=\"Price\" DESCRIPTION=\"Price\" UNITS=\"$\" SIZE_HINT=\"00.00\"/>"
                + "<c2 CODE=\"Price\" DESCRIPTION=\"Price\" UNITS=\"$\"/>"
                + "</COLUMNS>").Node(0);
            ColumnInfo symbol = new ColumnInfo(columns.Node(0));
            ColumnInfo exchange = new ColumnInfo(columns.Node(1));
            ColumnInfo price = new ColumnInfo(columns.Node(2));
            ColumnInfo samePrice = new ColumnInfo(columns.Node(3));
            // Symbol and Exchange both get 70; the SIZE_HINT column gets 40.
            Assert.Equal(70, symbol.PreferredWidth);
            Assert.False(symbol.WrapMode);
            Assert.Equal(70, exchange.PreferredWidth);
            Assert.True(exchange.WrapMode);
            Assert.Equal(40, price.PreferredWidth);
            Assert.Equal("00.00", price.SizeHint);
            Assert.Null(samePrice.SizeHint);
            // LongDescription adds the units in parentheses only when UNITS is present.
            Assert.Equal("Price ($)", price.LongDescription());
            Assert.Equal("Exchange", exchange.LongDescription());
            // price and samePrice differ only in SIZE_HINT, so equality ignores the size hint.
            Assert.True(price == samePrice);
            Assert.False(price == null);
            // Equal compares element by element in order and accepts different collection types;
            // swapped order or a null side gives false.
            Assert.True(ColumnInfo.Equal(new[] { price, symbol }, new List<ColumnInfo> { samePrice, symbol }));
            Assert.False(ColumnInfo.Equal(new[] { price, symbol }, new[] { symbol, price }));
            Assert.False(ColumnInfo.Equal(new[] { price }, null));
        }

        [Fact]
        public void CollectionHelpers()
        {
            HashSet<Alert> alerts = new HashSet<Alert> { new Alert("NHP", "New high", null) };
            // The Alert's equality must match another Alert with the same first argument but
            // different text, and must reject a plain string.
            Assert.True(alerts.Contains((object)new Alert("NHP", "", "")));
            Assert.False(alerts.Contains((object)"NHP"));
            Assert.Single(OldCodeHelper.ToArray(alerts));
            IList<int> list = new List<int> { 1, 2 };
            Assert.Equal(new[] { 1, 2 }, OldCodeHelper.ToArray(list));
        }
    }
}
