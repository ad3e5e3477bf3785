namespace CyleNia.ZenbeLio
{
    public class ConnectionStatusCallbackArgs
    {
        public string message;
        /// <summary>
        /// True when the connection to the server was lost.
        /// </summary>
        public bool isServerDisconnect;
    }

    public struct PreviewArgs
    {
        /// <summary>
        /// False when a message was expected but none arrived.
        /// </summary>
        public bool goodMessage;
        public byte[] messageBody;
    }

    public delegate void ConnectionStatusUpdate(ConnectionBase source, ConnectionStatusCallbackArgs args);
    public delegate void Preview(ConnectionBase source, PreviewArgs args);

    /// <summary>
    /// What the app sees of the connection to the server.
    /// </summary>
    public interface ConnectionBase
    {
        /// <summary>
        /// The state of the connection, as text.  Also raised when the connection drops.
        /// </summary>
        event ConnectionStatusUpdate ConnectionStatusUpdate;
        /// <summary>
        /// Every message from the server.
        /// </summary>
        event Preview Preview;
    }
}
