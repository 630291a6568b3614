// Stand-in for Windows Bluetooth (WinRT, Windows only; see README): every address is a paired
// device with one serial-port RFCOMM service.
using Windows.Devices.Bluetooth.Rfcomm;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode
{
    Cached,
    Uncached
}

public sealed class BluetoothDevice : IDisposable
{
    private readonly RfcommDeviceService _serialPortService;

    private BluetoothDevice(ulong bluetoothAddress)
    {
        _serialPortService = new RfcommDeviceService(bluetoothAddress);
    }

    public static Task<BluetoothDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
    {
        return Task.FromResult<BluetoothDevice?>(new BluetoothDevice(bluetoothAddress));
    }

    /// <summary>
    /// The cache mode is ignored here, while Windows reads from the device itself when Uncached is
    /// asked.
    /// </summary>
    public Task<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode)
    {
        return Task.FromResult(new RfcommDeviceServicesResult(
            serviceId == RfcommServiceId.SerialPort ? new[] { _serialPortService } : Array.Empty<RfcommDeviceService>()));
    }

    public Task<RfcommDeviceServicesResult> GetRfcommServicesAsync(BluetoothCacheMode cacheMode)
    {
        return Task.FromResult(new RfcommDeviceServicesResult(new[] { _serialPortService }));
    }

    public void Dispose()
    {
    }
}
