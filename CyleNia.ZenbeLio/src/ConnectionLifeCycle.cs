using System;
using System.Linq;
using System.Threading;
using CyleNia.ServerConnection;


namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Keep track of what is happening with the connection between us and the server.
    /// The normal process is:
    /// * We are disconnected to start.  The app calls GetServerConnection and we open the connection in the
    ///     background.
    /// * Each time we open a new connection we tell the OnConnection listeners.
    /// * Sometime later the network connection gets broken.
    /// * When that happens we will get OnDisconnected.  Forward that on to the app with
    ///     ConnectionStatusUpdate.
    /// * A background timer runs twice a second and notifies the OnTimer listeners.
    /// 
    /// This is expected to be used by several sorts of objects, including SendManager.cs and
    /// HistoryManager.cs.  SendManager.cs should guarantee that a request is sent as soon as possible
    /// after it is called.
    /// </summary>
    class ConnectionLifeCycle : ConnectionBase, ServerConnection.TalkWithServer.IListener, IDisposable
    {
        public event ConnectionStatusUpdate ConnectionStatusUpdate;
        public event Preview Preview;
        public enum ConnectionStatus { Full, Limited, None };
        public volatile ConnectionStatus Status = ConnectionStatus.None;
        private volatile IConnectionFactory _connectionFactory = null;
        /// <summary>
        /// This is used to construct ServerConnections.
        /// Changing this value disconnects the current connection.
        /// 
        /// This should normally be initialized with a connection factory.  When that connection fails or shuts down
        /// we will try again to connect to the server when time permits.
        /// 
        /// We support only one connection at a time.
        /// </summary>
        public IConnectionFactory ConnectionFactory
        {
            get
            {
                return _connectionFactory;
            }
            set
            {
                if (this._connectionFactory != value)
                {
                    _connectionFactory = value;
                    SoftReset();
                }
            }
        }

        /// <summary>
        /// A background thread, so it does not keep the process alive.
        /// </summary>
        public ConnectionLifeCycle()
        {
            var thread =
              new Thread(new ThreadStart(DoTimerThread));
            thread.IsBackground = true;
            thread.Start();
        }

        public delegate void ConnectionCallback(ConnectionLifeCycle source, TalkWithServer serverConnection);
        public event ConnectionCallback OnConnection;

        private TalkWithServer _serverConnection;
        private Object _mutex = new Object();
        /// <summary>
        /// Only one connection exists at a time. A new one is made only when there is none or it
        /// has shut down, and only if createIfRequired is true. Otherwise the result is null.
        /// Connect is started before the connection is returned.
        /// </summary>
        public TalkWithServer GetServerConnection(bool createIfRequired = true)
        {
            bool called = false;
            TalkWithServer ret = null;
            lock (_mutex)
            {
                if (null == _serverConnection ||
                        _serverConnection.GetStatus() == TalkWithServer.Status.TIPDataShutdown)
                {
                    if (createIfRequired)
                    {
                        called = true;
                        _serverConnection = new TalkWithServer(this._connectionFactory, this);
                        ret = _serverConnection;
                        _serverConnection.Connect();
                    }
                }
                else
                {
                    ret = _serverConnection;
                }
            }
            // OnConnection is raised only for a newly created connection, and outside _mutex, so
            // listeners that take their own locks and send messages never run while holding it.
            if (called)
            {
                ConnectionCallback connectionCallback = OnConnection;
                if (null != connectionCallback)
                {
                    connectionCallback(this, ret);
                }
            }
            return ret;
        }
        /// <summary>
        /// Reads the field once, without _mutex, and leaves it set. The later GetServerConnection
        /// status check decides whether a replacement is made.
        /// </summary>
        public void SoftReset()
        {
            var x = _serverConnection;
            if (null != x)
            {
                x.Disconnect();
            }
        }
        public void SetStatus(string statusMessage, Boolean error = false)
        {
            var data = new ConnectionStatusCallbackArgs();
            data.message = statusMessage;
            data.isServerDisconnect = error;
            var x = ConnectionStatusUpdate;
            if (null != x)
            {
                try
                {
                    x(this, data);
                }
                catch { }
            }
        }
        public delegate void Callback(ConnectionLifeCycle source);
        public event Callback OnTimer;
        private volatile bool _endThread = false;
        /// <summary>
        /// The loop runs about every 501 ms. The first pass moves None to Limited. In Full mode a
        /// dropped connection is reopened here; in Limited mode a new one waits for a caller to
        /// ask. When the loop ends, the current connection is disconnected.
        /// </summary>
        private void DoTimerThread()
        {
            while (!_endThread)
            {
                if (Status == ConnectionStatus.None)
                {
                    Status = ConnectionStatus.Limited;
                    SoftReset();
                }
                else if ((Status == ConnectionStatus.Full)
                    && (null == _serverConnection ||
                        _serverConnection.GetStatus() == TalkWithServer.Status.TIPDataShutdown))
                {
                    // In full mode we keep the connection to the server open all the time.
                    GetServerConnection(true);
                }
                var x = OnTimer;
                if (null != x)
                {
                    x(this);
                }
                Thread.Sleep(501);
            }
            if (null != _serverConnection)
            {
                _serverConnection.Disconnect();
            }
        }

        void ServerConnection.TalkWithServer.IListener.OnDisconnected(string errorMessage)
        {
            this.SetStatus(errorMessage, true);
        }

        void ServerConnection.TalkWithServer.IListener.OnAutoRetry(string errorMessage)
        {
        }
        /// <summary>
        /// Implement IListener.OnMessagePreview.  Forward the message, or the fact that it was missing, to the
        /// Preview listeners.
        /// </summary>
        /// <param name="body">The message from the server, or null.</param>
        void ServerConnection.TalkWithServer.IListener.OnMessagePreview(byte[] body)
        {
            var x = Preview;
            if (null != x)
            {
                try
                {
                    PreviewArgs ret;
                    if (null != body)
                    {
                        // PreviewArgs is assigned field by field, so every field is set on both
                        // branches before use.
                        ret.goodMessage = true;
                        ret.messageBody = body;
                    }
                    else
                    {
                        ret.goodMessage = false;
                        ret.messageBody = null;
                    }
                    x(this, ret);
                }
                catch { }
            }
        }

        ~ConnectionLifeCycle()
        {
            Dispose();
        }

        /// <summary>
        /// Only signals the timer loop. The loop exits after its current sleep and then
        /// disconnects.
        /// </summary>
        public void Dispose()
        {
            _endThread = true;
        }
    }
}
