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
    /// The stand-in server on a free port, and a ConnectionMaster connected to it.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public readonly StandInServer Server;
        public readonly ConnectionMaster Master;

        public Session(IConnectionFactory connectionFactory = null)
        {
            Server = new StandInServer(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            Server.Start();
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
