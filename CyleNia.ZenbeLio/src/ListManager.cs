using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio {
    /// <summary>
    /// Keeps user symbol lists in step with the server. Changes are buffered per list and merged;
    /// each list has at most one request in flight, and all sending stops after an error until the
    /// next timer tick.
    /// </summary>
    public class ListManager {
        /// <summary>
        /// Shared with every ListInternals, so the manager and all lists take one lock, which keeps
        /// their nested calls from deadlocking.
        /// </summary>
        private object _mutex = new object();
        /// <summary>
        /// A client-side dictionary that contains all of the components of lists.
        /// These are used to construct lists on the server.
        /// 
        /// The "real" lists.
        /// </summary>
        private Dictionary<int, ListInternals> _lists = new Dictionary<int, ListInternals>();

        /// <summary>
        /// This is used to track which things need attention.
        /// </summary>
        private HashSet<ListInternals> _needsAttention = new HashSet<ListInternals>();

        /// <summary>
        /// This is set up by the constructor.
        /// We will save information much like filterManager does.
        /// </summary>
        internal ListManager(ConnectionLifeCycle connectionLifeCycle, SendManager sendManager) {
            _connectionLifeCycle = connectionLifeCycle;
            _sendManager = sendManager;
            _connectionLifeCycle.OnTimer += OnTimer;
        }

        #region All of the public members.

        #region Making and finding PubliceList

        public interface List {
            void AddSymbol(string symbol);
            void DeleteSymbol(string symbol);
            void SetAllSymbols(HashSet<string> symbols);
            void DeleteList();
            void RequestFromServer(OnListReturned onOnListReturned);
            int Id { get; }
            string Name { get; set; }
        } // interface List

        private class ListInternals : List {
            /// <summary>
            /// The unique identifier of the list.
            /// This is a permanent association made up of random digits.
            /// </summary>
            private readonly int _id;

            private readonly ListManager _listManager;

            private readonly object _mutex;

            private string _name;

            private OnListReturned _onOnListReturned;

            /// <summary>
            /// _heldRequests holds changes not yet sent; _sentRequests is the request in flight.
            /// Either may be null. A new request goes out only when nothing is in flight.
            /// </summary>
            private ListDelta _heldRequests, _sentRequests;

            /// <summary>
            /// Called when the client changes the values in the list.
            /// 
            /// If work needs to be done, this will note it then call listManager.CheckForWork.
            /// </summary>
            public void SendRequestIfReady() {
                lock (_mutex) {
                    // While a request is in flight, new changes only build up in _heldRequests;
                    // the response calls this again and sends them.
                    if ((null != _heldRequests) && (null == _sentRequests)) {
                        _listManager.NeedsAttention(this);
                    }
                    _listManager.CheckForWork();
                }
            }

            /// <summary>
            /// ListManager calls this to send a request if was previously held back.
            /// </summary>
            public void SendRequestNow() {
                lock (_mutex) {
                    ArrayList requestAsList = new ArrayList();
                    ListDelta rest = null;
                    requestAsList.Add("id"); requestAsList.Add(_id);
                    requestAsList.Add("name"); requestAsList.Add(_name);
                    // Deleting the list overrides every other field, including a pending list
                    // request.
                    if (_heldRequests.OldDisposition == OldDisposition.DeleteList) {
                        requestAsList.Add("delete_list"); requestAsList.Add("1");
                    } else {
                        if (_heldRequests.OldDisposition == OldDisposition.DeleteSymbols) {
                            requestAsList.Add("delete_all"); requestAsList.Add("1");
                        }
                        if (_heldRequests.ToAdd.Count > 0) {
                            requestAsList.Add("add");
                            string addList = Join(_heldRequests.ToAdd);
                            // The add list is cut at 20000 characters, after the last whole symbol.
                            // The symbols past the cut, and any list request, are held for the
                            // next request, so they stay out of _sentRequests.
                            int max = 20000;
                            if (addList.Length > max) {
                                addList = addList.Substring(0, addList.LastIndexOf('\n', max - 1) + 1);
                                rest = new ListDelta();
                                rest.ToAdd.UnionWith(_heldRequests.ToAdd);
                                rest.ToAdd.ExceptWith(addList.Split('\n'));
                                _heldRequests.ToAdd.ExceptWith(rest.ToAdd);
                                if (_heldRequests.ListRequested) {
                                    rest.RequestFromServer();
                                    _heldRequests.ListRequested = false;
                                }
                            }
                            requestAsList.Add(addList);
                        }
                        if (_heldRequests.ToDelete.Count > 0) {
                            requestAsList.Add("delete"); requestAsList.Add(Join(_heldRequests.ToDelete));
                        }
                        if (_heldRequests.ListRequested) {
                            requestAsList.Add("request_list"); requestAsList.Add("1");
                        }
                    }
                    requestAsList.Add("command"); requestAsList.Add("update_list");
                    // Kept in _sentRequests so a failed response can merge it back with later
                    // changes and resend both.
                    _sentRequests = _heldRequests; _heldRequests = rest;
                    TalkWithServer serverConnection = _listManager._connectionLifeCycle.GetServerConnection(true);
                    serverConnection.SendMessage(TalkWithServer.CreateMessageFromArray(requestAsList.ToArray()), Response, false, null);
                }
            }

            /// <summary>
            /// There are two cases when dealing with a deleted list.
            /// In one case, you normally keep the list after the symbols are updated.
            /// In that case you need to keep the symbol set.
            /// In the other case, you delete the list when you are done with the symbols.
            /// Then you don't need to keep the static symbols since the whole thing is going away.
            /// </summary>
            private enum OldDisposition { Keep, DeleteSymbols, DeleteList };

            /// <summary>
            /// Changes to one list not yet acknowledged by the server. OldDisposition says what
            /// happens to the server's existing symbols before the adds and deletes apply.
            /// </summary>
            private class ListDelta {
                private OldDisposition _oldDisposition;
                private HashSet<string> _toAdd = new HashSet<string>();
                private HashSet<string> _toDelete = new HashSet<string>();
                private bool _listRequested = false;
                public void AddSymbol(string symbol) {
                    _toAdd.Add(symbol);
                    // Adding after a delete cancels the delete; after DeleteList the list survives
                    // but its old symbols still go.
                    _toDelete.Remove(symbol);
                    if (_oldDisposition == OldDisposition.DeleteList) {
                        _oldDisposition = OldDisposition.DeleteSymbols;
                    }
                }
                public void DeleteSymbol(string symbol) {
                    _toAdd.Remove(symbol);
                    // With DeleteSymbols or DeleteList pending the old symbols go anyway, so no
                    // explicit delete is needed; deleting a symbol after DeleteList changes it to
                    // DeleteSymbols, so the list itself is kept.
                    if (_oldDisposition == OldDisposition.Keep) {
                        _toDelete.Add(symbol);
                    } else {
                        _oldDisposition = OldDisposition.DeleteSymbols;
                    }
                }
                public void SetAllSymbols(HashSet<string> symbols) {
                    _oldDisposition = OldDisposition.DeleteSymbols;
                    _toDelete.Clear();
                    // Copies the set, so later changes to the caller's set do not affect the
                    // request.
                    _toAdd = new HashSet<string>(symbols);
                }
                public void DeleteList() {
                    _oldDisposition = OldDisposition.DeleteList;
                    _toDelete.Clear();
                    _toAdd.Clear();
                }
                public void RequestFromServer() {
                    _listRequested = true;
                }
                /// <summary>
                /// Try to combine moreRecent and lessRecent into a single message.
                /// </summary>
                public static ListDelta Join(ListDelta moreRecent, ListDelta lessRecent) {
                    if (null == moreRecent) {
                        return lessRecent;
                    }
                    if (null == lessRecent) {
                        return moreRecent;
                    }
                    // A newer delta that clears symbols or the list makes the older changes moot,
                    // except that a pending list request must survive.
                    if (OldDisposition.Keep != moreRecent._oldDisposition) {
                        if (lessRecent._listRequested) {
                            moreRecent._listRequested = true;
                        }
                        return moreRecent;
                    }
                    if (moreRecent._listRequested) {
                        lessRecent._listRequested = true;
                    }
                    // Otherwise the newer changes are replayed onto the older delta in order, so a
                    // newer add beats an older delete of the same symbol and the reverse.
                    foreach (string symbol in moreRecent._toAdd) {
                        lessRecent.AddSymbol(symbol);
                    }
                    foreach (string symbol in moreRecent._toDelete) {
                        lessRecent.DeleteSymbol(symbol);
                    }
                    return lessRecent;
                }
                public OldDisposition OldDisposition { get { return _oldDisposition; } }
                public HashSet<string> ToAdd { get { return _toAdd; } }
                public HashSet<string> ToDelete { get { return _toDelete; } }
                public bool ListRequested { get { return _listRequested; } set { _listRequested = value; } }
            }

            private void Response(byte[] body, object unused) {
                OnListReturned onOnListReturned = null;
                HashSet<string> symbols = null;
                lock (_mutex) {
                    XmlDocument xmlDocument = XmlHelper.Get(body);
                    if (null == xmlDocument) {
                        _listManager._recentError = true;
                        // The failed request is merged back under any newer held changes, and
                        // _recentError blocks all sends until OnTimer clears it.
                        _heldRequests = ListDelta.Join(_heldRequests, _sentRequests); _sentRequests = null;
                    } else {
                        // Only the answer to a request that asked for the list carries its symbols.
                        if (null != _onOnListReturned && _sentRequests.ListRequested) {
                            // The callback is taken out under the lock and run after it, so its
                            // code runs without holding the shared lock.
                            onOnListReturned = _onOnListReturned;
                            _onOnListReturned = null;
                            symbols = new HashSet<string>();
                            XmlNode xmlNode = XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "SYMBOLS");
                            if (null != xmlNode) {
                                xmlNode = xmlNode.FirstChild;
                                for (; null != xmlNode; xmlNode = xmlNode.NextSibling) {
                                    // Symbols are trimmed and upper-cased, so "ibm " and "IBM"
                                    // become one entry.
                                    string symbol = XmlHelper.Property(xmlNode, "NAME", "").Trim().ToUpper();
                                    if ("" != symbol) { // shouldn't have ""'s anywway
                                        symbols.Add(symbol);
                                    }
                                }
                            }
                        }
                        _sentRequests = null;
                    } // if ok
                } // lock
                // Sends any changes that built up while this request was in flight.
                SendRequestIfReady();
                if (null != onOnListReturned) {
                    onOnListReturned(this, symbols);
                }
            } // Response()

            private static string Join(HashSet<string> items) {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (string item in items) {
                    stringBuilder.Append(item);
                    // Each symbol is followed by a newline, including the last: {"A","B"} gives
                    // "A\nB\n".
                    stringBuilder.Append('\n');
                }
                return stringBuilder.ToString();
            }

            public void DeleteAll() {
                lock (_mutex) {
                    // Only a list with pending or in-flight work gets a DeleteList queued; an idle
                    // list is covered by the manager's delete_all_lists message.
                    if ((null != _heldRequests) || (null != _sentRequests)) {
                        if (null == _heldRequests) {
                            _heldRequests = new ListDelta();
                        }
                        _heldRequests.DeleteList();
                    }
                }
            }

            /// <summary>
            /// Initialize a new ListInternals.
            /// </summary>
            public ListInternals(int id, ListManager listManager, object mutex) {
                _id = id; _listManager = listManager; _mutex = mutex;
            }

            public override string ToString() {
                return "List #" + Id + ":  '" + Name + "'";
            }

            /// <summary>
            /// Schedule an add of the symbol to the list.
            /// 
            /// Both AddSymbol and DeleteSymbol can (and will) be called multiple times before we send any messages to the server.  Also we delay the sending
            /// of the message (a) to reduce network traffic and (b) to make sure we know if we need to do a delete list first, etc.
            /// </summary>
            public void AddSymbol(string symbol) {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.AddSymbol(symbol);
                }
                SendRequestIfReady();
            }

            /// <summary>
            /// We should tell the server that this symbol is no longer in the list.
            /// </summary>
            public void DeleteSymbol(string symbol) {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.DeleteSymbol(symbol);
                }
                SendRequestIfReady();
            }

            public void SetAllSymbols(HashSet<string> symbols) {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.SetAllSymbols(symbols);
                }
                SendRequestIfReady();
            }


            /// <summary>
            /// Delete the list from the server.
            /// </summary>
            public void DeleteList() {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.DeleteList();
                }
                SendRequestIfReady();
            }

            public void RequestFromServer(OnListReturned onOnListReturned) {
                lock (_mutex) {
                    if (null != _onOnListReturned) {
                        // A request is already pending, so the extra callback joins it instead of
                        // asking the server again.
                        _onOnListReturned += onOnListReturned;
                    } else {
                        _onOnListReturned = onOnListReturned;
                        if (null == _heldRequests) {
                            _heldRequests = new ListDelta();
                        }
                        _heldRequests.RequestFromServer();
                    }
                }
                SendRequestIfReady();
            }


            /// <summary>
            /// The unique identifier of the list.
            /// This is a permanent association made up of random digits.
            /// </summary>
            public int Id { get { return _id; } }

            /// <summary>
            /// The name of the list.
            /// This is temporary and can change between sessions even.
            /// We send ths name, so the list may be auto created, if needed.
            /// </summary>
            public string Name { get { return _name; } set { _name = value; } }
        } // class ListInternals


        /// <summary>
        /// This object is going to be returned to the caller.
        /// However, the real work can't be done until a few seconds later
        /// when we get an answer from the server.
        /// </summary>
        /// <param name="id">The unique identifier of the list.</param>
        public List Find(int id) {
            ListInternals listInternals;
            lock (_mutex) {
                if (_lists.ContainsKey(id)) {
                    return _lists[id];
                }
                listInternals = new ListInternals(id, this, _mutex);
                _lists[id] = listInternals;
            }
            return listInternals;
        }
        #endregion

        /// <summary>
        /// ListInternals calls this to keep a list of things that we need to work on.
        /// </summary>
        private void NeedsAttention(ListInternals listInternals) {
            lock (_mutex) {
                _needsAttention.Add(listInternals);
            }
            CheckForWork();
        }

        #region Delete All Lists

        /// <summary>
        /// _sentDeleteAll holds back every list update while delete_all_lists is in flight;
        /// _recentError stops all list traffic until the next timer tick.
        /// </summary>
        private bool _needToSendDeleteAll = false, _sentDeleteAll = false, _recentError = false;

        /// <summary>
        /// Create the message and send it now.
        /// </summary>
        private void SendDeleteAllNow() {
            // Cleared before sending; the response sets it again on failure so the message is
            // retried.
            _needToSendDeleteAll = false;
            _sentDeleteAll = true;
            TalkWithServer serverConnection = _connectionLifeCycle.GetServerConnection(true);
            serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "delete_all_lists"), DeleteAllResponse, false, null);
        }

        /// <summary>
        /// Ask the server to make use forget about all lists.
        /// Local data may be kept, but no lists will get sent to the server.
        /// </summary>
        public void DeleteAll() {
            lock (_mutex) {
                // Runs before the flag is set, under the same lock, so no list request can be sent
                // between the two steps.
                foreach (KeyValuePair<int, ListInternals> listInternals in _lists) {
                    listInternals.Value.DeleteAll();
                }
                _needToSendDeleteAll = true;
            }
            CheckForWork();
        }

        /// <summary>
        /// Handle the response to the delete_all_lists message.
        /// This is nice and simply; there is no data returned, just success or error.
        /// </summary>
        private void DeleteAllResponse(byte[] body, object unused) {
            lock (_mutex) {
                _sentDeleteAll = false;
                XmlDocument xmlDocument = XmlHelper.Get(body);
                if (null == xmlDocument) { // null means we lost the socket or got unexpected XML
                    _recentError = true;
                    _needToSendDeleteAll = true;
                }
            }
            CheckForWork();
        }
        #endregion

        #region ListOfLists

        public delegate void ListOfListsCallback(List<List> lists);

        /// <summary>
        /// Ask the server for all of the lists.  The callback receives them when they arrive.
        /// </summary>
        public void GetListOfLists(ListOfListsCallback callback) {
            new ListOfListsHelper(callback, this);
        }

        private class ListOfListsHelper {
            private readonly ListOfListsCallback _callback;
            private readonly ListManager _listManager;

            public ListOfListsHelper(ListOfListsCallback callback, ListManager listManager) {
                _callback = callback; _listManager = listManager;
                SendRequest();
            }

            private static readonly Dictionary<string, byte[]> REQUEST = TalkWithServer.CreateMessage("command", "get_list_of_lists");

            private void Response(byte[] body, object unused) {
                bool ok = false;
                // Any error in parsing or in the callback leads to a new request, so the request
                // repeats until the callback completes once without throwing.
                try {
                    XmlDocument xmlDocument = XmlHelper.Get(body);
                    if (null != xmlDocument) {
                        List<List> lists = new List<List>();
                        foreach (XmlNode xmlNode in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(xmlDocument, 0), "LISTS"))) {
                            List list = _listManager.Find(XmlHelper.Property(xmlNode, "ID", -1));
                            list.Name = XmlHelper.Property(xmlNode, "NAME", "");
                            lists.Add(list);
                        }
                        // ok is set after the callback, so an exception from the callback itself
                        // also leads to a resend and a second callback.
                        _callback(lists);
                        ok = true;
                    }
                } catch { }
                if (!ok) {
                    SendRequest();
                }
            }

            private void SendRequest() {
                _listManager._sendManager.SendMessage(REQUEST, Response, false, null);
            }
        }

        #endregion
        #endregion

        #region Helpers for the internal management of this class.  These don't have to be thread safe.

        public delegate void OnListReturned(List list, HashSet<string> Symbols);

        /// <summary>
        /// Send out any messages waiting for attention.
        /// </summary>
        private void CheckForWork() {
            lock (_mutex) {
                // Stops re-entry: SendRequestNow can call back into CheckForWork on the same
                // thread while the lock is held.
                if (_checkForWorkInProgress) {
                    return;
                }
                _checkForWorkInProgress = true;
                CheckForWorkImpl();
                _checkForWorkInProgress = false;
            } // lock
        } // CheckForWork()      

        private void CheckForWorkImpl() {
            if (!_recentError) {
                if (!_sentDeleteAll) {
                    // A pending delete_all_lists goes out before any per-list update.
                    if (_needToSendDeleteAll) {
                        SendDeleteAllNow();
                    } else {
                        if (_needsAttention.Count > 0) {
                            HashSet<ListInternals> needsAttention = _needsAttention;
                            // The set is swapped before the loop, so lists added during the sends
                            // wait for the next pass instead of changing the set being iterated.
                            _needsAttention = new HashSet<ListInternals>();
                            foreach (ListInternals listInternals in needsAttention) {
                                listInternals.SendRequestNow();
                            }
                        } // if there is a list to send to the server
                    } // if OK
                } // if we don't have a work in progress
            } // we haven't had a recent error
        } // CheckForWorkImpl()

        /// <summary>
        /// Keeps CheckForWork from starting again while it is already running.
        /// </summary>
        private bool _checkForWorkInProgress = false;
        #endregion

        /// <summary>
        /// Manages the connection to the server.
        /// </summary>
        private readonly ConnectionLifeCycle _connectionLifeCycle;

        /// <summary>
        /// Sends messages to the server.
        /// </summary>
        private SendManager _sendManager;

        /// <summary>
        /// Called periodically by the connection.
        /// Clears any recent error, so that requests which failed will be sent again.
        /// </summary>
        private void OnTimer(ConnectionLifeCycle sender) {
            // Written without the lock; CheckForWork then retries everything held back by the
            // error.
            _recentError = false;
            CheckForWork();
        }
    }
}
