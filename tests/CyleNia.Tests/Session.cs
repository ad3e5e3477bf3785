using System;
using System.IO;
using System.Threading;
using CyleNia.ServerConnection;
using CyleNia.StandIn;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests
{
    /// <summary>
    /// Opens a connection to the stand-in only when the test says so, and fails while Fail is set.
    /// </summary>
    public class GatedFactory : IConnectionFactory
    {
        public readonly ManualResetEvent Gate = new ManualResetEvent(false);
        public volatile bool Fail;
        public volatile int Failures;
        public int Port;

        public Stream Connect()
        {
            Gate.WaitOne();
            if (Fail)
            {
                Failures++;
                throw new IOException("Refused by the test.");
            }
            return new TcpConnectionFactory("127.0.0.1", Port).Connect();
        }
    }

    /// <summary>
    /// The stand-in server on a free port, and a ConnectionMaster connected to it.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly StandInServer Server;
        public readonly ConnectionMaster Master;

        public Session(GatedFactory gatedFactory = null)
        {
            Server = new StandInServer(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Server.Start();
            IConnectionFactory connectionFactory = gatedFactory;
            if (null != gatedFactory)
            {
                gatedFactory.Port = Server.Port;
            }
            Master = new ConnectionMaster(connectionFactory ?? new TcpConnectionFactory("127.0.0.1", Server.Port));
        }

        public static void WaitFor(Func<bool> condition, int seconds = 15)
        {
            Assert.True(SpinWait.SpinUntil(condition, seconds * 1000), "timed out");
        }

        public void Dispose()
        {
            Master.Dispose();
            Server.Dispose();
        }
    }
}
