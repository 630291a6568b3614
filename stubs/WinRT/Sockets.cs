// Stand-in for Windows sockets (WinRT, Windows only; see README): a Bluetooth connection whose
// bytes are appended to bt-<MAC>.bin in STANDIN_OUTPUT_DIR (the system temp folder when unset).
using Windows.Storage.Streams;

namespace Windows.Networking.Sockets;

public enum SocketProtectionLevel
{
    PlainSocket,
    BluetoothEncryptionAllowNullAuthentication
}

public sealed class StreamSocket : IDisposable
{
    public IOutputStream OutputStream { get; private set; } = null!;

    /// <summary>
    /// The service name and protection level are ignored and no link is made, so this never fails,
    /// unlike Windows when a device is unreachable.
    /// </summary>
    public Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
    {
        var folder = Environment.GetEnvironmentVariable("STANDIN_OUTPUT_DIR");
        OutputStream = new FileOutputStream(Path.Combine(
            string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder,
            $"bt-{remoteHostName.RawName}.bin"));
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }

    private sealed class FileOutputStream : IOutputStream
    {
        private readonly string _path;

        public FileOutputStream(string path)
        {
            _path = path;
        }

        public Task<uint> WriteAsync(byte[] buffer)
        {
            using (var file = new FileStream(_path, FileMode.Append, FileAccess.Write))
            {
                file.Write(buffer, 0, buffer.Length);
            }

            return Task.FromResult((uint)buffer.Length);
        }
    }
}
