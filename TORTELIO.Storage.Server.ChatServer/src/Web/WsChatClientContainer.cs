/*
 * Groups every WebSocket connection of one user and runs their traffic. Each added connection gets
 * its own receive loop, Process, which passes each incoming message to the processing service and
 * writes the reply back to that socket. One SendSyncLast loop serves all connections. Broadcast
 * sends queued messages to every connection right away. BroadcastSync only parks a latest message,
 * which SendSyncLast sends within about 50 ms. Every loop reads the shared _isRun flag, so Stop
 * ends them all together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Storage.Server.ChatServer.Services;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.Server.ChatServer.Web
{
    public class WsChatClientContainer : IDisposable
    {
        private readonly IWsMessageProcessingService _messageProcessingService;
        private readonly ILocalLogger _localLogger;

        /// <summary>
        /// StartClient sets this flag and Stop clears it; each loop checks it once per pass.
        /// </summary>
        private bool _isRun;
        private readonly object _sync = new object();
        /// <summary>
        /// Serialises Broadcast and Ping, so their fan-outs to the sockets never overlap.
        /// </summary>
        private readonly object _lock = new object();
        private Task _sendTask;
        /// <summary>
        /// Message parked by BroadcastSync and swapped under _syncLast; null means nothing is
        /// pending.
        /// </summary>
        private byte[] _lastMessage;
        /// <summary>
        /// Maps each connection to the task running its receive loop; guarded by _sync in
        /// Start, Stop, StartClient, RemoveClient and wherever the senders read or remove entries.
        /// </summary>
        public Dictionary<WebSocketContainer, Task> Clients { get; }
        public User Obj { get; private set; }

        public WsChatClientContainer(User obj, IWsMessageProcessingService messageProcessingService,
            ILocalLogger localLogger)
        {
            Obj = obj;
            _messageProcessingService = messageProcessingService;
            _localLogger = localLogger;
            Clients = new Dictionary<WebSocketContainer, Task>();
        }

        /// <summary>
        /// Disposes only sockets still in the Open state and logs any failure, then empties the
        /// map; the receive tasks are not disposed.
        /// </summary>
        public void Clear()
        {
            foreach (var cl in Clients)
            {
                try
                {
                    var socket = cl.Key.WebSocket;
                    if (socket.State == WebSocketState.Open)
                    {
                        socket.Dispose();
                    }
                }
                catch (Exception e)
                {
                    _localLogger?.Error(e.Message,e);
                }
            }

            Clients.Clear();
        }

        public void Add(WebSocketContainer client)
        {
            StartClient(client);
        }

        private void StartClient(WebSocketContainer client)
        {
            lock (_sync)
            {
                // The task is created unstarted so it is stored in Clients before its loop runs;
                // the indexer overwrites the entry if the same container is added again.
                var task = new Task(() => { Process(client); });
                Clients[client] = task;

                // A sender task is created only when none is running, so one SendSyncLast loop
                // serves all connections.
                var startSender = _sendTask == null || _sendTask.IsCompleted;
                if (startSender)
                    _sendTask = new Task(SendSyncLast);
                // This must be set before the tasks start, or the new loops would read false and
                // exit at once.
                _isRun = true;
                task.Start();
                if (startSender)
                    _sendTask.Start();
            }
        }

        private void Process(WebSocketContainer client)
        {
            while (_isRun)
            {
                try
                {
                    var socket = client.WebSocket;
                    if (socket.State != WebSocketState.Open)
                    {
                        _localLogger.Error($"Connection was closed {socket.State}; UserId:{Obj?.Id}");
                        RemoveClient(client);
                        break;
                    }

                    var bytes = socket.ReadBytes(out var closeStatus);
                    if (closeStatus != null)
                    {
                        _localLogger.Error($"Connection status {closeStatus};UserId:{Obj?.Id}");
                        RemoveClient(client);
                    }

                    var responseProcessing = _messageProcessingService.Process(bytes.ToArray(), client);
                    // The reply goes only to the socket it came from; Send skips it when the bytes
                    // are null or the socket is not open.
                    Send(socket, client.MessageType, responseProcessing.Bytes);
                }
                catch (SocketException ex)
                {
                    _localLogger.Error($"UserId: {Obj?.Id};{ex.Message}", ex);
                    if (ex.ErrorCode == (int) SocketError.ConnectionReset)
                    {
                        RemoveClient(client);
                        break;
                    }
                }
                catch (Exception exception)
                {
                    var message = exception.ToString();
                    if (message.Contains("closed"))
                    {
                        _localLogger.Error($"Close connection Obj:{Obj?.Id},{exception.Message}");
                        RemoveClient(client);
                        break;
                    }

                    _localLogger.Error(message, exception);
                }
            }
        }

        /// <summary>
        /// A second call for the same connection finds no entry and does nothing, so each exit path
        /// of Process can call it. When it is called from inside the connection's own loop, that
        /// task is still running, so disposing the task throws and SaveDispose swallows the error.
        /// </summary>
        private void RemoveClient(WebSocketContainer client)
        {
            lock (_sync)
            {
                if (Clients.ContainsKey(client))
                {
                    var f = Clients[client];
                    Clients.Remove(client);
                    SaveDispose(f);
                    SaveDispose(client.WebSocket);
                }
            }
        }

        /// <summary>
        /// A null argument is allowed, because using skips null. Exceptions are discarded so that
        /// one failed disposal never stops the caller.
        /// </summary>
        private static void SaveDispose(IDisposable task)
        {
            try
            {
                using (task)
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The check on _isRun is repeated under _sync. StartClient takes _sync again on the same
        /// thread, which Monitor allows, and gives each stored connection a fresh receive task.
        /// </summary>
        public void Start()
        {
            if (!_isRun)
            {
                lock (_sync)
                {
                    if (!_isRun)
                    {
                        foreach (var client in Clients)
                        {
                            StartClient(client.Key);
                        }
                    }
                }
            }
        }

        public void Stop()
        {
            // The flag is cleared before the lock is taken, so the loops stop at their next check
            // while the connections are being disposed.
            _isRun = false;
            lock (_sync)
            {
                foreach (var client in Clients)
                {
                    try
                    {
                        client.Key.Dispose();
                        client.Value.Dispose();
                    }
                    catch (Exception)
                    {
                        //ignored
                    }
                }

                Clients.Clear();
            }
        }

        private readonly object _lockQueue = new object();
        /// <summary>
        /// Has its own lock, separate from _lock, so callers can enqueue while another Broadcast is
        /// still sending.
        /// </summary>
        private readonly Queue<byte[]> _queue = new Queue<byte[]>();

        /// <summary>
        /// The message is queued before any check, so a message sent while there are no connections
        /// stays queued until a later Broadcast finds connections. The return value only says
        /// whether a connection existed. Example: if A and B both wait on _lock, whichever gets the
        /// lock first drains and sends both A and B to every connection, and the other finds the
        /// queue empty and sends nothing.
        /// </summary>
        public bool Broadcast(byte[] message)
        {
            lock (_lockQueue)
            {
                _queue.Enqueue(message);
            }
            
            if (!Clients.Any())
            {
                return false;
            }

            lock (_lock)
            {
                byte[][] messages;
                lock (_lockQueue)
                {
                    messages = _queue.ToArray();
                    _queue.Clear();
                }
                
                if (messages.Any())
                {
                    Parallel.ForEach(SnapshotClients(), webSocket =>
                    {
                        foreach (var msg in messages)
                        {
                            var client = webSocket.Key;
                            Send(client.WebSocket, client.MessageType, msg);
                        }
                    });
                }
            }

            return true;
        }

        /// <summary>
        /// Every 50 ms, this takes and clears the parked message and sends it to all connections in
        /// parallel. A connection whose send throws is dropped from Clients only if its socket is
        /// no longer open, and its task and socket are not disposed.
        /// </summary>
        private void SendSyncLast()
        {
            while (_isRun)
            {
                Thread.Sleep(50);
                try
                {
                    if (!Clients.Any())
                        continue;

                    byte[] currentMessage = null;
                    // This unlocked check lets an idle pass skip the lock; the value is read again
                    // under _syncLast.
                    if (_lastMessage == null)
                        continue;

                    lock (_syncLast)
                    {
                        currentMessage = _lastMessage;
                        _lastMessage = null;
                    }

                    if (currentMessage == null)
                        continue;

                    // A thread-safe bag, because the parallel sends add to it at the same time.
                    var remove = new ConcurrentBag<WebSocketContainer>();

                    Parallel.ForEach(SnapshotClients(), webSocket =>
                    {
                        var client = webSocket.Key;
                        try
                        {
                            if (currentMessage == null) return;
                            SendSync(client.WebSocket, client.MessageType, currentMessage);
                        }
                        catch (Exception e)
                        {
                            remove.Add(client);
                            _localLogger?.Error(e.Message,e);
                        }
                    });

                    foreach (var webSocketContainer in remove)
                    {
                        if (webSocketContainer.WebSocket.State != WebSocketState.Open)
                        {
                            lock (_sync)
                            {
                                Clients.Remove(webSocketContainer);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _localLogger?.Error(e.Message, e);
                }
            }
        }

        private readonly object _syncLast = new object();

        /// <summary>
        /// Copies Clients under _sync, so the parallel sends walk a stable list while connections
        /// come and go.
        /// </summary>
        private List<KeyValuePair<WebSocketContainer, Task>> SnapshotClients()
        {
            lock (_sync)
            {
                return Clients.ToList();
            }
        }

        /// <summary>
        /// Only parks the message and returns true; checkBusy is never read. Example: if M1 and
        /// then M2 arrive within one 50 ms sleep, only M2 is sent.
        /// </summary>
        public bool BroadcastSync(byte[] message, bool checkBusy = true)
        {
            lock (_syncLast)
            {
                _lastMessage = message;
            }

            return true;
        }


        /// <summary>
        /// Returns null when there are no connections, and also when the message is null. Otherwise
        /// every parallel send writes to the same timestamp, so the result is the elapsed
        /// milliseconds of whichever send assigned it last.
        /// </summary>
        public long? Ping(byte[] message)
        {
            if (!Clients.Any())
            {
                return null;
            }

            var remove = new ConcurrentBag<WebSocketContainer>();
            long? timestamp = null;
            lock (_lock)
            {
                if (message != null)
                {
                    Parallel.ForEach(SnapshotClients(), webSocket =>
                    {
                        var client = webSocket.Key;
                        try
                        {
                            var stopwatch = new Stopwatch();
                            stopwatch.Start();
                            SendSync(client.WebSocket, client.MessageType, message);
                            stopwatch.Stop();
                            timestamp = stopwatch.ElapsedMilliseconds;
                        }
                        catch (Exception e)
                        {
                            remove.Add(client);
                            _localLogger.Error(e.Message, e);
                        }
                    });
                }
            }

            // Connections whose send threw stay in Clients while their socket still reports Open.
            foreach (var webSocketContainer in remove)
            {
                if (webSocketContainer.WebSocket.State != WebSocketState.Open)
                {
                    lock (_sync)
                    {
                        Clients.Remove(webSocketContainer);
                    }
                }
            }

            return timestamp;
        }

        /// <summary>
        /// Sends and waits, at most 1000 ms as SendSync does, while holding the lock on the socket,
        /// so a send on one socket starts only once the one before it has ended or timed out.
        /// </summary>
        private void Send(WebSocket clientClient, WebSocketMessageType messageType, byte[] message)
        {
            if (clientClient.State != WebSocketState.Open || message == null)
                return;
            lock (clientClient)
            {
                clientClient
                    .SendAsync(new ArraySegment<byte>(message, 0, message.Length), messageType, endOfMessage: true, CancellationToken.None)
                    .Wait(1000);
            }
        }

        /// <summary>
        /// A send that faults within the wait throws AggregateException from Wait. SendSyncLast and
        /// Ping catch it and mark that connection for removal.
        /// </summary>
        private void SendSync(WebSocket clientClient, WebSocketMessageType messageType, byte[] message)
        {
            if (clientClient.State != WebSocketState.Open || message == null)
                return;

            lock (clientClient)
            {
                var messageSegment = new ArraySegment<byte>(message, 0, message.Length);
                var sendAsync = clientClient
                    .SendAsync(messageSegment, messageType, endOfMessage: true, CancellationToken.None);
                sendAsync.Wait(1000);
            }
        }

        public override  string ToString()
        {
            // Example: user id 7 with two connections gives "7,count: 2".
            return $"{Obj?.Id},count: {Clients.Count}";
        }

        /// <summary>
        /// Errors from disposing the tasks are swallowed, and errors from disposing the containers
        /// are logged. This does not clear _isRun or empty Clients.
        /// </summary>
        public void Dispose()
        {
            SaveDispose(_sendTask);
            foreach (var client in Clients)
            {
                try
                {
                    SaveDispose(client.Value);
                    client.Key.Dispose();
                }
                catch (Exception e)
                {
                    _localLogger.Error(e.Message, e);
                }
            }
        }
    }
}
