using System;
using System.Collections.Generic;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Routes outgoing requests to the current connection. While no usable connection exists,
    /// requests wait in _pendingRequests, and the OnTimer handler sends them later.
    /// </summary>
    public class SendManager
    {
        bool _recentlyCreated = false;
        ConnectionLifeCycle _connectionLifeCycle;

        internal SendManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += new ConnectionLifeCycle.ConnectionCallback(_connectionLifeCycle_OnConnection);
            _connectionLifeCycle.OnTimer += new ConnectionLifeCycle.Callback(_connectionLifeCycle_OnTimer);
        }

        /// <summary>
        /// This runs on the timer thread about twice a second. Clearing _recentlyCreated lets the
        /// next SendMessage ask for a new connection again. The queue is swapped and sent under the
        /// lock, so a SendMessage on another thread waits and cannot overtake it. Queued requests go
        /// out in the order they were added.
        /// </summary>
        void _connectionLifeCycle_OnTimer(ConnectionLifeCycle sender)
        {
            _recentlyCreated = false;
            List<Request> pendingRequests = null;
            lock (_mutex)
            {
                if (_pendingRequests.Count > 0)
                {
                    pendingRequests = _pendingRequests;
                    _pendingRequests = new List<Request>();
                }
                if (null != pendingRequests)
                {
                    // Passing true means a new connection is created if none is usable, so the queued
                    // requests always have somewhere to go.
                    var connection = _connectionLifeCycle.GetServerConnection(true);
                    foreach(var r in pendingRequests)
                    {
                        connection.SendMessage(r.Message, r.Response, r.Streaming, r.ClientId);
                    }
                }
            }
        }

        /// <summary>
        /// Raised only when a new connection was created. Until the next tick, SendMessage will not
        /// create another one. A request that finds that connection already shut down is queued
        /// instead.
        /// </summary>
        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, ServerConnection.TalkWithServer serverConnection)
        {
            _recentlyCreated = true;
        }
        private class Request
        {
            public readonly Dictionary<string, byte[]> Message;
            public readonly ServerConnection.TalkWithServer.Response Response;
            public readonly bool Streaming;
            public readonly Object ClientId;
            public Request(Dictionary<string, byte[]> message, ServerConnection.TalkWithServer.Response response, bool streaming, Object clientId)
            {
                Message = message;
                Response = response;
                Streaming = streaming;
                ClientId = clientId;
            }
        }
        private List<Request> _pendingRequests = new List<Request>();
        private Object _mutex = new Object();
        public void SendMessage(Dictionary<string, byte[]> message, ServerConnection.TalkWithServer.Response response = null, bool streaming = false, Object clientId = null)
        {
            lock (_mutex)
            {
                // Once anything is queued, every new request queues behind it, so requests are
                // never sent out of order.
                if (_pendingRequests.Count > 0)
                {
                    // Someone is already waiting for the connection to connect.  Let's just get at the back of the line.
                    _pendingRequests.Add(new Request(message, response, streaming, clientId));
                }
                else
                {
                    // We'll use the createIfRequired as a flag for if we want to terminate the
                    // connection.  We always ask for a connection.  But if we didn't just open
                    // the connection to begin with, then we are about to do a real request.  So
                    // let's go ahead and pull the emergency cord if we want to terminate the
                    // connection.
                    var createIfRequired = !_recentlyCreated;
                    // Is the process to connect/reconnect already running?  Is so, then this is
                    // pointless.  We'll just add it to the queue and move on.
                    var connection = _connectionLifeCycle.GetServerConnection(createIfRequired);
                    // A null here only happens when createIfRequired was false and no connection
                    // was usable.
                    if (null == connection || connection.GetStatus() == ServerConnection.TalkWithServer.Status.TIPDataShutdown)
                    {
                        // We are disconnected (or about to disconnecting) and not trying to reconnect.
                        _pendingRequests.Add(new Request(message, response, streaming, clientId));
                    }
                    else
                    {
                        connection.SendMessage(message, response, streaming, clientId);
                    }
                }
            }
        }
    }
}
