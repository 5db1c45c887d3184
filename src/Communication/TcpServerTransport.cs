/*
 * Runs a TCP listener that an analyzer connects to, and uses it as a byte transport. Start opens
 * the port and launches a background accept loop. That loop registers each accepted client in
 * _connections and starts a read loop for it. Each read loop forwards received chunks through
 * DataReceived, records its client as the one that last sent data, and removes its client when the
 * peer closes or reading fails. SendData writes to that client, while Stop and Dispose cancel the
 * shared token and tear everything down under _stateLock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Selvaren.Communication
{
    /// <summary>
    /// IAnalyzerTransport по TCP, адаптер = сервер: адаптер открывает TCP-порт и ждёт
    /// подключения анализатора; входящие данные уходят в DataReceived, исходящие
    /// отправляются через SendData в последнее активное подключение.
    /// </summary>
    public class TcpServerTransport : IAnalyzerTransport, IDisposable
    {
        private readonly int _port;

        private TcpListener _listener;
        /// <summary>
        /// Shared by the accept loop and every read loop; cancelling it in Stop ends them all, and
        /// Start creates a new one.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// _stateLock guards _listener, _cts, _connections, _receiveClient and _disposed; _sendLock
        /// only serializes writes, so two senders cannot interleave bytes on the socket.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly object _sendLock = new object();
        private readonly Dictionary<TcpClient, NetworkStream> _connections = new Dictionary<TcpClient, NetworkStream>();
        private bool _disposed;
        /// <summary>
        /// The client that most recently delivered data; SendData writes to it first. It is reset
        /// to null when that client is removed or on Stop.
        /// </summary>
        private TcpClient _receiveClient;

        public event EventHandler<byte[]> DataReceived;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler<string> LogMessage;

        public bool IsOpen
        {
            get
            {
                // True while at least one analyzer connection is registered, not while the
                // listener runs, so a started server with no client reports false.
                lock (_stateLock)
                    return _connections.Count > 0;
            }
        }

        public TcpServerTransport(int port)
        {
            if (port <= 0 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Порт должен быть от 1 до 65535");
            _port = port;
        }

        /// <summary>
        /// Поднимает TCP-слушатель порта и принимает подключения в фоновой задаче. Каждое
        /// входящее подключение обслуживается отдельной задачей чтения данных.
        /// </summary>
        public void Start()
        {
            lock (_stateLock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(TcpServerTransport));
                // A second Start while listening does nothing; after Stop, _listener is null
                // again, so Start builds a fresh listener and token.
                if (_listener != null) return;
                _cts = new CancellationTokenSource();
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start(16);
            }

            RaiseLog($"TCP: слушаем порт {_port}, ожидаем подключение анализатора");
            var token = _cts.Token;
            // Not awaited, so Start returns at once and accept errors surface only through
            // ErrorOccurred.
            Task.Run(() => AcceptLoopAsync(token));
        }

        public void Stop()
        {
            lock (_stateLock)
            {
                if (_cts != null)
                {
                    try { _cts.Cancel(); } catch { }
                }

                if (_listener != null)
                {
                    try { _listener.Stop(); } catch { }
                    _listener = null;
                }

                // The connections are copied and the dictionary is cleared before closing, so read
                // loops that then fail find nothing in RemoveConnection and log no disconnect.
                var conns = new List<KeyValuePair<TcpClient, NetworkStream>>(_connections);
                _connections.Clear();
                _receiveClient = null;
                foreach (var kv in conns)
                {
                    try { kv.Value.Dispose(); } catch { }
                    try { kv.Key.Close(); } catch { }
                }

                if (_cts != null)
                {
                    try { _cts.Dispose(); } catch { }
                    _cts = null;
                }
            }
        }

        public void Dispose()
        {
            lock (_stateLock)
            {
                if (_disposed) return;
                // The flag is set before Stop so that an accept loop still running closes any
                // client it accepts instead of registering it, and a later Start throws
                // ObjectDisposedException.
                _disposed = true;
            }
            Stop();
        }

        public void SendData(byte[] data)
        {
            if (data == null || data.Length == 0) return;

            lock (_sendLock)
            {
                NetworkStream stream;
                // _stateLock is held only while the stream is picked; the write runs outside it,
                // so a slow write does not block connection bookkeeping.
                lock (_stateLock)
                {
                    var client = _receiveClient;
                    // If the last sending client is gone, the first entry the dictionary yields is
                    // used instead; with no connection this throws, so callers must expect
                    // InvalidOperationException.
                    if (client == null || !_connections.TryGetValue(client, out stream))
                    {
                        client = null;
                        stream = null;
                        foreach (var kv in _connections)
                        {
                            client = kv.Key;
                            stream = kv.Value;
                            break;
                        }
                    }
                    if (client == null || stream == null)
                        throw new InvalidOperationException("Анализатор не подключен (TCP)");
                }

                // With WriteTimeout set to 5000 ms, a stalled peer makes this throw an IOException
                // to the caller after about 5 seconds instead of blocking forever.
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception ex)
                {
                    // Stop stops the listener, which makes the pending accept throw; with the
                    // token cancelled this is a normal exit and no error is raised.
                    if (token.IsCancellationRequested) break;
                    RaiseError($"TCP: ошибка ожидания подключения анализатора: {ex.Message}");
                    break;
                }

                // A client accepted just as Stop ran is closed instead of registered.
                if (token.IsCancellationRequested)
                {
                    try { client.Close(); } catch { }
                    break;
                }

                NetworkStream stream;
                lock (_stateLock)
                {
                    if (_disposed)
                    {
                        try { client.Close(); } catch { }
                        break;
                    }

                    stream = client.GetStream();
                    stream.WriteTimeout = 5000;
                    _connections[client] = stream;
                }

                RaiseLog($"TCP: анализатор подключен ({client.Client.RemoteEndPoint})");

                Task.Run(() => ReadLoopAsync(client, stream, token));
            }
        }

        private async Task ReadLoopAsync(TcpClient client, NetworkStream stream, CancellationToken token)
        {
            var buffer = new byte[8192];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, token);
                    // A read of 0 bytes means the analyzer closed its side, which ends the loop
                    // and unregisters the client.
                    if (read <= 0)
                    {
                        break;
                    }

                    lock (_stateLock)
                    {
                        // Each read moves the reply target to this client, so with several
                        // connections, replies go to whichever one sent data last.
                        _receiveClient = client;
                    }

                    // The buffer is reused on the next read, so each handler gets its own copy
                    // sized to the bytes actually read; handlers run on this loop's thread.
                    var chunk = new byte[read];
                    Array.Copy(buffer, chunk, read);
                    RaiseDataReceived(chunk);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    RaiseError($"TCP: ошибка чтения из сокета анализатора: {ex.Message}");
            }
            finally
            {
                // Runs on every exit, including cancellation, so a dead client never stays in
                // _connections and IsOpen turns false once the last one is gone.
                RemoveConnection(client);
            }
        }

        private void RemoveConnection(TcpClient client)
        {
            bool removed = false;
            lock (_stateLock)
            {
                NetworkStream stream;
                if (_connections.TryGetValue(client, out stream))
                {
                    _connections.Remove(client);
                    try { stream.Dispose(); } catch { }
                    try { client.Close(); } catch { }
                    if (ReferenceEquals(_receiveClient, client))
                        _receiveClient = null;
                    removed = true;
                }
                else
                {
                    try { client.Close(); } catch { }
                }
            }

            if (removed)
                RaiseLog("TCP: анализатор отключился, ожидаем новое подключение");
        }

        private void RaiseDataReceived(byte[] data)
        {
            var handler = DataReceived;
            handler?.Invoke(this, data);
        }

        private void RaiseError(string message)
        {
            var handler = ErrorOccurred;
            handler?.Invoke(this, message);
        }

        private void RaiseLog(string message)
        {
            var handler = LogMessage;
            handler?.Invoke(this, message);
        }
    }
}
