using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace BrileVik.Windows.Tests;

/// <summary>
/// The scale: a socat pseudo-terminal linked at a /dev/ttyUSB name, so the program lists it; what
/// is written here arrives on that port, and what the program writes to the port is read here.
/// </summary>
internal sealed class ScalePeer : IDisposable
{
    private readonly Process _socat;
    private readonly StringBuilder _fromPort = new();

    public ScalePeer()
    {
        PortName = $"/dev/ttyUSB{new Random().Next(100, 999)}";
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortName} STDIO")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        Task.Run(() =>
        {
            int value;
            while ((value = _socat.StandardOutput.BaseStream.ReadByte()) >= 0)
            {
                lock (_fromPort)
                {
                    _fromPort.Append((char)value);
                }
            }
        });
        TillWindow.PumpUntil(() => File.Exists(PortName));
    }

    public string PortName { get; }

    public string FromPort
    {
        get
        {
            lock (_fromPort)
            {
                return _fromPort.ToString();
            }
        }
    }

    public void Send(string frame)
    {
        var bytes = Encoding.ASCII.GetBytes(frame);
        _socat.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        _socat.StandardInput.BaseStream.Flush();
    }

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        File.Delete(PortName);
    }
}

/// <summary>
/// The page's side of the scale's WebSocket; its calls run off the UI thread, which keeps pumping.
/// </summary>
internal sealed class WeightDisplay : IDisposable
{
    private readonly ClientWebSocket _socket = new();

    public WeightDisplay()
    {
        Wait(Task.Run(() => _socket.ConnectAsync(new Uri("ws://127.0.0.1:8075/Echo"), CancellationToken.None)));
    }

    public Task<string> NextMessage()
    {
        return Task.Run(async () =>
        {
            var buffer = new byte[1024];
            var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        });
    }

    public static T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.Result;
    }

    public static void Wait(Task task)
    {
        TillWindow.PumpUntil(() => task.IsCompleted, 5000);
        task.GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _socket.Dispose();
    }
}
