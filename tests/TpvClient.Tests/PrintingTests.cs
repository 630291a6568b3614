/*
 * Checks the bridge between the page and the host for printing and for the cash drawer. The page
 * posts a JSON request, TillWindow waits for the host's reply, and each test compares both the
 * reply fields and the bytes that reached the printer. A network printer is played by
 * LoopbackPrinter, whose Received result is checked against the expected bytes; Bluetooth output
 * is read back from a file named after the MAC. PrintMessage and ReceiptBytes are also reused by
 * the USB printing tests.
 */
using System.Text;
using System.Text.Json;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

public sealed class PrintingTests
{
    /// <summary>
    /// An epos-print XML request inside a SOAP envelope: text with a euro sign and an escaped
    /// newline, a two-line feed, a barcode whose digits contain spaces, and a cut.
    /// </summary>
    private const string Receipt =
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
        "<epos-print xmlns=\"http://www.epson-pos.com/schemas/2011/03/epos-print\">" +
        "<text>Total 5 €&#10;</text><feed line=\"2\"/><barcode type=\"ean13\">4901 2345 6789 4</barcode><cut/>" +
        "</epos-print></s:Body></s:Envelope>";

    /// <summary>
    /// The exact bytes the host must send for Receipt, built piece by piece. The barcode text is
    /// expected without its spaces and without the request's last digit.
    /// </summary>
    internal static readonly byte[] ReceiptBytes = new byte[] { 27, 64, 27, 116, 19, 29, 33, 0 }
        .Concat(Encoding.ASCII.GetBytes("Total 5 ")).Concat(new byte[] { 0xD5, 10, 10, 10 })
        .Concat(new byte[] { 29, 72, 2, 29, 119, 2, 29, 104, 96, 29, 107, 67, 12 })
        .Concat(Encoding.ASCII.GetBytes("490123456789")).Concat(new byte[] { 10, 29, 86, 66, 0 })
        .ToArray();

    /// <summary>
    /// Serializes a print request with a fixed request id r1 and a fixed timeout. The
    /// anonymous-type property names become the JSON keys unchanged.
    /// </summary>
    internal static string PrintMessage(string address, string request = Receipt, string printJobId = "job-7")
    {
        return JsonSerializer.Serialize(new
        {
            type = "brimedor.epos.print",
            requestId = "r1",
            payload = new { address, request, printJobId, timeout = 5000 }
        });
    }

    [Fact]
    public void ThePagePrintsAReceiptOnANetworkPrinter()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            using var printer = new LoopbackPrinter();
            window.OpenTill("localhost");

            var reply = JsonDocument.Parse(window.PostFromPage(PrintMessage($"127.0.0.1:{printer.Port}"))).RootElement;

            // Exactly the expected bytes, and nothing more, must have reached the printer.
            Assert.Equal(ReceiptBytes, printer.Received());
            Assert.Equal("brimedor.epos.result", reply.GetProperty("type").GetString());
            Assert.Equal("r1", reply.GetProperty("requestId").GetString());
            Assert.True(reply.GetProperty("ok").GetBoolean());
            var payload = reply.GetProperty("payload");
            Assert.True(payload.GetProperty("success").GetBoolean());
            Assert.Equal("OK", payload.GetProperty("code").GetString());
            // The success reply also carries status 2 and echoes the job id under the lowercase
            // key printjobid.
            Assert.Equal(2, payload.GetProperty("status").GetInt32());
            Assert.Equal("job-7", payload.GetProperty("printjobid").GetString());
            Assert.Contains("Solicitud impresión OK", File.ReadAllText(DiagnosticLogService.CurrentLogFile));
        });
    }

    [Fact]
    public void ThePagePrintsOnABluetoothPrinter()
    {
        // Bluetooth output goes to a file named from the MAC without its colons, in the folder
        // from the environment variable or else the temp folder. Deleting it first stops bytes
        // from an earlier run from passing the check.
        var output = Path.Combine(Environment.GetEnvironmentVariable("STANDIN_OUTPUT_DIR") ?? Path.GetTempPath(), "bt-AABBCCDDEEFF.bin");
        File.Delete(output);
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            window.OpenTill("localhost");

            // The job id travels in the address's query string while the payload's printJobId is
            // empty, and the reply reports bt-1, taken from the query.
            var reply = JsonDocument.Parse(window.PostFromPage(PrintMessage("bt://AA:BB:CC:DD:EE:FF?printjobid=bt-1", printJobId: ""))).RootElement;

            Assert.True(reply.GetProperty("payload").GetProperty("success").GetBoolean());
            Assert.Equal("bt-1", reply.GetProperty("payload").GetProperty("printjobid").GetString());
            Assert.Equal(ReceiptBytes, File.ReadAllBytes(output));
        });
    }

    [Fact]
    public void ThePageOpensTheCashDrawerOnANetworkPrinter()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            using var printer = new LoopbackPrinter();
            window.OpenTill("localhost");

            // Doubled braces in the interpolated string produce the literal JSON braces.
            var reply = JsonDocument.Parse(window.PostFromPage(
                $"{{\"type\":\"brimedor.cashdrawer.open\",\"requestId\":\"d1\",\"payload\":{{\"address\":\"127.0.0.1:{printer.Port}\"}}}}")).RootElement;

            // The drawer command arrives as these five bytes, and its reply type is native.result
            // rather than epos.result.
            Assert.Equal(new byte[] { 27, 112, 0, 55, 121 }, printer.Received());
            Assert.Equal("brimedor.native.result", reply.GetProperty("type").GetString());
            Assert.Equal("d1", reply.GetProperty("requestId").GetString());
            Assert.True(reply.GetProperty("ok").GetBoolean());
            Assert.True(reply.GetProperty("payload").GetProperty("success").GetBoolean());
        });
    }

    [Fact]
    public void MistakesAnswerNotOkWithTheirMessage()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            window.OpenTill("localhost");

            // Posts a request, checks that the reply keeps request id r1 and is not ok, and
            // returns its error text.
            string Error(string message)
            {
                var reply = JsonDocument.Parse(window.PostFromPage(message)).RootElement;
                Assert.Equal("r1", reply.GetProperty("requestId").GetString());
                Assert.False(reply.GetProperty("ok").GetBoolean());
                return reply.GetProperty("error").GetString()!;
            }

            Assert.Equal("La dirección de impresión está vacía.", Error(PrintMessage(" ")));
            Assert.Equal("No hay datos ESC/POS para enviar a la impresora.", Error(PrintMessage("127.0.0.1:9", request: "")));
            Assert.Contains("epos-print", Error(PrintMessage("127.0.0.1:9", request: "<epos-print><text>sin cerrar</epos-print>")));
            Assert.Equal("La dirección MAC Bluetooth no es válida: 'AA:BB:CC'.", Error(PrintMessage("native://bt/AA:BB:CC")));
        });
    }

    [Fact]
    public void ThePageLogsToTheDailyLog()
    {
        TillWindow.OnUiThread(() =>
        {
            using var window = new TillWindow();
            window.OpenTill("localhost");

            // A debug.log message gets no reply, so the test pumps for a fixed time and then reads
            // the log file.
            window.Page.PostMessageFromPage(window.WebView.Source!.ToString(),
                "{\"type\":\"brimedor.debug.log\",\"payload\":{\"level\":\"warn\",\"area\":\"EPOS\",\"message\":\"Aviso de la página\",\"data\":{\"n\":1}}}");
            TillWindow.Pump(200);

            var line = File.ReadAllLines(DiagnosticLogService.CurrentLogFile).Last(x => x.Contains("Aviso de la página"));
            // The level is upper-cased and the area is prefixed with JS:. The data object is
            // stored as a JSON string inside a data property, which is why its quotes appear
            // escaped.
            Assert.Contains("[WARN] [JS:EPOS]", line);
            Assert.Contains("{\"data\":\"{\\\"n\\\":1}\"}", line);
        });
    }
}
