/*
 * Checks the ESC/POS bytes and diagnostics that EscPosXmlConverter produces from ePOS-Print XML.
 * Convert wraps each case's commands in an epos-print root. Body also asserts the five-byte header
 * that every job starts with and strips it, so expectations cover only the commands. Bytes builds
 * those expectations from ASCII strings and numbers, with each number becoming one byte. Cases
 * that expect nothing printed check for a length of 5, meaning the header alone.
 */
using System.Text;
using BrileVik.Windows.Services;
using Xunit;

namespace BrileVik.Windows.Tests;

public sealed class EscPosXmlConverterTests
{
    private static EscPosConversionResult Convert(string commands)
    {
        return EscPosXmlConverter.ConvertWithDiagnostics($"<epos-print>{commands}</epos-print>");
    }

    /// <summary>
    /// The bytes after the reset and code-table header that every job starts with.
    /// </summary>
    private static byte[] Body(string commands)
    {
        var bytes = Convert(commands).Bytes;
        Assert.Equal(new byte[] { 27, 64, 27, 116, 19 }, bytes.Take(5));
        return bytes.Skip(5).ToArray();
    }

    private static byte[] Bytes(params object[] parts)
    {
        return parts.SelectMany(x => x is string text ? Encoding.ASCII.GetBytes(text) : new[] { System.Convert.ToByte(x) }).ToArray();
    }

    [Fact]
    public void FeedsByLineAndByDots()
    {
        Assert.Equal(Bytes(10, 10, 10), Body("<feed line=\"3\"/>"));
        Assert.Equal(Bytes(10), Body("<feed/>"));
        Assert.Empty(Body("<feed line=\"0\"/>"));
        // A line count of 300 gives 255 line feeds, and a dot count of 300 is sent as ESC J 255,
        // so both stop at one byte's maximum.
        Assert.Equal(255, Body("<feed line=\"300\"/>").Length);
        Assert.Equal(Bytes(27, 74, 255), Body("<feed unit=\"300\"/>"));
    }

    [Fact]
    public void TextAttributesAndTheSizeByte()
    {
        // The size byte holds width minus one in the high nibble and height minus one in the low
        // nibble, so width 2 and height 3 give 0x12.
        Assert.Equal(
            Bytes(27, 97, 1, 27, 69, 1, 27, 45, 1, 29, 66, 0, 27, 77, 1, 29, 33, 0x12, "A"),
            Body("<text align=\"center\" em=\"true\" ul=\"1\" reverse=\"false\" font=\"font_b\" width=\"2\" height=\"3\">A</text>"));
        // Sizes are clamped to 1..8; a style that is neither true nor false sends no byte.
        Assert.Equal(Bytes(29, 33, 0x70, "B"), Body("<text width=\"9\" height=\"0\" em=\"yes\">B</text>"));
        // A lang attribute repeats the ESC t 19 code-table command, and the CR of a CRLF is
        // dropped. Every text sends GS ! even when the sizes are the defaults, here 0.
        Assert.Equal(Bytes(27, 116, 19, 29, 33, 0, "C\n"), Body("<text lang=\"es\">C\r\n</text>"));
    }

    [Fact]
    public void BarcodeTypesAndData()
    {
        // The prefix a barcode gets when it has no hri, width or height attributes: GS H 2, GS w 2
        // and GS h 96.
        const string settings = "\u001dH\u0002\u001dw\u0002\u001dh\u0060";
        // GS k is followed by a type byte and a length byte, and the data ends with LF. Spaces are
        // removed and the last digit is dropped, so the 13 digits of this jan13 are sent as 12.
        Assert.Equal(Bytes(settings, 29, 107, 67, 12, "490123456789", 10), Body("<barcode type=\"jan13\">4901 2345 6789 4</barcode>"));
        Assert.Equal(Bytes(settings, 29, 107, 65, 11, "01234567890", 10), Body("<barcode type=\"upc_a\">012345678905</barcode>"));
        Assert.Equal(Bytes(settings, 29, 107, 68, 7, "9638507", 10), Body("<barcode type=\"ean8\">96385074</barcode>"));
        // Code128 data is passed as written, braces included, so its length is 6.
        Assert.Equal(Bytes(settings, 29, 107, 73, 6, "{BAb-1", 10), Body("<barcode type=\"code128\">{BAb-1</barcode>"));
        // hri none sends GS H 0, width 4 comes out as 3, and height 300 comes out as 255.
        Assert.Equal(
            Bytes(29, 72, 0, 29, 119, 3, 29, 104, 255, 29, 107, 69, 3, "A-1", 10),
            Body("<barcode type=\"code39\" hri=\"none\" width=\"4\" height=\"300\">A-1</barcode>"));

        // Too few digits drop the whole barcode: only the header is left, with one diagnostic.
        var tooShort = Convert("<barcode type=\"ean13\">12345</barcode>");
        Assert.Equal(5, tooShort.Bytes.Length);
        Assert.Contains("no cumplen el formato mínimo", Assert.Single(tooShort.Diagnostics).Reason);
        var unknown = Convert("<barcode type=\"qr\">hola</barcode>");
        Assert.Equal("Tipo de código de barras no soportado por la conversión actual: 'qr'.", Assert.Single(unknown.Diagnostics).Reason);
    }

    [Fact]
    public void ImageSizeIsCheckedAndExtraDataTruncated()
    {
        // 9 dots wide needs 2 bytes a row: 2 rows need 4 bytes.
        var fiveBytes = System.Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5 });
        // GS v 0 with mode 0 is followed by the row width in bytes and the row count, each as a
        // low and high byte pair (2,0 and 2,0). The fifth data byte is cut off, and an LF follows.
        Assert.Equal(Bytes(29, 118, 48, 0, 2, 0, 2, 0, 1, 2, 3, 4, 10), Body($"<image width=\"9\" height=\"2\">{fiveBytes}</image>"));

        // Three rows of 2 bytes need 6 bytes, one more than given, so the image is skipped.
        var tooShort = Convert($"<image width=\"9\" height=\"3\">{fiveBytes}</image>");
        Assert.Equal("Imagen ignorada porque contiene 5 bytes y se esperaban al menos 6.", Assert.Single(tooShort.Diagnostics).Reason);
        Assert.Equal(5, tooShort.Bytes.Length);
        Assert.Equal("Imagen ignorada porque width/height no son válidos.", Assert.Single(Convert($"<image width=\"0\" height=\"2\">{fiveBytes}</image>").Diagnostics).Reason);
        Assert.Equal("Imagen ignorada porque los datos base64 no son válidos.", Assert.Single(Convert("<image width=\"8\" height=\"1\">¿?</image>").Diagnostics).Reason);
    }

    [Fact]
    public void UnsupportedCommandsPrintTheirTextWithADiagnostic()
    {
        // An unsupported element prints its inner text after the earlier text's bytes. The
        // diagnostic path gives each element's position among its siblings, counted from 1.
        var withText = Convert("<text>a</text><page>hola</page>");
        Assert.Equal(Bytes(29, 33, 0, "a", "hola"), withText.Bytes.Skip(5));
        var diagnostic = Assert.Single(withText.Diagnostics);
        Assert.Equal("/epos-print[1]/page[1]", diagnostic.Path);
        Assert.True(diagnostic.PrintedFallbackText);

        // An unsupported element with no text prints nothing and reports PrintedFallbackText as
        // false.
        var silent = Convert("<sound pattern=\"a\"/>");
        Assert.Equal(5, silent.Bytes.Length);
        Assert.False(Assert.Single(silent.Diagnostics).PrintedFallbackText);

        // A command that is otherwise converted still gets a diagnostic naming each attribute it
        // leaves uninterpreted.
        Assert.Equal("Atributos ePOS no interpretados por la conversión actual: type.", Assert.Single(Convert("<cut type=\"feed\"/>").Diagnostics).Reason);
    }

    [Fact]
    public void PulseOpensTheChosenDrawer()
    {
        // drawer_2 gives pin byte 1, and a bare pulse is treated as drawer_1 with pin 0. Both send
        // 55/121 whatever time says, while PulseCommands records what was asked, with
        // legacy_55_121 for the default.
        var result = Convert("<pulse drawer=\"drawer_2\" time=\"pulse_100\"/><pulse/>");
        Assert.Equal(Bytes(27, 112, 1, 55, 121, 27, 112, 0, 55, 121), result.Bytes.Skip(5));
        Assert.Equal(
            new[] { ("drawer_2", "pulse_100"), ("drawer_1", "legacy_55_121") },
            result.PulseCommands.Select(x => (x.Drawer, x.Time)));
    }
}
