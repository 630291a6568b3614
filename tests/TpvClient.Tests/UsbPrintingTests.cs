/*
 * Checks printing and cash drawer commands sent to the USB printer chosen in the login's printer
 * list, by reading what was appended to the ESCPOS spool file during one request. SpooledAfter
 * notes the file's length before the request and returns only the bytes added after it, so earlier
 * output in the same file does not matter. A last test checks that a saved printer which is no
 * longer installed is not selected, and that name resolution trims the name and ignores case.
 */
using System.Text.Json;
using BrileVik.Windows.Models;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

/// <summary>
/// USB printers go through the Windows spooler; here the stand-in spooler appends each document to
/// "&lt;printer&gt;.prn", and CUPS lists the raw queue ESCPOS.
/// </summary>
public sealed class UsbPrintingTests
{
    private static readonly string SpooledFile = Path.Combine(
        Environment.GetEnvironmentVariable("STANDIN_OUTPUT_DIR") ?? Path.GetTempPath(), "ESCPOS.prn");

    private static byte[] SpooledAfter(Action send)
    {
        // A missing file counts as length 0, so the whole file is read after the first request.
        var before = File.Exists(SpooledFile) ? new FileInfo(SpooledFile).Length : 0;
        send();
        return File.ReadAllBytes(SpooledFile).Skip((int)before).ToArray();
    }

    private static TillWindow OpenWithEscPosPrinter()
    {
        var window = new TillWindow();
        window.Printer.SelectedItem = "ESCPOS";
        window.OpenTill("localhost");
        return window;
    }

    [Fact]
    public void ThePagePrintsOnTheChosenUsbPrinter()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = OpenWithEscPosPrinter();
            JsonElement reply = default;

            // The usb address names no queue: the print goes to the printer picked in the window,
            // which the reply echoes as selectedPrinter.
            var spooled = SpooledAfter(() => reply = JsonDocument.Parse(window.PostFromPage(PrintingTests.PrintMessage("usb://USB"))).RootElement);

            Assert.Equal(PrintingTests.ReceiptBytes, spooled);
            Assert.True(reply.GetProperty("ok").GetBoolean());
            Assert.Equal("ESCPOS", reply.GetProperty("selectedPrinter").GetString());
            Assert.True(reply.GetProperty("payload").GetProperty("success").GetBoolean());
        });
    }

    [Fact]
    public void TheDrawerWithoutAnAddressOpensOnTheUsbPrinter()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = OpenWithEscPosPrinter();
            JsonElement reply = default;

            // With no payload at all, the drawer bytes go to the chosen USB printer.
            var spooled = SpooledAfter(() => reply = JsonDocument.Parse(
                window.PostFromPage("{\"type\":\"brimedor.cashdrawer.open\",\"requestId\":\"d2\"}")).RootElement);

            Assert.Equal(new byte[] { 27, 112, 0, 55, 121 }, spooled);
            Assert.True(reply.GetProperty("ok").GetBoolean());
            Assert.Equal("d2", reply.GetProperty("requestId").GetString());
        });
    }

    [Fact]
    public async Task APrinterNoLongerInstalledIsNotUsed()
    {
        await new AppSettingsStore().SaveAsync(new SavedLoginSettings { ServerUrl = "localhost", DefaultEscPosPrinter = "Retirada" });
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            // The saved name is not in the list, so the selection falls back to index 0, the
            // no-USB entry.
            Assert.Equal(0, window.Printer.SelectedIndex);
        });

        Assert.Equal("ESCPOS", WindowsRawPrinterService.ResolveInstalledPrinterName(" escpos ", "impresión ESC/POS USB"));
        // A name that is not installed throws, with a message built from the purpose text and the
        // quoted name.
        var error = Assert.Throws<InvalidOperationException>(() => WindowsRawPrinterService.ResolveInstalledPrinterName("Retirada", "impresión ESC/POS USB"));
        Assert.Equal("La impresora configurada para impresión ESC/POS USB no está instalada en Windows: 'Retirada'.", error.Message);
    }
}
