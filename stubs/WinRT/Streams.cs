// Stand-in for Windows storage streams (WinRT, Windows only; see README).
namespace Windows.Storage.Streams;

public interface IOutputStream
{
    Task<uint> WriteAsync(byte[] buffer);
}

public sealed class DataWriter : IDisposable
{
    private readonly List<byte> _pending = new();
    private IOutputStream? _stream;

    public DataWriter(IOutputStream outputStream)
    {
        _stream = outputStream;
    }

    public void WriteBytes(byte[] value)
    {
        _pending.AddRange(value);
    }

    /// <summary>
    /// Sends what was written since the last store and returns how many bytes went out.
    /// </summary>
    public Task<uint> StoreAsync()
    {
        var bytes = _pending.ToArray();
        _pending.Clear();
        return _stream!.WriteAsync(bytes);
    }

    public IOutputStream? DetachStream()
    {
        var stream = _stream;
        _stream = null;
        return stream;
    }

    public void Dispose()
    {
    }
}
