/*
 * Runs OddsMaker requests over one shared server connection. The manager keeps a registry of
 * running requests keyed by window id. It opens one listen channel per connection, the first time
 * a request is sent. It hands each streamed server message to the request whose id it names, and
 * tells the server to cancel any id it no longer holds. Each OddsMakerImpl turns its request into
 * a name/value command and moves from NotStarted to Working to Done, raising events as it goes.
 * The manager's _mutex guards the registry, connection swaps and those state changes. On every new
 * connection, each registered request is sent again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.XML;
using CyleNia.ServerConnection;
using System.Web;
using System.Threading;
using CyleNia;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A communication channel to the server that provides OddsMakers.
    /// You only need one of these.  Use the one included in UserSession.  It is not necessary to have extra copies.
    /// A fancy client might want more, but there is no benefit if you're only connected to one server.
    /// If you ask for multiple connections to the same server you might get cached data instead.
    /// </summary>
    public class OddsMakerManager
    {
        // Create it with the UserSession class.
        // Use UserSession.OddsMaker to get OddsMaker objects.
        private TalkWithServer _serverConnection;

        /// <summary>
        /// Set once the listen command has gone out on the current connection. It is reset on each
        /// new connection so that the next SendRequestNow sends the listen command again on that
        /// connection.
        /// </summary>
        private bool _channelIsOpen;
        /// <summary>
        /// Shared with every OddsMakerImpl, which locks this same object rather than one of its
        /// own, so registry edits and state changes are ordered against connection swaps.
        /// </summary>
        private object _mutex = new object();
        /// <summary>
        /// Window id (such as "OM3") mapped to a request that is currently Working. Start adds the
        /// entry; Stop or a "finished" message removes it.
        /// </summary>
        private Dictionary<string, OddsMakerImpl> _windows = new Dictionary<string, OddsMakerImpl>();
        
        /// <summary>
        /// How many OddsMaker results has the server sent us that we did not have open.
        /// Normally you'd expect this to be zero.
        /// </summary>
        private int _deletedOddsMakerDataCount;

        /// <summary>
        /// _serverConnection stays null until the first connection event fires. A request started
        /// before then is only registered, and it is sent when that event arrives.
        /// </summary>
        internal OddsMakerManager(ConnectionLifeCycle connectionLifeCycle)
        {
            connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
        }

        /// <summary>
        /// The flag is reset and the new connection stored before the resend loop. This way
        /// OpenChannel sends the listen command on the new connection, and replies carrying the new
        /// connection as their state pass the check in OddsMakerImpl.Response.
        /// </summary>
        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, CyleNia.ServerConnection.TalkWithServer serverConnection)
        {
            lock (_mutex)
            {
                _channelIsOpen = false;
                _serverConnection = serverConnection;
                foreach ( KeyValuePair<string, OddsMakerImpl> i in _windows )
                    i.Value.SendRequestNow();
            }
        }

        /// <summary>
        /// Sends the listen command at most once per connection. Every message that later arrives
        /// on that channel is routed through Response below.
        /// </summary>
        private void OpenChannel()
        {
            if (_channelIsOpen) return;
            _channelIsOpen = true;
            _serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_listen"),
                Response, true, null);
        }

        /// <summary>
        /// Each child element under the root's first child is one message for one window, named by
        /// its WINDOW attribute. The lock is held only for the lookup, so the per-request handlers
        /// run without it.
        /// </summary>
        void Response(byte[] body, object unused)
        {
            XmlNode root = XmlHelper.Get(body);
            // A null body or one that is not valid XML makes XmlHelper.Get return null, and the
            // whole message is dropped.
            if (null == root) return;
            foreach (XmlNode i in root.Node(0).Enum() )
            {
                OddsMakerImpl found = null;
                // A missing WINDOW attribute gives "", which matches no registered id because
                // every id starts with "OM".
                string id = i.Property("WINDOW", "");
                lock( _mutex )
                {
                    if (_windows.ContainsKey(id))
                        found = _windows[id];
                }
                // Data for an id that is not registered is counted, and the server is told to
                // cancel that window. The connection is read once into a local, so the null check
                // and the send use the same reference.
                if ( null == found )
                {
                    _deletedOddsMakerDataCount++;
                    TalkWithServer connection = _serverConnection;
                    if (null != connection)
                        connection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request", "window_id", id),
                            null, false, null);
                }
                else
                {
                    found.ProcessServerMessage(i);
                }
            }
        }

        /// <summary>
        /// The new object starts NotStarted and is not registered. Nothing reaches the server until
        /// Start is called.
        /// </summary>
        public OddsMaker GetOddsMaker(OddsMakerRequest request)
        {
            return new OddsMakerImpl(request, this);
        }

        /// <summary>
        /// One OddsMaker run. It shares its manager's mutex, connection and registry, and reports
        /// through five events whose handler exceptions are swallowed.
        /// </summary>
        class OddsMakerImpl : OddsMaker
        {
            /// <summary>
            /// A static counter shared by all instances. It is incremented under a lock on the
            /// type, so two constructors never produce the same id; the first id is "OM1".
            /// </summary>
            private static long _lastId;
            private readonly string _id;
            private OddsMakerManager _manager;
            private OddsMakerRequest _request;

            /// <summary>
            /// This doesn't always point to a message who's type we don't understand.
            /// Sometimes it points to a message who's type we have already understood, but we
            /// are not responding correctly for some reason.  This helps to catch software bugs.
            /// </summary>
            private XmlNode _unknownMessageTypeDebug;
            private OddsMakerProgress _progress;
            private OddsMakerProgressXml _progressXml;
            private OddsMakerDebug _debug;
            private OddsMakerCSV _csv;
            private OddsMakerStatus _status;

            public OddsMakerImpl(OddsMakerRequest request, OddsMakerManager manager)
            {
                lock (typeof(OddsMakerImpl))
                {
                    _lastId++;
                    _id = "OM" + _lastId; //This must match the regular expression "^\w*$"
                }
                _request = request;
                _manager = manager;
            }

            /// <summary>
            /// Builds an alternating list of names and values, starting with "command",
            /// "oddsmaker_new_request". For example, an upward percent request gives
            /// success_direction "+" and success_type "%". Callers must make sure _serverConnection
            /// is non-null: Start checks it, and the connection handler has just set it. The
            /// current connection is passed as the reply state so that Response can spot replies to
            /// an older connection.
            /// </summary>
            public void SendRequestNow()
            {
                List<object> c=new List<object>();
                c.Add("command");
                c.Add("oddsmaker_new_request");
                c.Add("entry_condition");
                c.Add(_request.EntryCondition);
                c.Add("success_direction");
                c.Add( _request.SuccessDirectionUp ? "+" : "-" );
                c.Add("success_type");
                c.Add(_request.SuccessTypePercent ? "%" : "$");
                c.Add("success_min_move");
                c.Add(_request.SuccessMinMove);
                c.Add("at_open_days");
                c.Add(_request.AtOpenDays);
                c.Add("at_close_days");
                c.Add(_request.AtCloseDays);
                c.Add("timeout_type");
                // Any TimeoutType value other than the three named ones is sent as "close".
                switch (_request.TimeoutType)
                {
                    case TimeoutType.FutureClose:
                        c.Add("future_close");
                        break;
                    case TimeoutType.MinutesAfterEntry:
                        c.Add("minutes");
                        break;
                    case TimeoutType.Open:
                        c.Add("open");
                        break;
                    case TimeoutType.Close:
                    default:
                        c.Add("close");
                        break;
                }
                c.Add("timeout_minutes");
                c.Add(_request.TimeoutMinutes);
                c.Add("before_close_minutes");
                c.Add(_request.BeforeCloseMinutes);
                // The profit_target and stop_loss pairs are left out entirely when the value is
                // absent, instead of being sent empty.
                if(_request.ProfitTarget.HasValue)
                {
                    c.Add("profit_target");
                    c.Add(_request.ProfitTarget);
                }
                if (_request.StopLoss.HasValue)
                {
                    c.Add("stop_loss");
                    c.Add(_request.StopLoss);
                }
                c.Add("stop_loss_wiggle");
                // The server receives "1" for true and an empty string for false.
                c.Add(_request.StopLossWiggle?"1":"");
                c.Add("exit_condition_type");
                string tmp = "";
                // Alert sends "manual" with the alert text as the exit condition. None sends
                // "none" with an empty condition. The two trailing types send "auto" with a
                // form-style string built below.
                switch (_request.ExitConditionType)
                {
                    case ExitConditionType.Alert:
                        c.Add("manual");
                        tmp = _request.ExitConditionAlert;
                        break;
                    case ExitConditionType.TrailingBars:
                    case ExitConditionType.TrailingPercent:
                        c.Add("auto");
                        tmp = "TS";
                        // The code is "TS", then P for percent or V for the bars case, then a
                        // letter opposite to the success direction.
                        if (_request.ExitConditionType == ExitConditionType.TrailingPercent)
                            tmp += "P";
                        else
                            tmp += "V";
                        if (_request.SuccessDirectionUp)
                            tmp += "D";
                        else
                            tmp += "U";
                        // Example: TrailingPercent, SuccessDirectionUp and a stop of 2.5 give
                        // "form=1&Sh_TSPD=on&QTSPD=2.5". The stop value is URL-encoded before it
                        // is appended.
                        tmp = "form=1&Sh_" + tmp + "=on&Q" + tmp + "=" + HttpUtility.UrlEncode(_request.ExitConditionTrailingStop.ToString());
                        break;
                    case ExitConditionType.None:
                        c.Add("none");
                        break;
                }
                c.Add("exit_condition");
                c.Add(tmp);
                c.Add("entry_time_start");
                c.Add(_request.EntryTimeStart);
                c.Add("entry_time_end");
                c.Add(_request.EntryTimeEnd);
                c.Add("days_of_test");
                c.Add(_request.DaysOfTest);
                c.Add("days_to_skip");
                c.Add(_request.SkipDays);
                c.Add("location");
                // Only Canada is named; every other location is sent as "US".
                switch (_request.Location)
                {
                    case SelectedLocation.Canada:
                        c.Add("Canada");
                        break;
                    case SelectedLocation.US:
                    default:
                        c.Add("US");
                        break;
                }
                c.Add("xml_mode");
                c.Add(_request.XmlMode ? "1" : "0");
                c.Add("show_debug_info");
                c.Add(_request.ShowDebugInfo ? "1" : "0");
                c.Add("window_id");
                c.Add(_id);
                c.Add("return_csv_file");
                c.Add(_request.RequestCsvFile ? "1" : "0");
                // Opening the channel first puts the listen command ahead of the request on the
                // same connection.
                _manager.OpenChannel();
                TalkWithServer serverConnection = _manager._serverConnection;
                serverConnection.SendMessage(TalkWithServer.CreateMessage(c.ToArray()),
                    Response, false, _manager._serverConnection);
            }

            /// <summary>
            /// The session argument is the connection that was current when this request was sent.
            /// Only the status event is raised here; the reply body is used only to check that it
            /// parses.
            /// </summary>
            private void Response(byte[] body, object session)
            {
                lock ( _manager._mutex )
                {
                    // A reply is dropped if it came from an older connection or this request is no
                    // longer Working.
                    if ( _manager._serverConnection != session || OddsMakerDisposition != OddsMakerDisposition.Working )
                    {
                        //This is left over from a previous connection / session.  Ignore it.
                        return;
                    }
                    XmlNode root = XmlHelper.Get(body);
                    // An empty or unparseable reply is ignored and raises no event.
                    if (null == root) return;

                    OddsMakerStatus evt=this._status;
                    if(null!=evt)
                        try { evt(this); } catch {}
                }
            }
            
            #region OddsMaker Members

            /// <summary>
            /// True only before the first Start. Stop and "finished" both leave the request Done,
            /// and nothing here resets it.
            /// </summary>
            public bool CanStart()
            {
                return OddsMakerDisposition == OddsMakerDisposition.NotStarted;
            }

            /// <summary>
            /// The request is registered before it is sent, so stream messages that arrive quickly
            /// still find it. Start must be called only once, because a second call while
            /// registered makes Dictionary.Add throw. The state-change event fires after the lock
            /// is released.
            /// </summary>
            public void Start()
            {
                lock ( _manager._mutex )
                {
                    OddsMakerDisposition = OddsMakerDisposition.Working;
                    _manager._windows.Add(_id, this);
                    if(null!=_manager._serverConnection)
                        SendRequestNow();
                }
                SendStateChanged();
            }

            /// <summary>
            /// Only a Working request is removed, cancelled on the server and reported. Stopping a
            /// NotStarted request quietly marks it Done, and a second Stop does nothing.
            /// </summary>
            public void Stop()
            {
                bool shouldStop;
                lock (_manager._mutex)
                {
                    shouldStop = (OddsMakerDisposition == OddsMakerDisposition.Working);
                    OddsMakerDisposition = OddsMakerDisposition.Done;
                    if (shouldStop)
                        _manager._windows.Remove(_id);
                }
                if(shouldStop)
                {
                    TalkWithServer connection = _manager._serverConnection;
                    if ( null != connection )
                        connection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request",
                            "window_id", _id), null, false, null);
                    SendStateChanged();
                }
            }

            /// <summary>
            /// The handler is copied into a local before it is checked for null, so a concurrent
            /// unsubscribe cannot null it between the check and the call. A throwing subscriber
            /// does not break the caller.
            /// </summary>
            private void SendStateChanged()
            {
                OddsMakerStatus evt = this._status;
                if (null != evt)
                    try { evt(this); }
                    catch { }
            }

            /// <summary>
            /// Dispatches on the TYPE attribute. The manager's Response calls this without holding
            /// the mutex, so only the "finished" branch takes the lock.
            /// </summary>
            public void ProcessServerMessage(XmlNode message)
            {
                switch (message.Property("TYPE",""))
                {
                    case "progress":
                        // In XML mode, handlers receive the first element under the MESSAGE child.
                        // Otherwise they receive the message's inner XML wrapped as RTF, so "abc"
                        // becomes "{\rtf\ansiabc}".
                        if (_request.XmlMode)
                        {
                            OddsMakerProgressXml temp = this._progressXml;
                            if (null != temp)
                                try
                                {
                                    temp(message.Node("MESSAGE").Node(0), this);
                                }
                                catch
                                {
                                }
                        }
                        else
                        {
                            OddsMakerProgress temp = this._progress;
                            if (null != temp)
                                try
                                {
                                    string text = message.InnerXml;
                                    text = @"{\rtf\ansi" + text + "}";
                                    temp(text, this);
                                }
                                catch
                                {
                                }
                        }
                        break;
                    case "finished":
                        bool wereRunning;
                        lock (_manager._mutex)
                        {
                            // Removal from _windows happens in every case. The event fires only if
                            // the request was still running, so a stopped one is not reported twice.
                            wereRunning = (OddsMakerDisposition == OddsMakerDisposition.Working);
                            OddsMakerDisposition = OddsMakerDisposition.Done;
                            _manager._windows.Remove(_id);
                        }
                        if(wereRunning)
                            SendStateChanged();
                        break;
                    case "debug":
                        OddsMakerDebug temp2 = this._debug;
                        if (null != temp2)
                            try
                            {
                                temp2(message.InnerXml, this);
                            }
                            catch
                            {
                            }
                        break;
                    case "csv_list":
                        OddsMakerCSV temp3 = this._csv;
                        if (null != temp3)
                            try
                            {
                                // Line endings are widened, so "a\nb" reaches the handler as
                                // "a\r\nb".
                                temp3(message.InnerText.Replace("\n", "\r\n"), this);
                            }
                            catch
                            {
                            }
                        break;
                    default:
                        // An unrecognised TYPE is only kept here for inspection in a debugger; no
                        // event fires.
                        _unknownMessageTypeDebug = message;
                        break;
                }
            }

            public OddsMakerDisposition OddsMakerDisposition { get; private set; }
            public string DebugData { get; private set; }
            public string ProgressData { get; private set; }

            #endregion

            public event OddsMakerProgress OddsMakerProgress
            {
                // Thread safety (CompareExchange pattern)
                add
                {
                    // The field is read, a combined delegate is built, and the swap is made only
                    // if the field still holds the value that was read. If another thread changed
                    // it in between, CompareExchange returns that newer value and the loop tries
                    // again.
                    OddsMakerProgress prev = this._progress;
                    OddsMakerProgress hope;
                    do
                    {
                        hope = prev;
                        OddsMakerProgress want = (OddsMakerProgress)Delegate.Combine(hope, value);
                        prev = Interlocked.CompareExchange(ref this._progress, want, hope);
                    }
                    while (prev != hope);
                }
                remove
                {
                    OddsMakerProgress prev = this._progress;
                    OddsMakerProgress hope;
                    do
                    {
                        hope = prev;
                        OddsMakerProgress want = (OddsMakerProgress)Delegate.Remove(hope, value);
                        prev = Interlocked.CompareExchange(ref this._progress, want, hope);
                    }
                    while (prev != hope);
                }
            }

            public event OddsMakerProgressXml OddsMakerProgressXml
            {
                // Thread safety (CompareExchange pattern)
                add
                {
                    OddsMakerProgressXml prev = this._progressXml;
                    OddsMakerProgressXml hope;
                    do
                    {
                        hope = prev;
                        OddsMakerProgressXml want = (OddsMakerProgressXml)Delegate.Combine(hope, value);
                        prev = Interlocked.CompareExchange(ref this._progressXml, want, hope);
                    }
                    while (prev != hope);
                }
                remove
                {
                    OddsMakerProgressXml prev = this._progressXml;
                    OddsMakerProgressXml hope;
                    do
                    {
                        hope = prev;
                        OddsMakerProgressXml want = (OddsMakerProgressXml)Delegate.Remove(hope, value);
                        prev = Interlocked.CompareExchange(ref this._progressXml, want, hope);
                    }
                    while (prev != hope);
                }
            }

            public event OddsMakerDebug OddsMakerDebug
            {
                // Thread safety (CompareExchange pattern)
                add
                {
                    OddsMakerDebug prev = this._debug;
                    OddsMakerDebug hope;
                    do
                    {
                        hope = prev;
                        OddsMakerDebug want = (OddsMakerDebug)Delegate.Combine(hope, value);
                        prev = Interlocked.CompareExchange(ref this._debug, want, hope);
                    }
                    while (prev != hope);
                }
                remove
                {
                    OddsMakerDebug prev = this._debug;
                    OddsMakerDebug hope;
                    do
                    {
                        hope = prev;
                        OddsMakerDebug want = (OddsMakerDebug)Delegate.Remove(hope, value);
                        prev = Interlocked.CompareExchange(ref this._debug, want, hope);
                    }
                    while (prev != hope);
                }
            }

            public event OddsMakerCSV OddsMakerCSV
            {
                // Thread safety (CompareExchange pattern)
                add
                {
                    OddsMakerCSV prev = this._csv;
                    OddsMakerCSV hope;
                    do
                    {
                        hope = prev;
                        OddsMakerCSV want = (OddsMakerCSV)Delegate.Combine(hope, value);
                        prev = Interlocked.CompareExchange(ref this._csv, want, hope);
                    }
                    while (prev != hope);
                }
                remove
                {
                    OddsMakerCSV prev = this._csv;
                    OddsMakerCSV hope;
                    do
                    {
                        hope = prev;
                        OddsMakerCSV want = (OddsMakerCSV)Delegate.Remove(hope, value);
                        prev = Interlocked.CompareExchange(ref this._csv, want, hope);
                    }
                    while (prev != hope);
                }
            }

            /// <summary>
            /// Raised by Start, by Stop on a Working request, by "finished" on a Working request,
            /// and by each valid server reply.
            /// </summary>
            public event OddsMakerStatus OddsMakerStatus
            {
                // Thread safety (CompareExchange pattern)
                add
                {
                    OddsMakerStatus prev = this._status;
                    OddsMakerStatus hope;
                    do
                    {
                        hope = prev;
                        OddsMakerStatus want = (OddsMakerStatus)Delegate.Combine(hope, value);
                        prev = Interlocked.CompareExchange(ref this._status, want, hope);
                    }
                    while (prev != hope);
                }
                remove
                {
                    OddsMakerStatus prev = this._status;
                    OddsMakerStatus hope;
                    do
                    {
                        hope = prev;
                        OddsMakerStatus want = (OddsMakerStatus)Delegate.Remove(hope, value);
                        prev = Interlocked.CompareExchange(ref this._status, want, hope);
                    }
                    while (prev != hope);
                }
            }
        }
    }
}
