/*
 * Sends bytes through EposPrintService to LoopbackPrinter listeners. It checks which host and port
 * were chosen, and the raw message reported back. SendAsync passes an empty default printer name
 * and keeps only the raw text. The second test converts an ePOS request first, then checks how the
 * conversion warnings are quoted.
 */
using System.Text;
using BrileVik.Windows.Models;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

public sealed class NetworkPrintingTests
{
    private static readonly byte[] Data = Encoding.ASCII.GetBytes("hola\n");

    private static async Task<string> SendAsync(string address)
    {
        var result = await new EposPrintService().SendRawEscPosAsync(address, Data, string.Empty, 3000);
        return result.raw;
    }

    [Fact]
    public async Task ThePortComesFromTheAddressThenTheQueryThenDefaults()
    {
        using var explicitPort = new LoopbackPrinter();
        using var queryPort = new LoopbackPrinter();
        using var bracketed = new LoopbackPrinter();

        // An explicit port after the host wins over the port query parameter, so only explicitPort
        // gets the data.
        Assert.Equal($"ESC/POS enviado por red a 127.0.0.1:{explicitPort.Port}.", await SendAsync($"127.0.0.1:{explicitPort.Port}?port={queryPort.Port}"));
        Assert.Equal(Data, explicitPort.Received());
        // Without a port after the host, the port query parameter is used, even inside a full http
        // URL.
        Assert.Equal($"ESC/POS enviado por red a 127.0.0.1:{queryPort.Port}.", await SendAsync($"http://127.0.0.1/cgi-bin/epos/service.cgi?devid=local_printer&port={queryPort.Port}"));
        Assert.Equal(Data, queryPort.Received());
        // A host in square brackets is accepted and its port read after the closing bracket.
        Assert.Equal($"ESC/POS enviado por red a 127.0.0.1:{bracketed.Port}.", await SendAsync($"[127.0.0.1]:{bracketed.Port}"));
        Assert.Equal(Data, bracketed.Received());

        // With no port anywhere, 9100 is used, so this part needs that port free on the machine.
        using (var standardPort = new LoopbackPrinter(port: 9100))
        {
            Assert.Equal("ESC/POS enviado por red a 127.0.0.1:9100.", await SendAsync("127.0.0.1"));
            Assert.Equal(Data, standardPort.Received());
        }

        // A colon not followed by a port stays part of the host, so nothing reaches the query's port.
        using var notReached = new LoopbackPrinter();
        await Assert.ThrowsAnyAsync<Exception>(() => SendAsync($"127.0.0.1:impresora?port={notReached.Port}"));
        Assert.False(notReached.HasConnection);
    }

    [Fact]
    public async Task ConversionWarningsAreQuotedInTheResult()
    {
        using var printer = new LoopbackPrinter();
        var request = new EposPrintRequest
        {
            address = $"127.0.0.1:{printer.Port}",
            request = "<epos-print><text>a</text><a/><b/><c/><d/><e/><f/></epos-print>"
        };

        var result = await new EposPrintService().SendAsync(request, string.Empty);

        // Six unsupported elements give six warnings, joined by " | " after the count. The list
        // stops after the fifth, e, and ends with "...", so f is never quoted.
        Assert.StartsWith(
            $"ESC/POS enviado por red a 127.0.0.1:{printer.Port}. Avisos conversión ePOS: 6. /epos-print[1]/a[1]: Comando ePOS no soportado sin texto imprimible. | /epos-print[1]/b[1]: ",
            result.raw);
        Assert.EndsWith("/epos-print[1]/e[1]: Comando ePOS no soportado sin texto imprimible. | ...", result.raw);
    }
}
