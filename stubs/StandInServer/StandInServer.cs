// A stand-in for the market data server, which is not part of this project and is not rebuilt here.
// It speaks the wire format written at the top of TalkWithServer.cs and answers the commands that the
// library sends from the small data files in data/, computing each answer from the request.  It does
// not simulate a market.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace CyleNia.StandIn
{
    /// <summary>
    /// Listens on 127.0.0.1.  Each connection gets a thread that reads its requests in order.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _dataFolder;
        private readonly XElement _catalog;
        private readonly List<Dictionary<string, string>> _alerts;
        private readonly List<Dictionary<string, string>> _stocks;
        private readonly object _mutex = new object();
        private readonly List<Connection> _connections = new List<Connection>();
        private readonly SortedDictionary<int, SymbolListData> _lists = new SortedDictionary<int, SymbolListData>();
        private readonly List<Dictionary<string, string>> _received = new List<Dictionary<string, string>>();

        /// <summary>
        /// The pause before each message of a history or a back-test, so that a window can be
        /// stopped while it runs.
        /// </summary>
        public int StepMilliseconds = 50;

        /// <summary>
        /// Port 0 picks a free port.  The data folder defaults to data/ beside the program.
        /// </summary>
        public StandInServer(int port, string dataFolder = null)
        {
            _dataFolder = dataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            _catalog = XElement.Load(Path.Combine(_dataFolder, "catalog.xml"));
            _alerts = ReadCsv("alerts.csv");
            _stocks = ReadCsv("stocks.csv");
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Every request received so far, in order, as name/value pairs.
        /// </summary>
        public List<Dictionary<string, string>> Received
        {
            get { lock (_mutex) { return new List<Dictionary<string, string>>(_received); } }
        }

        public void Start()
        {
            _listener.Start();
            Thread thread = new Thread(AcceptLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Closes every open connection, as a server that went away would.
        /// </summary>
        public void DropConnections()
        {
            List<Connection> connections;
            lock (_mutex)
            {
                connections = new List<Connection>(_connections);
                _connections.Clear();
            }
            foreach (Connection connection in connections)
            {
                connection.Client.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            DropConnections();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: StandInServer.exe PORT [DATA_FOLDER]");
                return;
            }
            StandInServer server = new StandInServer(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            server.Start();
            Console.WriteLine("Stand-in server listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private List<Dictionary<string, string>> ReadCsv(string fileName)
        {
            string[] lines = File.ReadAllLines(Path.Combine(_dataFolder, fileName));
            string[] header = lines[0].Split(',');
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            foreach (string line in lines.Skip(1).Where(l => l.Trim() != ""))
            {
                string[] fields = line.Split(',');
                Dictionary<string, string> row = new Dictionary<string, string>();
                for (int i = 0; i < header.Length && i < fields.Length; i++)
                {
                    row[header[i]] = fields[i];
                }
                rows.Add(row);
            }
            return rows;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                Connection connection = new Connection(client);
                lock (_mutex)
                {
                    _connections.Add(connection);
                }
                Thread thread = new Thread(() => ReadLoop(connection));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// One open connection, with its listen channels and the windows that were stopped.
        /// </summary>
        private class Connection
        {
            public readonly TcpClient Client;
            public readonly Stream Stream;
            public int HistoryChannel, OddsMakerChannel;
            public readonly HashSet<string> Stopped = new HashSet<string>();

            public Connection(TcpClient client)
            {
                Client = client;
                Stream = client.GetStream();
            }

            public void Send(int id, byte[] body)
            {
                byte[] frame = new byte[8 + body.Length];
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(4 + body.Length)), 0, frame, 0, 4);
                Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(id)), 0, frame, 4, 4);
                Array.Copy(body, 0, frame, 8, body.Length);
                lock (this)
                {
                    try
                    {
                        Stream.Write(frame, 0, frame.Length);
                    }
                    catch { }
                }
            }

            public void Send(int id, XElement body)
            {
                Send(id, Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting)));
            }
        }

        private static int ReadInt(Stream stream)
        {
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExactly(stream, 4), 0));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] result = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(result, done, count - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += read;
            }
            return result;
        }

        private void ReadLoop(Connection connection)
        {
            try
            {
                while (true)
                {
                    MemoryStream frame = new MemoryStream(ReadExactly(connection.Stream, ReadInt(connection.Stream)));
                    int id = ReadInt(frame);
                    int count = ReadInt(frame);
                    Dictionary<string, string> request = new Dictionary<string, string>();
                    for (int i = 0; i < count; i++)
                    {
                        string name = Encoding.UTF8.GetString(ReadExactly(frame, ReadInt(frame)));
                        request[name] = Encoding.UTF8.GetString(ReadExactly(frame, ReadInt(frame)));
                    }
                    lock (_mutex)
                    {
                        _received.Add(request);
                    }
                    Answer(connection, id, request);
                }
            }
            catch
            {
                connection.Client.Close();
            }
        }

        private static string Get(Dictionary<string, string> request, string name, string def = "")
        {
            string value;
            return request.TryGetValue(name, out value) ? value : def;
        }

        private static int GetInt(Dictionary<string, string> request, string name, int def)
        {
            int value;
            return int.TryParse(Get(request, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : def;
        }

        private static double Number(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
        }

        private static string Text(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private void Answer(Connection connection, int id, Dictionary<string, string> request)
        {
            XElement reply = new XElement("API");
            switch (Get(request, "command"))
            {
                case "ping":
                    reply.Add(new XElement("PONG", new XAttribute("TIME", DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
                    break;
                case "general_info":
                    reply.Add(GeneralInfo());
                    break;
                case "edit_config":
                    reply.Add(ConfigurationCatalog());
                    break;
                case "symbol_count_request":
                    reply.Add(Histogram(ParseConfig(Get(request, "long_form"))));
                    break;
                case "update_list":
                    reply.Add(UpdateList(request));
                    break;
                case "get_list_of_lists":
                    lock (_mutex)
                    {
                        reply.Add(new XElement("LISTS", _lists.Select(l => new XElement("LIST",
                            new XAttribute("ID", l.Key), new XAttribute("NAME", l.Value.Name)))));
                    }
                    break;
                case "delete_all_lists":
                    lock (_mutex)
                    {
                        _lists.Clear();
                    }
                    break;
                case "history_listen":
                    connection.HistoryChannel = id;
                    return;
                case "set_config_info":
                    reply.Add(History(connection, request));
                    break;
                case "oddsmaker_listen":
                    connection.OddsMakerChannel = id;
                    return;
                case "oddsmaker_new_request":
                    OddsMaker(connection, request);
                    break;
                case "remove_config_info":
                case "oddsmaker_cancel_request":
                    lock (connection)
                    {
                        connection.Stopped.Add(Get(request, "window_id"));
                    }
                    break;
                case "download":
                    if (0 != id)
                    {
                        connection.Send(id, Download(Get(request, "location"), Get(request, "file")));
                    }
                    return;
                default:
                    reply.Add(new XElement("ERROR", "Unknown command."));
                    break;
            }
            if (0 != id)
            {
                connection.Send(id, reply);
            }
        }

        /// <summary>
        /// The alert types with their direction and quality, and the exchanges by CODE.
        /// </summary>
        private IEnumerable<XElement> GeneralInfo()
        {
            yield return new XElement(_catalog.Element("ALERT_TYPES"));
            yield return new XElement("EXCHANGES", _catalog.Element("EXCHANGES").Elements().Select(e => new XElement("EXCHANGE",
                new XAttribute("CODE", e.Name.LocalName), e.Attribute("DESCRIPTION"))));
        }

        /// <summary>
        /// What a strategy can be made of.  The symbol lists are the ones kept here.
        /// </summary>
        private XElement[] ConfigurationCatalog()
        {
            XElement symbolLists;
            lock (_mutex)
            {
                symbolLists = new XElement("SYMBOL_LISTS", _lists.Select(l => new XElement("SL_0_" + l.Key,
                    new XAttribute("NAME", l.Value.Name))));
            }
            return new[] { new XElement("ALERTS", _catalog.Element("ALERT_TYPES").Elements()),
                new XElement(_catalog.Element("FILTERS")), new XElement(_catalog.Element("EXCHANGES")), symbolLists,
                new XElement(_catalog.Element("DISPLAY_ONLY")), new XElement(_catalog.Element("STRATEGIES")) };
        }

        /// <summary>
        /// A config string such as "form=1&amp;MinPrice=5&amp;show0=Price" as name/value pairs.
        /// </summary>
        private static Dictionary<string, string> ParseConfig(string config)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string part in config.Split('&'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0)
                {
                    result[Uri.UnescapeDataString(part.Substring(0, equals).Replace('+', ' '))] =
                        Uri.UnescapeDataString(part.Substring(equals + 1).Replace('+', ' '));
                }
            }
            return result;
        }

        /// <summary>
        /// The codes of the config's columns (show0, show1, ...) in order.
        /// </summary>
        private static List<string> Columns(Dictionary<string, string> config)
        {
            List<string> result = new List<string>();
            for (int i = 0; config.ContainsKey("show" + i); i++)
            {
                if ("" != config["show" + i])
                {
                    result.Add(config["show" + i]);
                }
            }
            return result;
        }

        /// <summary>
        /// The alert types that the config turns on (Sh_CODE=on).
        /// </summary>
        private static HashSet<string> AlertTypes(Dictionary<string, string> config)
        {
            return new HashSet<string>(config.Where(p => p.Key.StartsWith("Sh_") && "on" == p.Value).Select(p => p.Key.Substring(3)));
        }

        /// <summary>
        /// For each column of the config that the stock table holds:  its distinct values in order,
        /// over the rows that pass the config's Min and Max filters.
        /// </summary>
        private XElement Histogram(Dictionary<string, string> config)
        {
            List<Dictionary<string, string>> rows = _stocks.Where(row => row.All(field =>
                !(Number(Get(config, "Min" + field.Key, "x")) > Number(field.Value)) &&
                !(Number(Get(config, "Max" + field.Key, "x")) < Number(field.Value)))).ToList();
            XElement result = new XElement("FILTERS");
            foreach (string code in Columns(config).Where(c => _stocks.Count > 0 && _stocks[0].ContainsKey(c)))
            {
                List<double> values = rows.Select(row => Number(row[code])).Where(v => !double.IsNaN(v)).ToList();
                result.Add(new XElement("FILTER", new XAttribute("CODE", code), new XAttribute("TOTAL", values.Count),
                    values.Distinct().OrderBy(v => v).Select(v => new XElement("V", new XAttribute("VALUE", Text(v)),
                        new XAttribute("LESS", values.Count(x => x < v)), new XAttribute("NOT_MORE", values.Count(x => x <= v))))));
            }
            return result;
        }

        private class SymbolListData
        {
            public string Name = "";
            public readonly SortedSet<string> Symbols = new SortedSet<string>();
        }

        private static IEnumerable<string> Symbols(string text)
        {
            return text.Split('\n').Where(s => "" != s.Trim());
        }

        /// <summary>
        /// Makes, renames, changes or deletes one list.  Answers its symbols when asked.
        /// </summary>
        private XElement UpdateList(Dictionary<string, string> request)
        {
            int id = GetInt(request, "id", -1);
            lock (_mutex)
            {
                if ("1" == Get(request, "delete_list"))
                {
                    _lists.Remove(id);
                    return null;
                }
                SymbolListData list;
                if (!_lists.TryGetValue(id, out list))
                {
                    list = new SymbolListData();
                    _lists[id] = list;
                }
                if (request.ContainsKey("name"))
                {
                    list.Name = Get(request, "name");
                }
                if ("1" == Get(request, "delete_all"))
                {
                    list.Symbols.Clear();
                }
                foreach (string symbol in Symbols(Get(request, "add")))
                {
                    list.Symbols.Add(symbol);
                }
                foreach (string symbol in Symbols(Get(request, "delete")))
                {
                    list.Symbols.Remove(symbol);
                }
                if ("1" != Get(request, "request_list"))
                {
                    return null;
                }
                return new XElement("SYMBOLS", list.Symbols.Select(s => new XElement("SYMBOL", new XAttribute("NAME", s))));
            }
        }

        private static DateTime Time(Dictionary<string, string> alert)
        {
            return DateTime.ParseExact(alert["D_Time"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static DateTime FromTimeT(string timeT)
        {
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(timeT, CultureInfo.InvariantCulture)).LocalDateTime;
        }

        private string ColumnDescription(string code)
        {
            XElement field = _catalog.Element("FILTERS").Elements().Concat(_catalog.Element("DISPLAY_ONLY").Elements())
                .FirstOrDefault(e => code == (string)e.Attribute("BASE"));
            return null == field ? code : (string)field.Attribute("DESCRIPTION");
        }

        /// <summary>
        /// Answers STATUS now.  Then, on the history channel, one page of the alerts of the config's
        /// types, newest first, from the start time (or the start id) back to the end time, then
        /// "finished".  RESTART names the first alert of the next page.
        /// </summary>
        private XElement History(Connection connection, Dictionary<string, string> request)
        {
            string window = Get(request, "window_id");
            Dictionary<string, string> config = ParseConfig(Get(request, "long_form"));
            List<string> columns = Columns(config);
            HashSet<string> types = AlertTypes(config);
            IEnumerable<Dictionary<string, string>> alerts = _alerts.Where(a => types.Contains(a["D_Type"]))
                .OrderByDescending(Time).ThenByDescending(a => long.Parse(a["ID"]));
            if (request.ContainsKey("long_history_start_id"))
            {
                alerts = alerts.SkipWhile(a => a["ID"] != request["long_history_start_id"]);
            }
            else if (request.ContainsKey("long_history_start_time"))
            {
                DateTime start = FromTimeT(request["long_history_start_time"]);
                alerts = alerts.Where(a => Time(a) <= start);
            }
            if (request.ContainsKey("long_history_end_time"))
            {
                DateTime end = FromTimeT(request["long_history_end_time"]);
                alerts = alerts.Where(a => Time(a) >= end);
            }
            List<Dictionary<string, string>> found = alerts.ToList();
            int maxCount = Math.Max(1, GetInt(request, "long_history_max_count", 1000));
            XElement page = new XElement("DATA", new XAttribute("TYPE", "alerts"), new XAttribute("WINDOW", window));
            if (found.Count > maxCount)
            {
                page.Add(new XAttribute("RESTART", found[maxCount]["ID"]));
            }
            foreach (Dictionary<string, string> alert in found.Take(maxCount))
            {
                XElement row = new XElement("ALERT", alert.Select(f => new XAttribute(f.Key, f.Value)));
                row.Add(new XAttribute("DESCRIPTION", (string)_catalog.Element("ALERT_TYPES").Element(alert["D_Type"]).Attribute("DESCRIPTION")));
                for (int i = 0; i < columns.Count; i++)
                {
                    row.Add(new XAttribute("COL" + i, Get(alert, columns[i])));
                }
                page.Add(row);
            }
            Deliver(connection, connection.HistoryChannel, window, page,
                new XElement("DATA", new XAttribute("TYPE", "finished"), new XAttribute("WINDOW", window)));
            return new XElement("STATUS", new XAttribute("SHORT_FORM", Get(request, "long_form")),
                new XAttribute("WINDOW_NAME", Get(config, "WN", "Alert history")),
                new XElement("COLUMNS", columns.Select((code, i) => new XElement("COL" + i,
                    new XAttribute("CODE", code), new XAttribute("DESCRIPTION", ColumnDescription(code))))));
        }

        /// <summary>
        /// Tests the entry condition's alert types over the days of the test:  a progress message a
        /// day, the CSV of the entries, debug text, then "finished".
        /// </summary>
        private void OddsMaker(Connection connection, Dictionary<string, string> request)
        {
            string window = Get(request, "window_id");
            HashSet<string> types = AlertTypes(ParseConfig(Get(request, "entry_condition")));
            List<DateTime> days = _alerts.Select(a => Time(a).Date).Distinct().OrderByDescending(d => d)
                .Skip(GetInt(request, "days_to_skip", 0)).Take(GetInt(request, "days_of_test", 1)).OrderBy(d => d).ToList();
            bool up = "-" != Get(request, "success_direction");
            bool percent = "%" == Get(request, "success_type");
            double minMove = Number(Get(request, "success_min_move"));
            bool xml = "1" == Get(request, "xml_mode");
            List<XElement> messages = new List<XElement>();
            StringBuilder csv = new StringBuilder("Symbol,Time,Type,Price,Move,Success\n");
            int entries = 0, successes = 0;
            for (int i = 0; i < days.Count; i++)
            {
                List<Dictionary<string, string>> found = _alerts.Where(a => Time(a).Date == days[i] && types.Contains(a["D_Type"]))
                    .OrderBy(Time).ToList();
                foreach (Dictionary<string, string> alert in found)
                {
                    double move = Number(alert["Move"]);
                    if (percent)
                    {
                        move = move * 100 / Number(alert["Price"]);
                    }
                    bool success = up ? move >= minMove : -move >= minMove;
                    entries++;
                    successes += success ? 1 : 0;
                    csv.Append(alert["D_Symbol"] + "," + alert["D_Time"] + "," + alert["D_Type"] + "," + alert["Price"] + ","
                        + Text(Math.Round(move, 4)) + "," + (success ? "1" : "0") + "\n");
                }
                string date = days[i].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                object progress = xml
                    ? (object)new XElement("MESSAGE", new XElement("PROGRESS", new XAttribute("DAY", i + 1),
                        new XAttribute("OF", days.Count), new XAttribute("DATE", date), new XAttribute("ENTRIES", found.Count)))
                    : "Day " + (i + 1) + " of " + days.Count + ": " + date + ", " + found.Count + " entries\\par ";
                messages.Add(new XElement("DATA", new XAttribute("TYPE", "progress"), new XAttribute("WINDOW", window), progress));
            }
            if ("1" == Get(request, "return_csv_file"))
            {
                messages.Add(new XElement("DATA", new XAttribute("TYPE", "csv_list"), new XAttribute("WINDOW", window), csv.ToString()));
            }
            if ("1" == Get(request, "show_debug_info"))
            {
                messages.Add(new XElement("DATA", new XAttribute("TYPE", "debug"), new XAttribute("WINDOW", window),
                    "Alert types: " + string.Join(" ", types.OrderBy(t => t)) + "; entries: " + entries + "; successes: " + successes));
            }
            messages.Add(new XElement("DATA", new XAttribute("TYPE", "finished"), new XAttribute("WINDOW", window)));
            Deliver(connection, connection.OddsMakerChannel, window, messages.ToArray());
        }

        /// <summary>
        /// Sends the messages on a listen channel one at a time, each after a pause, until the
        /// window is stopped.
        /// </summary>
        private void Deliver(Connection connection, int channel, string window, params XElement[] messages)
        {
            lock (connection)
            {
                connection.Stopped.Remove(window);
            }
            Thread thread = new Thread(() =>
            {
                foreach (XElement message in messages)
                {
                    Thread.Sleep(StepMilliseconds);
                    lock (connection)
                    {
                        if (connection.Stopped.Contains(window))
                        {
                            return;
                        }
                    }
                    connection.Send(channel, new XElement("API", message));
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The icon from data/icons, or an empty body where there is none.
        /// </summary>
        private byte[] Download(string location, string file)
        {
            string path = Path.Combine(_dataFolder, "icons", Path.GetFileName(location.Trim('/')), Path.GetFileName(file));
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }
    }
}
