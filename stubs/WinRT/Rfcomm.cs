// Stand-in for Windows Bluetooth RFCOMM (WinRT, Windows only; see README).
using Windows.Networking;

namespace Windows.Devices.Bluetooth.Rfcomm;

public sealed class RfcommServiceId
{
    private RfcommServiceId()
    {
    }

    public static RfcommServiceId SerialPort { get; } = new();
}

public sealed class RfcommDeviceService : IDisposable
{
    internal RfcommDeviceService(ulong bluetoothAddress)
    {
        ConnectionHostName = new HostName(bluetoothAddress.ToString("X12"));
    }

    public HostName ConnectionHostName { get; }

    public string ConnectionServiceName { get; } = "{00001101-0000-1000-8000-00805F9B34FB}";

    /// <summary>
    /// Does nothing here, while Windows releases the service's resources.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class RfcommDeviceServicesResult
{
    internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
    {
        Services = services;
    }

    public IReadOnlyList<RfcommDeviceService> Services { get; }
}
