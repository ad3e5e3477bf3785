using System;
using System.Threading;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// The app's way into the library.  This keeps one connection to the server open and hands out
    /// the objects that talk over it.
    /// </summary>
    public class ConnectionMaster : IDisposable
    {
        private readonly ConnectionLifeCycle _connectionLifeCycle = new ConnectionLifeCycle();

        public ConnectionBase ConnectionBase { get { return _connectionLifeCycle; } }
        public SendManager SendManager { get; private set; }
        public PingManager PingManager { get; private set; }
        public ListManager ListManager { get; private set; }
        public HistoryManager HistoryManager { get; private set; }
        public OddsMakerManager OddsMakerManager { get; private set; }
        public ImageCacheManager ImageCacheManager { get; private set; }

        /// <summary>
        /// The managers listen before the first connection is made.  The connection is kept open
        /// (Full mode) once the timer has made its first pass.
        /// </summary>
        public ConnectionMaster(IConnectionFactory connectionFactory)
        {
            SendManager = new SendManager(_connectionLifeCycle);
            PingManager = new PingManager(_connectionLifeCycle);
            ListManager = new ListManager(_connectionLifeCycle, SendManager);
            HistoryManager = new HistoryManager(_connectionLifeCycle);
            OddsMakerManager = new OddsMakerManager(_connectionLifeCycle);
            ImageCacheManager = new ImageCacheManager(SendManager);
            _connectionLifeCycle.ConnectionFactory = connectionFactory;
            SpinWait.SpinUntil(() => _connectionLifeCycle.Status != ConnectionLifeCycle.ConnectionStatus.None);
            _connectionLifeCycle.Status = ConnectionLifeCycle.ConnectionStatus.Full;
        }

        /// <summary>
        /// Stops the timer, which then closes the connection.
        /// </summary>
        public void Dispose()
        {
            _connectionLifeCycle.Dispose();
        }
    }
}
