/*
 * Tests ListManager's symbol lists against the Session server. ReadBack and ListOfLists turn
 * callback requests into blocking calls by polling until the callback stores a result. The tests
 * cover editing, replacing and deleting lists, a symbol set longer than one message, merging
 * changes made while a request is outstanding, and resending after failed connections.
 */
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// Symbol lists through ConnectionMaster's ListManager, against the stand-in.
    /// </summary>
    public class ListTests
    {
        private static HashSet<string> ReadBack(ListManager.List list)
        {
            // Null means no answer yet; the callback assigns the set and WaitFor polls until it
            // does.
            HashSet<string> result = null;
            list.RequestFromServer((source, symbols) => result = symbols);
            Session.WaitFor(() => null != result);
            return result;
        }

        private static List<ListManager.List> ListOfLists(ListManager listManager)
        {
            List<ListManager.List> result = null;
            listManager.GetListOfLists(lists => result = lists);
            Session.WaitFor(() => null != result);
            return result;
        }

        [Fact]
        public void MakeChangeReadBackAndDeleteLists()
        {
            using (Session session = new Session())
            {
                ListManager listManager = session.Master.ListManager;
                // Find makes the list on its first call for an id and returns that same object
                // afterwards.
                ListManager.List list = listManager.Find(42);
                Assert.Same(list, listManager.Find(42));
                list.Name = "Watch";
                // " ibm " and "f" read back as "IBM" and "F", so symbols are trimmed and
                // upper-cased; MSFT is added and then deleted, leaving none.
                list.AddSymbol(" ibm ");
                list.AddSymbol("MSFT");
                list.DeleteSymbol("MSFT");
                list.AddSymbol("f");
                // The sets are sorted before comparing because HashSet keeps no order.
                Assert.Equal(new[] { "F", "IBM" }, ReadBack(list).OrderBy(s => s));
                Assert.Equal("Watch", ListOfLists(listManager).Single(l => 42 == l.Id).Name);

                // SetAllSymbols replaces the contents: IBM and F are gone afterwards.
                list.SetAllSymbols(new HashSet<string> { "T", "GE" });
                Assert.Equal(new[] { "GE", "T" }, ReadBack(list).OrderBy(s => s));

                ListManager.List other = listManager.Find(7);
                other.Name = "Other";
                other.AddSymbol("KO");
                // Deleting list 42 leaves only list 7 in the list of lists.
                list.DeleteList();
                Assert.Equal(new[] { 7 }, ListOfLists(listManager).Select(l => l.Id));

                listManager.DeleteAll();
                // The wait for delete_all_lists on the server makes sure the empty result follows
                // the deletion.
                Session.WaitFor(() => session.Server.Received.Any(r => "delete_all_lists" == r["command"]));
                Assert.Empty(ListOfLists(listManager));
            }
        }

        /// <summary>
        /// A set too long for one message goes out whole symbols at a time; the list request made
        /// with it waits for the last part.
        /// </summary>
        [Fact]
        public void SymbolsPastTheLengthOfOneMessageAreSentNext()
        {
            using (Session session = new Session())
            {
                ListManager.List list = session.Master.ListManager.Find(9);
                list.AddSymbol("X");
                // The 3000 symbols "S00000" to "S02999" replace the earlier X, and the whole set
                // must read back with none lost at the split points.
                HashSet<string> symbols = new HashSet<string>(Enumerable.Range(0, 3000).Select(i => "S" + i.ToString("D5")));
                list.SetAllSymbols(symbols);
                Assert.True(symbols.SetEquals(ReadBack(list)));
            }
        }

        /// <summary>
        /// The first change to each list waits in flight for the connection; the changes made
        /// meanwhile are merged and sent after its answer.
        /// </summary>
        [Fact]
        public void ChangesMadeWhileARequestIsInFlightAreMerged()
        {
            GatedFactory factory = new GatedFactory();
            using (Session session = new Session(factory))
            {
                ListManager.List readded = session.Master.ListManager.Find(1);
                ListManager.List replaced = session.Master.ListManager.Find(2);
                ListManager.List kept = session.Master.ListManager.Find(3);
                // The first change to each list, its name and A, becomes the held request; every
                // change after the loop is merged into a second update.
                foreach (ListManager.List list in new[] { readded, replaced, kept })
                {
                    list.Name = "List " + list.Id;
                    list.AddSymbol("A");
                }
                // A delete then re-add of B merges into a plain add of B.
                readded.DeleteSymbol("B");
                readded.AddSymbol("B");
                // Replace with C and D, then delete C, merges into delete_all with an add of D.
                replaced.SetAllSymbols(new HashSet<string> { "C", "D" });
                replaced.DeleteSymbol("C");
                // DeleteList followed by AddSymbol merges into delete_all plus E, with no
                // delete_list, so list 3 survives holding only E.
                kept.DeleteList();
                kept.AddSymbol("E");
                factory.Gate.Set();

                // Six update_list messages means three held ones plus three merged ones; Skip(3)
                // keeps the merged ones.
                Session.WaitFor(() => session.Server.Received.Count(r => "update_list" == r["command"]) == 6);
                Dictionary<string, string>[] second = session.Server.Received.Where(r => "update_list" == r["command"]).Skip(3).ToArray();
                Dictionary<string, string> first = second.Single(r => "1" == r["id"]);
                Assert.Equal("B\n", first["add"]);
                Assert.False(first.ContainsKey("delete") || first.ContainsKey("delete_all"));
                Dictionary<string, string> middle = second.Single(r => "2" == r["id"]);
                Assert.Equal("1", middle["delete_all"]);
                Assert.Equal("D\n", middle["add"]);
                Dictionary<string, string> last = second.Single(r => "3" == r["id"]);
                Assert.False(last.ContainsKey("delete_list"));
                Assert.Equal("1", last["delete_all"]);
                Assert.Equal(new[] { "E" }, ReadBack(kept));
                // The read-back list keeps A from the held request and B from the merged one.
                Assert.Equal(new[] { "A", "B" }, ReadBack(readded).OrderBy(s => s));
            }
        }

        [Fact]
        public void AFailedRequestIsMergedBackAndSentAgain()
        {
            GatedFactory factory = new GatedFactory();
            // With the gate already open, every Connect throws at once and Failures counts the
            // attempts.
            factory.Fail = true;
            factory.Gate.Set();
            using (Session session = new Session(factory))
            {
                ListManager.List list = session.Master.ListManager.Find(5);
                list.Name = "Retry";
                int failures = factory.Failures;
                list.AddSymbol("A");
                // More than one further failure after the add shows that connecting is retried
                // while the change waits.
                Session.WaitFor(() => factory.Failures > failures + 1);
                list.AddSymbol("B");
                factory.Fail = false;
                // B, added during the failures, merges with the failed A, and both arrive once
                // connecting succeeds.
                Assert.Equal(new[] { "A", "B" }, ReadBack(list).OrderBy(s => s));
            }
        }
    }
}
