using System.IO;
using System.Net.Sockets;

namespace CyleNia.ServerConnection
{
    /// <summary>
    /// Opens the stream that a TalkWithServer talks over.
    /// </summary>
    public interface IConnectionFactory
    {
        /// <summary>
        /// Called on a background thread.  Throws when the server can't be reached.
        /// </summary>
        Stream Connect();
    }

    /// <summary>
    /// A plain TCP connection to the given host and port.
    /// </summary>
    public class TcpConnectionFactory : IConnectionFactory
    {
        private readonly string _host;
        private readonly int _port;

        public TcpConnectionFactory(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public Stream Connect()
        {
            TcpClient client = new TcpClient();
            client.NoDelay = true;
            client.Connect(_host, _port);
            return client.GetStream();
        }
    }
}
