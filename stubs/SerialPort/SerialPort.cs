// Stand-in for System.IO.Ports.SerialPort (see README): Mono's never raises DataReceived on Linux,
// and its DTR setting fails on a pseudo-terminal. This one opens the device file as it is (the line
// settings are kept but not applied: the scale here is a raw pseudo-terminal), and a reader thread
// raises DataReceived as bytes arrive. It takes precedence over Mono's (warning CS0436 is silenced
// for that reason in the project file).
using System.Runtime.InteropServices;
using System.Text;

namespace System.IO.Ports;

public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

public class SerialDataReceivedEventArgs : EventArgs
{
}

public class SerialPort : IDisposable
{
    private const int OpenReadWrite = 2;
    private const int OpenNoControllingTerminal = 0x100;
    private const short PollIn = 1;

    private readonly object _syncRoot = new();
    private readonly Queue<byte> _received = new();
    private int _descriptor = -1;
    private Thread? _reader;
    private volatile bool _closing;

    public SerialPort(string portName)
    {
        PortName = portName;
    }

    public event SerialDataReceivedEventHandler? DataReceived;

    public string PortName { get; }

    public int BaudRate { get; set; } = 9600;

    public bool DtrEnable { get; set; }

    public Parity Parity { get; set; } = Parity.None;

    public StopBits StopBits { get; set; } = StopBits.One;

    public int DataBits { get; set; } = 8;

    public int ReadTimeout { get; set; } = -1;

    public int WriteTimeout { get; set; } = -1;

    public Encoding Encoding { get; set; } = Encoding.ASCII;

    public bool IsOpen => _descriptor >= 0;

    /// <summary>
    /// Gives the queued count even on a closed port, where .NET's SerialPort throws
    /// InvalidOperationException.
    /// </summary>
    public int BytesToRead
    {
        get
        {
            lock (_syncRoot)
            {
                return _received.Count;
            }
        }
    }

    public static string[] GetPortNames()
    {
        return new[] { "ttyS*", "ttyUSB*", "ttyACM*" }
            .SelectMany(pattern => Directory.GetFiles("/dev", pattern))
            .ToArray();
    }

    public void Open()
    {
        if (IsOpen)
        {
            throw new InvalidOperationException($"El puerto '{PortName}' ya está abierto.");
        }

        _descriptor = open(PortName, OpenReadWrite | OpenNoControllingTerminal);
        if (_descriptor < 0)
        {
            throw new IOException($"No se pudo abrir el puerto '{PortName}'. errno {Marshal.GetLastWin32Error()}.");
        }

        _closing = false;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "SerialPort " + PortName };
        _reader.Start();
    }

    /// <summary>
    /// Unlike .NET's SerialPort, which throws on a closed port and blocks until a byte arrives or
    /// ReadTimeout passes, this stub never checks the port and returns 0 at once when nothing is
    /// queued.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        lock (_syncRoot)
        {
            var read = 0;
            while (read < count && _received.Count > 0)
            {
                buffer[offset + read++] = _received.Dequeue();
            }

            return read;
        }
    }

    /// <summary>
    /// WriteTimeout is ignored here, while .NET's SerialPort throws TimeoutException when a write
    /// does not finish in time.
    /// </summary>
    public void Write(string text)
    {
        if (!IsOpen)
        {
            throw new InvalidOperationException($"El puerto '{PortName}' está cerrado.");
        }

        var bytes = Encoding.GetBytes(text);
        if (write(_descriptor, bytes, (IntPtr)bytes.Length).ToInt64() != bytes.Length)
        {
            throw new IOException($"No se pudo escribir en el puerto '{PortName}'.");
        }
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }

        _closing = true;
        if (Thread.CurrentThread != _reader)
        {
            _reader?.Join();
        }

        close(_descriptor);
        _descriptor = -1;
        lock (_syncRoot)
        {
            _received.Clear();
        }
    }

    public void Dispose()
    {
        Close();
    }

    private void ReadLoop()
    {
        var buffer = new byte[256];
        var poll = new PollDescriptor { Descriptor = _descriptor, Events = PollIn };
        while (!_closing)
        {
            // Waits at most 100 ms, so Close never waits long for this thread.
            if (Poll(ref poll, (UIntPtr)1, 100) <= 0 || (poll.ReturnedEvents & PollIn) == 0)
            {
                continue;
            }

            var count = read(_descriptor, buffer, (IntPtr)buffer.Length).ToInt32();
            if (count <= 0)
            {
                continue;
            }

            lock (_syncRoot)
            {
                for (var i = 0; i < count; i++)
                {
                    _received.Enqueue(buffer[i]);
                }
            }

            DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollDescriptor
    {
        public int Descriptor;
        public short Events;
        public short ReturnedEvents;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int descriptor);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr read(int descriptor, byte[] buffer, IntPtr count);

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr write(int descriptor, byte[] buffer, IntPtr count);

    [DllImport("libc", EntryPoint = "poll", SetLastError = true)]
    private static extern int Poll(ref PollDescriptor descriptor, UIntPtr count, int timeoutMs);
}
