/*
 * Imitates a network printer for the print tests. The constructor starts listening and launches a
 * task that accepts one client and copies its bytes until the sender closes the connection.
 * Received waits up to 20 seconds for that task.
 */
using System.Net;
using System.Net.Sockets;

namespace BrileVik.Windows.Tests;

/// <summary>
/// A network printer: a listener on a loopback port that keeps the bytes of the first connection.
/// </summary>
internal sealed class LoopbackPrinter : IDisposable
{
    private readonly TcpListener _listener;
    private readonly Task<byte[]> _received;

    public LoopbackPrinter(IPAddress? address = null, int port = 0)
    {
        _listener = new TcpListener(address ?? IPAddress.Loopback, port);
        _listener.Start();
        // With port 0 the system picks a free port, and it is read back here so tests can address
        // it.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _received = Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });
    }

    public int Port { get; }

    /// <summary>
    /// Becomes true only when the first connection has finished, or the accept has failed.
    /// </summary>
    public bool HasConnection => _received.IsCompleted;

    public byte[] Received()
    {
        Xunit.Assert.True(_received.Wait(TimeSpan.FromSeconds(20)), "La impresora no recibió nada.");
        return _received.Result;
    }

    public void Dispose()
    {
        _listener.Stop();
    }
}
