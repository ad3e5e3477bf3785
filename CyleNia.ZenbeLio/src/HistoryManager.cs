using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This class manages the communications that get us the historical alert data.
    /// </summary>
    public class HistoryManager
    {
        private ServerConnection.TalkWithServer _serverConnection;
        /// <summary>
        /// True once history_listen has been sent on the current connection. It is reset for each
        /// new connection.
        /// </summary>
        private bool _channelIsOpen = false;
        /// <summary>
        /// This is for debugging/testing.  Keep track of how many times we have received a message
        /// that references a window that no longer exists.  These are caused by
        /// windows that ask for contient data.  And then exit very quickly.
        /// </summary>
        private int _deletedWindowDataCount;
        private readonly Object _mutex = new Object();
        /// <summary>
        /// Keyed by each history's _id. A history is held here from Start until Stop or until its
        /// "finished" message.
        /// </summary>
        private Dictionary<string, HistoryImpl> _windows = new Dictionary<string, HistoryImpl>();
        internal HistoryManager(ConnectionLifeCycle connectionLifeCycle)
        {
            connectionLifeCycle.OnConnection +=
                new ConnectionLifeCycle.ConnectionCallback(_connectionLifeCycle_OnConnection);
        }

        /// <summary>
        /// A new connection knows nothing of earlier requests. Clearing _channelIsOpen makes the
        /// first resend reopen the listen channel, and then every active window's request is sent
        /// again.
        /// </summary>
        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle source, ServerConnection.TalkWithServer serverConnection)
        {
            lock (_mutex)
            {
                _channelIsOpen = false;
                _serverConnection = serverConnection;
                foreach (var window in _windows)
                {
                    window.Value.SendRequestNow();
                }
            }
        }

        public History GetHistory(HistoryRequest request)
        {
            return new HistoryImpl(request, this);
        }

        /// <summary>
        /// Sends history_listen at most once per connection. Its single streaming response carries
        /// data for every window. Callers hold _mutex, and _serverConnection must be set.
        /// </summary>
        private void OpenChannel()
        {
            if (_channelIsOpen)
            {
                return;
            }
            _channelIsOpen = true;
            _serverConnection.SendMessage(
                ServerConnection.TalkWithServer.CreateMessage("command", "history_listen"),
                new ServerConnection.TalkWithServer.Response(Response), true);
        }
        /// <summary>
        /// One streamed message may hold several responses, each tagged with a WINDOW id. The
        /// lookup is done under _mutex but processing runs outside it. Data for ids no longer in
        /// _windows is counted and dropped.
        /// </summary>
        private void Response(byte[] body, object unused)
        {
            XmlNode message = XmlHelper.Get(body);
            if (null == message)
            {
                return;
            }
            foreach(XmlNode streaming_response in XmlHelper.Enum(XmlHelper.Node(message, 0)))
            {
                HistoryImpl history = null;
                lock (_mutex)
                {
                    string window_id = XmlHelper.Property(streaming_response, "WINDOW", "");
                    if (_windows.ContainsKey(window_id))
                    {
                        history = _windows[window_id];
                    }
                }
                if (null == history)
                {
                    _deletedWindowDataCount++;
                }
                else
                {
                    history.ProcessServerMessage(streaming_response);
                }
            }
        }

        private class HistoryImpl : History
        {
            private const int MAX_PER_REQUEST_COUNT = 1000;
            /// <summary>
            /// A unique ID for each instance of this class.  We'll use this as the WINDOW_ID
            /// to send to the server.  The server will use that to identify each stream.
            /// </summary>
            private static long _lastId = 0;
            /// <summary>
            /// Example: the first history created gets "HA1", the next "HA2". The static counter is
            /// only changed under a lock on the type.
            /// </summary>
            private readonly string _id;
            private HistoryManager _manager;
            public string Config { get; private set; }
            public string WindowName { get; private set; }
            public IList<ColumnInfo> Columns { get; private set; }
            /// <summary>
            /// Set to _perRequestCount on each Start, so every page asks for at most that many
            /// alerts.
            /// </summary>
            private int _maxCount;
            private DateTime? _startTime;
            private DateTime? _endTime;
            /// <summary>
            /// Stays empty until an "alerts" message carries RESTART. A non-empty value means the
            /// next page resumes from that point.
            /// </summary>
            private string _startId = "";
            private readonly int _perRequestCount;
            private XmlNode _unknownMessageTypeDebug;

            public HistoryImpl(HistoryRequest request, HistoryManager manager)
            {
                lock (typeof(HistoryImpl))
                {
                    _lastId++;
                    _id = "HA" + _lastId;
                }
                Config = request.Config;
                _startTime = request.StartTime;
                _endTime = request.EndTime;
                _manager = manager;
                // Examples: MaxCount null gives 1000, 5000 gives 1000, 0 or -3 gives 1, and 250
                // stays 250.
                _perRequestCount = request.MaxCount ?? MAX_PER_REQUEST_COUNT;
                if (_perRequestCount > MAX_PER_REQUEST_COUNT)
                {
                    _perRequestCount = MAX_PER_REQUEST_COUNT;
                }
                else if (_perRequestCount < 1)
                {
                    _perRequestCount = 1;
                }
            }
            /// <summary>
            /// Send a copy of the request to the server.  That is:
            /// * Pick the right start time from _startId, _startTime, and/or _endTime.
            /// * Send the request to _manager._serverConnection.
            /// We'll call this in two
            /// different ways:  (1) When we first configure _manager._serverConnection and (2) whenever someone
            /// calls Start. 
            /// </summary>
            public void SendRequestNow()
            {
                List<object> values = new List<object>();
                values.Add("command");
                values.Add("set_config_info");

                values.Add("window_id");
                values.Add(_id);

                values.Add("long_history");
                values.Add("1");

                values.Add("long_form");
                values.Add(Config);

                values.Add("custom_columns");
                values.Add(1);

                values.Add("non_filter_columns");
                values.Add(1);

                // A start id takes priority over _startTime. That way a later page continues where
                // the previous one stopped instead of starting again from _startTime.
                if ("" != _startId)
                {
                    values.Add("long_history_start_id");
                    values.Add(_startId);
                }
                else if (null != _startTime)
                {
                    values.Add("long_history_start_time");
                    values.Add(_startTime);
                }

                if (null != _endTime)
                {
                    values.Add("long_history_end_time");
                    values.Add(_endTime);
                }

                values.Add("long_history_max_count");
                values.Add(_maxCount);

                // The listen channel is requested before this window's request is sent.
                _manager.OpenChannel();

                // The connection itself is passed as the client id, so Response can compare it
                // with the manager's current connection.
                _manager._serverConnection.SendMessage(
                    ServerConnection.TalkWithServer.CreateMessage(values.ToArray()),
                    new ServerConnection.TalkWithServer.Response(Response), false,
                    _manager._serverConnection);
            }
            /// <summary>
            /// This is a response to a command.
            /// </summary>
            /// <param name="body">The XML from the server.</param>
            /// <param name="session">A unique identifier of the session we asked about.  This will be ignored
            /// if we've already shut down that session.</param>
            private void Response(byte[] body, object session)
            {
                lock (_manager._mutex)
                {
                    // A reply is dropped when it came from an earlier connection or this history is
                    // no longer Working. Only a current reply updates Config, WindowName and Columns.
                    if (session != _manager._serverConnection || HistoryDisposition != HistoryDisposition.Working)
                    {
                        // We already shut down session, so this response is pointless.
                        return;
                    }
                    XmlNode message = XmlHelper.Get(body);
                    if (null == message)
                    {
                        return;
                    }
                    XmlNode status = XmlHelper.Node(XmlHelper.Node(message, 0), "STATUS");
                    // Config is replaced only when SHORT_FORM is present. Later requests then send
                    // the server's form as long_form.
                    string config = XmlHelper.Property(status, "SHORT_FORM", null);
                    if (null != config)
                    {
                        this.Config = config;
                    }
                    this.WindowName = XmlHelper.Property(status, "WINDOW_NAME", "");
                    List<ColumnInfo> columns = new List<ColumnInfo>();
                    foreach(XmlNode column in XmlHelper.Enum(XmlHelper.Node(status, "COLUMNS")))
                    {
                        columns.Add(new ColumnInfo(column));
                    }
                    // Columns is swapped as a whole, read-only list rather than changed in place.
                    Columns = columns.AsReadOnly();
                }
            }

            /// <summary>
            /// Start must not be called while this history is still in _windows, because
            /// Dictionary.Add throws on a duplicate _id. CanStart allows Start only in New or
            /// MoreAvailable, and "finished" removes the entry.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    HistoryDisposition = HistoryDisposition.Working;
                    _manager._windows.Add(_id, this);

                    _maxCount = _perRequestCount;
                    if (null != _manager._serverConnection)
                    {
                        // We already have a connection open, so send the request now.  Otherwise it
                        // will be sent when the connection is made.
                        SendRequestNow();
                    }
                }
                // Raised outside _mutex so handlers can call back into this history.
                SendStateChanged();
            }
            public void Stop()
            {
                bool shouldStop;
                lock (_manager._mutex)
                {
                    // Only a Working history is removed and reported to the server. Stopping a
                    // history in any other state just marks it Done, without sending or notifying.
                    shouldStop = HistoryDisposition == HistoryDisposition.Working;
                    HistoryDisposition = HistoryDisposition.Done;
                    if (shouldStop)
                    {
                        _manager._windows.Remove(_id);
                    }
                }
                if (shouldStop)
                {
                    // The connection is read once. remove_config_info is sent with no response
                    // handler.
                    var connection = _manager._serverConnection;
                    if (null != connection)
                    {
                        connection.SendMessage(
                            ServerConnection.TalkWithServer.CreateMessage("command", "remove_config_info",
                            "window_id", _id));
                    }
                    SendStateChanged();
                }
            }
            public HistoryDisposition HistoryDisposition { get; private set; }
            public event HistoryData HistoryData;
            public event HistoryStatus HistoryStatus;
            public bool CanStart()
            {
                // Start is allowed before the first run, or after a page ended with more data
                // available.
                return HistoryDisposition.New == HistoryDisposition ||
                    HistoryDisposition.MoreAvailable == HistoryDisposition;
            }
            /// <summary>
            /// Exceptions from listeners are swallowed, so they never reach Start, Stop or message
            /// processing.
            /// </summary>
            private void SendStateChanged()
            {
                if (null != HistoryStatus)
                {
                    try
                    {
                        HistoryStatus(this);
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// <ALERT COL0="2014-05-03 09:47:06" COL1="1800" COL2="37.38" COL3="HTWR" COL4="10" COL5="N" COL6="ENG" PERIOD="10 Secs" DESCRIPTION="Up - Significant Volume" DIRECTION="+" SPYr="81" DVAP="0.00" MID_SPY="81" SPY="81" SPYmt="1215.14" ID="4175051012" price="37.38" time="09:47:05.92" EX="NPO" AVOL="1.00" SYMBOL="HTWR" QUALITY="16" TYPE="VN" MASK="NNNNN" QUALITY_ID="H024" TYPE_ID="VN" ATOM_VALUE="10.34"/>
            /// </summary>
            private static RowData DecodeAlert(XmlNode asXml)
            {
                RowData ret = new RowData();
                foreach(XmlAttribute attribute in asXml.Attributes)
                {
                    ret.Data[attribute.LocalName] = attribute.Value;
                }
                return ret;
            }
            /// <summary>
            /// Take a collection of XmlNode and return a list of RowData.
            /// 
            /// What is an XmlNode?  If we only showed this to you as a string, it would look like "<ALERT COL0..."
            /// It would have the tag name and a number of properties.  Each property would have a name and a value,
            /// where the name looked like "COL0" into this example.  The interface we use "Enum" makes this look like
            /// a C# collection.
            /// 
            /// What is a RowData?  It has a dictionary, where the key identifies the column and the value is anything.
            /// We're going to convert all of these to strings.
            /// 
            /// When we call DecodeAlert, we are doing a trivial conversion.  We convert one structure to a somewhat
            /// different structure.  The only real differences are:
            /// (1) RowData uses similar structures for numbers and strings.
            /// XmlNodes use strings for the node properties.
            /// (2) XmlNodes need a tag name.  RowData is just the data with no tag name.
            /// 
            /// So we can easily copy the following properties of "asXml": DESCRIPTION, DIRECTION, SPYr, DVAP, MID_SPY,
            /// SPY, SPYmt, ID, price, time, EX, AVOL, SYMBOL, QUALITY, TYPE, MASK, QUALITY_ID, TYPE_ID, and ATOM_VALUE.
            /// </summary>
            private static List<RowData> DecodeAlerts(XmlNode asXml)
            {
                List<RowData> ret = new List<RowData>();
                foreach(XmlNode alert in XmlHelper.Enum(asXml))
                {
                    ret.Add(DecodeAlert(alert));
                }
                return ret;
            }
            public void ProcessServerMessage(XmlNode message)
            {
                switch (XmlHelper.Property(message, "TYPE", ""))
                {
                    case "alerts":
                        // Each "alerts" message replaces _startId. One without RESTART resets it
                        // to "", so only the last value seen decides the outcome of "finished".
                        _startId = XmlHelper.Property(message, "RESTART", "");
                        var h = this.HistoryData;
                        if (null != h)
                        {
                            try
                            {
                                h(DecodeAlerts(message), this);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "finished":
                        bool change;
                        lock (_manager._mutex)
                        {
                            // An empty _startId gives Done. Otherwise the state is MoreAvailable,
                            // and a later Start resumes from _startId. A history stopped meanwhile
                            // keeps its state. Removing the entry here means further streamed data
                            // for this id is dropped.
                            var newState = HistoryDisposition.Working != HistoryDisposition
                                ? HistoryDisposition
                                : "" == _startId
                                ? HistoryDisposition.Done
                                : HistoryDisposition.MoreAvailable;
                            change = HistoryDisposition != newState;
                            HistoryDisposition = newState;
                            _manager._windows.Remove(_id);
                        }
                        if (change)
                        {
                            SendStateChanged();
                        }
                        break;
                    default:
                        // Unknown message types are only kept for inspection.
                        _unknownMessageTypeDebug = message;
                        break;
                }
            }
        }
    }
}
