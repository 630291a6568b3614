/*
 * Serves a loopback-only WebSocket endpoint that pushes weight readings to connected clients as
 * JSON text frames. Start opens the listener and launches an accept loop. Each accepted connection
 * gets its own handler, which reads the HTTP upgrade request, sends the handshake reply, registers
 * the connection in the shared client dictionary, and then reads only to detect when the peer
 * closes. BroadcastWeight frames one message and writes it to a snapshot of that dictionary,
 * dropping any client whose write throws. Stop cancels, stops the listener and removes every
 * registered client, while Dispose stops once and blocks later Start calls.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrileVik.Windows.Services;

/// <summary>
/// Servidor WebSocket local para emitir pesos a la pantalla cliente.
/// Implementa un servidor mínimo compatible con WebSocket RFC 6455 para mensajes de texto unidireccionales.
/// </summary>
public sealed class ScaleWebSocketServer : IDisposable
{
    /// <summary>
    /// Holds only connections that completed the handshake, keyed by an id created per connection,
    /// so broadcasts never reach a connection mid-upgrade.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TcpClient> _clients = new();

    // Lock de inicio/parada para evitar carreras si llegan varias peticiones seguidas.
    private readonly object _syncRoot = new();

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    private bool _disposed;

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Binding to IPAddress.Loopback limits connections to the same machine. A second Start while
    /// running returns without changing the port.
    /// </summary>
    public void Start(int port = 8075)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(ScaleWebSocketServer));
        }

        lock (_syncRoot)
        {
            if (IsRunning)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            IsRunning = true;

            // The token is captured here, so the loop keeps this run's token even after Stop
            // clears _cts.
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        TcpListener? listener;

        // Snapshot bajo lock, pero los bloqueos del listener/cts se realizan fuera del lock
        // para no frenar emisiones ni nuevas conexiones durante el cierre.
        lock (_syncRoot)
        {
            cts = _cts;
            listener = _listener;
            _cts = null;
            _listener = null;
            IsRunning = false;
        }

        try
        {
            // Cancel runs before listener.Stop, so when the stop ends the pending
            // AcceptTcpClientAsync the loop sees the cancelled token and exits instead of retrying.
            cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            listener?.Stop();
        }
        catch
        {
        }

        // ToArray takes a snapshot, so RemoveClient can remove entries from the dictionary during
        // the loop.
        foreach (KeyValuePair<Guid, TcpClient> client in _clients.ToArray())
        {
            RemoveClient(client.Key, client.Value);
        }

        cts?.Dispose();
    }

    public void BroadcastWeight(string weight, string appVersion)
    {
        // The payload has the shape {"weight":…,"client":{"appVersion":…}}. It is serialized and
        // framed once, and the same bytes go to every client.
        byte[] payload = CreateTextFrame(JsonSerializer.Serialize(new { weight, client = new { appVersion } }));

        foreach (KeyValuePair<Guid, TcpClient> client in _clients.ToArray())
        {
            try
            {
                NetworkStream stream = client.Value.GetStream();
                // The write is synchronous on the caller's thread. A client whose stream throws is
                // removed, so later broadcasts skip it.
                stream.Write(payload, 0, payload.Length);
                stream.Flush();
            }
            catch
            {
                RemoveClient(client.Key, client.Value);
            }
        }
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                // The field is reread on each pass, so once Stop sets it to null the loop exits
                // even if the token check passed.
                TcpListener? listener = _listener;
                if (listener == null)
                {
                    break;
                }

                client = await listener.AcceptTcpClientAsync();
                // The handler runs detached so accepting can continue. From here the handler owns
                // the client and always releases it in its finally block.
                _ = Task.Run(() => HandleClientAsync(client!, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                client?.Dispose();
                break;
            }
            catch
            {
                // Any other accept failure disposes the client. The loop retries unless
                // cancellation was requested.
                client?.Dispose();
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken cancellationToken)
    {
        Guid clientId = Guid.NewGuid();

        try
        {
            client.NoDelay = true;

            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 10-second limit covers only the header read and the 101 reply. The later read
            // loop uses the plain token, so an idle registered client stays open.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));

            NetworkStream stream = client.GetStream();
            string request = await ReadHttpHeaderAsync(stream, timeoutCts.Token);
            // An empty key means there is no usable Sec-WebSocket-Key header, and the connection
            // is closed without any response.
            string? acceptKey = BuildWebSocketAcceptKey(request);
            if (string.IsNullOrWhiteSpace(acceptKey))
            {
                client.Dispose();
                return;
            }

            string response = 
                "HTTP/1.1 101 Switching Protocols\r\n" +
                "Upgrade: websocket\r\n" +
                "Connection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + acceptKey + "\r\n\r\n";

            byte[] responseBytes = Encoding.ASCII.GetBytes(response);
            await stream.WriteAsync(responseBytes.AsMemory(0, responseBytes.Length), timeoutCts.Token);
            await stream.FlushAsync(timeoutCts.Token);

            // The client is registered only after the 101 reply is flushed, so broadcast frames
            // cannot precede the handshake.
            _clients[clientId] = client;

            // El cliente WEB no envía mensajes. Activamos una lectura simple para detectar cierres.
            byte[] buffer = new byte[2];
            while (!cancellationToken.IsCancellationRequested && client.Connected)
            {
                // Received bytes are discarded. A read of 0 means the peer closed the connection.
                int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                if (read <= 0)
                {
                    break;
                }
            }
        }
        catch
        {
        }
        finally
        {
            // This runs on every exit path, including a failed handshake where the client was
            // never registered. Repeated removal of the same client is tolerated.
            RemoveClient(clientId, client);
        }
    }

    private static async Task<string> ReadHttpHeaderAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[1024];
        using MemoryStream ms = new MemoryStream();

        // Reading stops once 8192 bytes have accumulated or the stream ends. Whatever was read is
        // returned, and the key lookup decides whether to accept it.
        while (ms.Length < 8192)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0)
            {
                break;
            }

            ms.Write(buffer, 0, read);
            // The whole buffer is decoded again after each chunk, so a blank-line terminator split
            // across two reads is still found.
            string snapshot = Encoding.ASCII.GetString(ms.ToArray());
            if (snapshot.Contains("\r\n\r\n", StringComparison.Ordinal))
            {
                return snapshot;
            }
        }

        return Encoding.ASCII.GetString(ms.ToArray());
    }

    private static string BuildWebSocketAcceptKey(string request)
    {
        // The header name is matched case-insensitively, and the first matching line is used.
        string? key = request
            .Split(["\r\n"], StringSplitOptions.None)
            .FirstOrDefault(x => x.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase));

        if (key == null)
        {
            return string.Empty;
        }

        string value = key["Sec-WebSocket-Key:".Length..].Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // This GUID is fixed by RFC 6455. The accept value is base64(SHA1(key + GUID)).
        const string magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        string raw = value + magic;
        byte[] hash = SHA1.HashData(Encoding.ASCII.GetBytes(raw));
        return Convert.ToBase64String(hash);
    }

    private static byte[] CreateTextFrame(string text)
    {
        byte[] payload = Encoding.UTF8.GetBytes(text ?? string.Empty);
        using MemoryStream ms = new MemoryStream();
        ms.WriteByte(0x81); // FIN + text frame

        // Lengths follow RFC 6455. Up to 125 fits in the second byte, 126 is followed by a 16-bit
        // big-endian length, and 127 by a 64-bit one. For example, 300 bytes gives 0x81, 126,
        // 0x01, 0x2C. The mask bit stays zero.
        if (payload.Length <= 125)
        {
            ms.WriteByte((byte)payload.Length);
        }
        else if (payload.Length <= ushort.MaxValue)
        {
            ms.WriteByte(126);
            ms.WriteByte((byte)((payload.Length >> 8) & 0xFF));
            ms.WriteByte((byte)(payload.Length & 0xFF));
        }
        else
        {
            ms.WriteByte(127);
            ulong len = (ulong)payload.Length;
            for (int i = 7; i >= 0; i--)
            {
                ms.WriteByte((byte)((len >> (8 * i)) & 0xFF));
            }
        }

        ms.Write(payload, 0, payload.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Close and Dispose failures are swallowed, so a client can be removed from both a failed
    /// broadcast and its handler's finally block.
    /// </summary>
    private void RemoveClient(Guid clientId, TcpClient client)
    {
        _clients.TryRemove(clientId, out _);

        try
        {
            client.Close();
        }
        catch
        {
        }

        try
        {
            client.Dispose();
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        // Stop runs before the flag is set, and a repeated Dispose returns immediately.
        _disposed = true;
    }
}
