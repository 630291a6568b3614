using BrileVik.Windows.Models;

namespace BrileVik.Windows.Services;

public sealed class CashDrawerService
{
    /// <summary>
    /// The address the bridge gives a USB target; the spooler then uses the selected Windows
    /// printer, or the Windows default.
    /// </summary>
    private const string UsbFallbackAddress = "usb://USB";

    private readonly EposPrintService _eposPrintService;

    public CashDrawerService(EposPrintService eposPrintService)
    {
        _eposPrintService = eposPrintService;
    }

    /// <summary>
    /// Sends the first drawer's pulse to the address; an empty one (the page could not resolve
    /// any) falls back to the USB printer.
    /// </summary>
    public Task<EposTransportResult> OpenAsync(string address, string defaultEscPosPrinter)
    {
        var target = string.IsNullOrWhiteSpace(address) ? UsbFallbackAddress : address;
        return _eposPrintService.SendRawEscPosAsync(
            target,
            CashDrawerEscPosCommands.BuildOpenDrawerCommand("drawer_1"),
            defaultEscPosPrinter,
            spoolerDocumentName: "BRIMEDOR TPV Cajón");
    }
}
