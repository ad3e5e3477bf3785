using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// One connection to the server.
    /// 
    /// The wire format.  Every frame, in either direction, is a 4 byte big-endian length followed by
    /// that many bytes.
    /// * A request frame holds a 4 byte big-endian message id, a 4 byte pair count, then for each
    ///   name/value pair the name and the value, each one a 4 byte length followed by that many bytes.
    ///   Names are UTF-8.  A message id of 0 means that no reply is wanted.
    /// * A reply frame holds the 4 byte message id of the request it answers, then the body: the rest
    ///   of the frame, normally an XML document.  A streaming request may get any number of replies.
    /// 
    /// Connect() returns at once and opens the connection in the background.  Messages sent before
    /// that wait and go out in order.  When the connection ends, each response still waiting is called
    /// once with a null body.  Responses are never called from inside SendMessage.
    /// </summary>
    public class TalkWithServer
    {
        public enum Status { Connecting, Connected, TIPDataShutdown };

        public interface IListener
        {
            void OnDisconnected(string errorMessage);
            void OnAutoRetry(string errorMessage);
            void OnMessagePreview(byte[] body);
        }

        public delegate void Response(byte[] body, object clientId);

        private class Waiting
        {
            public Response Response;
            public bool Streaming;
            public object ClientId;
        }

        private readonly IConnectionFactory _connectionFactory;
        private readonly IListener _listener;
        private readonly object _mutex = new object();
        private volatile Status _status = Status.Connecting;
        private Stream _stream;
        private bool _started;
        private int _lastId;
        private readonly List<byte[]> _unsent = new List<byte[]>();
        private readonly Dictionary<int, Waiting> _waiting = new Dictionary<int, Waiting>();

        public TalkWithServer(IConnectionFactory connectionFactory, IListener listener)
        {
            _connectionFactory = connectionFactory;
            _listener = listener;
        }

        public Status GetStatus()
        {
            return _status;
        }

        /// <summary>
        /// Opens the connection on a background thread, which then reads the replies.
        /// </summary>
        public void Connect()
        {
            lock (_mutex)
            {
                if (_started)
                {
                    return;
                }
                _started = true;
            }
            Thread thread = new Thread(ReadThread);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Disconnect()
        {
            Shutdown("Disconnected.");
        }

        public void SendMessage(Dictionary<string, byte[]> message, Response response = null, bool streaming = false, object clientId = null)
        {
            lock (_mutex)
            {
                if (_status != Status.TIPDataShutdown)
                {
                    int id = 0;
                    if (null != response)
                    {
                        id = ++_lastId;
                        _waiting[id] = new Waiting { Response = response, Streaming = streaming, ClientId = clientId };
                    }
                    byte[] frame = Encode(id, message);
                    if (null == _stream)
                    {
                        _unsent.Add(frame);
                        return;
                    }
                    try
                    {
                        _stream.Write(frame, 0, frame.Length);
                        return;
                    }
                    catch (Exception ex)
                    {
                        _waiting.Remove(id);
                        ThreadPool.QueueUserWorkItem(unused => Shutdown(ex.Message));
                    }
                }
            }
            if (null != response)
            {
                ThreadPool.QueueUserWorkItem(unused => response(null, clientId));
            }
        }

        public static Dictionary<string, byte[]> CreateMessage(params object[] pairs)
        {
            return CreateMessageFromArray(pairs);
        }

        /// <summary>
        /// Names and values alternate.  Numbers are written in the invariant culture, a DateTime as a
        /// time_t and null as an empty value.
        /// </summary>
        public static Dictionary<string, byte[]> CreateMessageFromArray(object[] pairs)
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                object value = pairs[i + 1];
                string text;
                if (null == value)
                {
                    text = "";
                }
                else if (value is DateTime)
                {
                    text = ServerFormats.ToTimeT((DateTime)value).ToString(CultureInfo.InvariantCulture);
                }
                else if (value is double)
                {
                    text = ServerFormats.ToString((double)value);
                }
                else
                {
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                result[pairs[i].ToString()] = Encoding.UTF8.GetBytes(text);
            }
            return result;
        }

        private static byte[] Encode(int id, Dictionary<string, byte[]> message)
        {
            MemoryStream body = new MemoryStream();
            WriteInt(body, 0);
            WriteInt(body, id);
            WriteInt(body, message.Count);
            foreach (KeyValuePair<string, byte[]> pair in message)
            {
                byte[] name = Encoding.UTF8.GetBytes(pair.Key);
                WriteInt(body, name.Length);
                body.Write(name, 0, name.Length);
                WriteInt(body, pair.Value.Length);
                body.Write(pair.Value, 0, pair.Value.Length);
            }
            byte[] frame = body.ToArray();
            byte[] length = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(frame.Length - 4));
            Array.Copy(length, frame, 4);
            return frame;
        }

        private static void WriteInt(Stream stream, int value)
        {
            stream.Write(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(value)), 0, 4);
        }

        private static int ReadInt(Stream stream)
        {
            return System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ReadExactly(stream, 4), 0));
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
                    throw new EndOfStreamException("The server closed the connection.");
                }
                done += read;
            }
            return result;
        }

        /// <summary>
        /// Opens the stream, sends what waited for it, then hands each reply to the preview and to
        /// its response until the connection ends.
        /// </summary>
        private void ReadThread()
        {
            Stream stream;
            try
            {
                stream = _connectionFactory.Connect();
                lock (_mutex)
                {
                    if (_status == Status.TIPDataShutdown)
                    {
                        stream.Close();
                        return;
                    }
                    foreach (byte[] frame in _unsent)
                    {
                        stream.Write(frame, 0, frame.Length);
                    }
                    _unsent.Clear();
                    _stream = stream;
                    _status = Status.Connected;
                }
                while (true)
                {
                    byte[] frame = ReadExactly(stream, ReadInt(stream));
                    int id = System.Net.IPAddress.NetworkToHostOrder(BitConverter.ToInt32(frame, 0));
                    byte[] body = new byte[frame.Length - 4];
                    Array.Copy(frame, 4, body, 0, body.Length);
                    Waiting waiting;
                    lock (_mutex)
                    {
                        if (_waiting.TryGetValue(id, out waiting) && !waiting.Streaming)
                        {
                            _waiting.Remove(id);
                        }
                    }
                    _listener.OnMessagePreview(body);
                    if (null != waiting)
                    {
                        try
                        {
                            waiting.Response(body, waiting.ClientId);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Shutdown(ex.Message);
            }
        }

        /// <summary>
        /// Only the first call does anything.  The waiting responses and the listener are called on
        /// a thread of the pool, never on the caller's thread.
        /// </summary>
        private void Shutdown(string reason)
        {
            List<Waiting> waiting;
            lock (_mutex)
            {
                if (_status == Status.TIPDataShutdown)
                {
                    return;
                }
                _status = Status.TIPDataShutdown;
                if (null != _stream)
                {
                    try
                    {
                        _stream.Close();
                    }
                    catch { }
                }
                waiting = new List<Waiting>(_waiting.Values);
                _waiting.Clear();
                _unsent.Clear();
            }
            ThreadPool.QueueUserWorkItem(unused =>
            {
                _listener.OnMessagePreview(null);
                foreach (Waiting w in waiting)
                {
                    try
                    {
                        w.Response(null, w.ClientId);
                    }
                    catch { }
                }
                _listener.OnDisconnected(reason);
            });
        }
    }
}
