/*
 * Translates an ePOS-style XML print request into one flat ESC/POS byte stream.
 * ConvertWithDiagnostics parses the XML, finds the epos-print element and writes an opening reset
 * and code-table sequence. It then walks the element's direct children in order, and AppendCommand
 * dispatches each child by name to an Append method that adds its bytes to the shared list. Input
 * that cannot be honoured is recorded as an EposConversionDiagnostic instead of being thrown.
 * Drawer pulses are both written inline and listed separately. Printed text uses one shared
 * code-page encoding, while barcode data is encoded as ASCII.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BrileVik.Windows.Services;

internal static class EscPosXmlConverter
{
    /// <summary>
    /// Resolved once per process; the same instance encodes text, fallback text and horizontal
    /// lines.
    /// </summary>
    private static readonly Encoding EscPosEncoding = GetEscPosEncoding();
    /// <summary>
    /// Each set lists the attribute names its Append method interprets, and any other attribute on
    /// that element is reported as a diagnostic. The comparer makes name matching case-insensitive.
    /// </summary>
    private static readonly HashSet<string> TextAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "lang", "align", "em", "ul", "reverse", "font", "width", "height"
    };
    private static readonly HashSet<string> FeedAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "line", "unit"
    };
    private static readonly HashSet<string> HorizontalLineAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "x1", "x2"
    };
    private static readonly HashSet<string> BarcodeAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "align", "type", "hri", "width", "height"
    };
    private static readonly HashSet<string> ImageAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "width", "height"
    };
    private static readonly HashSet<string> PulseAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "drawer", "time"
    };

    /// <summary>
    /// Convenience wrapper that discards the diagnostics and pulse records.
    /// </summary>
    public static byte[] Convert(string requestXml)
    {
        return ConvertWithDiagnostics(requestXml).Bytes;
    }

    public static EscPosConversionResult ConvertWithDiagnostics(string requestXml)
    {
        if (string.IsNullOrWhiteSpace(requestXml))
        {
            return new EscPosConversionResult(Array.Empty<byte>(), Array.Empty<EposConversionDiagnostic>(), Array.Empty<EscPosPulseCommand>());
        }

        // Malformed XML throws XmlException here. PreserveWhitespace keeps spaces and line breaks
        // inside text elements so they reach the printer.
        var document = XDocument.Parse(requestXml, LoadOptions.PreserveWhitespace);
        // The first element whose local name is epos-print is used, at any depth and in any
        // namespace, so a wrapping document still works. Without one, the children of the document
        // root are converted.
        var root = document.Descendants().FirstOrDefault(x => x.Name.LocalName == "epos-print")
                   ?? document.Root;

        if (root is null)
        {
            return new EscPosConversionResult(Array.Empty<byte>(), Array.Empty<EposConversionDiagnostic>(), Array.Empty<EscPosPulseCommand>());
        }

        var bytes = new List<byte>();
        var diagnostics = new List<EposConversionDiagnostic>();
        var pulseCommands = new List<EscPosPulseCommand>();
        bytes.AddRange(new byte[] { 27, 64 });
        ApplyEncoding(bytes);
        // Only direct children are treated as commands. Nested elements inside a child contribute
        // only through that child's Value text.
        foreach (var element in root.Elements())
        {
            AppendCommand(bytes, element, diagnostics, pulseCommands);
        }

        return new EscPosConversionResult(bytes.ToArray(), diagnostics, pulseCommands);
    }

    private static Encoding GetEscPosEncoding()
    {
        // On .NET Core, code page 858 is only available after this provider is registered. If the
        // lookup still fails, 28591 is used instead.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        try
        {
            return Encoding.GetEncoding(858);
        }
        catch
        {
            return Encoding.GetEncoding(28591);
        }
    }

    private static void ApplyEncoding(List<byte> bytes)
    {
        // Written after every reset, so text following a reset element gets the same table
        // selection as text at the start.
        bytes.AddRange(new byte[] { 27, 116, 19 });
    }

    private static void AppendCommand(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics, List<EscPosPulseCommand> pulseCommands)
    {
        // Element names match case-insensitively. Unknown names go to the fallback, which prints
        // their inner text with no trailing line feed.
        switch (element.Name.LocalName.ToLowerInvariant())
        {
            case "text":
                AppendText(bytes, element, diagnostics);
                break;
            case "feed":
                AppendFeed(bytes, element, diagnostics);
                break;
            case "cut":
                // No supported set is passed, so any attribute on cut, reset or recovery is
                // reported.
                ReportUnsupportedAttributes(element, diagnostics);
                bytes.AddRange(new byte[] { 29, 86, 66, 0 }); // partial cut
                break;
            case "pulse":
                AppendPulse(bytes, element, diagnostics, pulseCommands);
                break;
            case "barcode":
                AppendBarcode(bytes, element, diagnostics);
                break;
            case "image":
                AppendImage(bytes, element, diagnostics);
                break;
            case "line":
            case "hline":
                AppendHorizontalLine(bytes, element, diagnostics);
                break;
            case "reset":
            case "recovery":
                ReportUnsupportedAttributes(element, diagnostics);
                bytes.AddRange(new byte[] { 27, 64 });
                ApplyEncoding(bytes);
                break;
            default:
                AppendUnsupportedCommandFallback(bytes, element, diagnostics);
                break;
        }
    }

    private static void AppendUnsupportedCommandFallback(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics)
    {
        var hasText = !string.IsNullOrWhiteSpace(element.Value);
        diagnostics.Add(new EposConversionDiagnostic
        {
            Command = element.Name.LocalName,
            Path = GetElementPath(element),
            Reason = hasText
                ? "Comando ePOS no soportado; se imprime su texto interno como fallback."
                : "Comando ePOS no soportado sin texto imprimible.",
            PrintedFallbackText = hasText
        });

        if (hasText)
        {
            bytes.AddRange(EscPosEncoding.GetBytes(NormalizeText(element.Value)));
        }
    }

    private static void AppendText(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics)
    {
        ReportUnsupportedAttributes(element, diagnostics, TextAttributes);
        // Formatting bytes are written before the text. No line feed is added, so line breaks must
        // come from the XML text itself.
        ApplyTextAttributes(bytes, element);
        var text = element.Value;
        if (!string.IsNullOrEmpty(text))
        {
            bytes.AddRange(EscPosEncoding.GetBytes(NormalizeText(text)));
        }
    }

    private static void ApplyTextAttributes(List<byte> bytes, XElement element)
    {
        // Any non-blank lang value just re-sends the same code-table selection; the value itself
        // is never read.
        if (!string.IsNullOrWhiteSpace(GetAttribute(element, "lang")))
        {
            ApplyEncoding(bytes);
        }

        var align = GetAttribute(element, "align");
        if (!string.IsNullOrWhiteSpace(align))
        {
            var alignValue = align.ToLowerInvariant() switch
            {
                "center" => (byte)1,
                "right" => (byte)2,
                _ => (byte)0
            };
            bytes.AddRange(new byte[] { 27, 97, alignValue });
        }

        // Absent or unrecognised values such as "yes" parse to null, so no byte is written and
        // whatever an earlier element set is left in place.
        var em = ParseBoolLike(GetAttribute(element, "em"));
        if (em is not null)
        {
            bytes.AddRange(new byte[] { 27, 69, (byte)(em.Value ? 1 : 0) });
        }

        var ul = ParseBoolLike(GetAttribute(element, "ul"));
        if (ul is not null)
        {
            bytes.AddRange(new byte[] { 27, 45, (byte)(ul.Value ? 1 : 0) });
        }

        var reverse = ParseBoolLike(GetAttribute(element, "reverse"));
        if (reverse is not null)
        {
            bytes.AddRange(new byte[] { 29, 66, (byte)(reverse.Value ? 1 : 0) });
        }

        var font = GetAttribute(element, "font");
        if (!string.IsNullOrWhiteSpace(font))
        {
            // Only font_b selects 1. Any other non-blank name selects 0.
            var fontValue = (byte)(font.Equals("font_b", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            bytes.AddRange(new byte[] { 27, 77, fontValue });
        }

        // The size byte is always written, so a text element without width or height resets the
        // size to byte 0. For example, width 2 and height 3 give (1 << 4) | 2 = 18. Values outside
        // 1..8 are clamped, and non-numeric ones become 1.
        var width = ParseIntSafe(GetAttribute(element, "width"), 1);
        var height = ParseIntSafe(GetAttribute(element, "height"), 1);
        width = Math.Clamp(width, 1, 8);
        height = Math.Clamp(height, 1, 8);
        bytes.AddRange(new byte[] { 29, 33, (byte)(((width - 1) << 4) | (height - 1)) });
    }

    private static void AppendFeed(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics)
    {
        ReportUnsupportedAttributes(element, diagnostics, FeedAttributes);
        // -1 marks a missing or unparseable line attribute. line="3" writes three line feeds and
        // line="300" is capped at 255. A bare feed element writes one, while line="0" or a feed
        // carrying only unit writes none from this branch.
        var lines = ParseIntSafe(GetAttribute(element, "line"), -1);
        if (lines > 0)
        {
            lines = Math.Min(lines, 255);
            for (var i = 0; i < lines; i++)
            {
                bytes.Add(10);
            }
        }
        else if (lines == -1 && !element.HasAttributes)
        {
            bytes.Add(10);
        }

        // unit is written as one further command after any line feeds, with its value capped at
        // 255.
        var unit = ParseIntSafe(GetAttribute(element, "unit"), 0);
        if (unit > 0)
        {
            bytes.AddRange(new byte[] { 27, 74, (byte)Math.Min(unit, 255) });
        }
    }

    private static void AppendHorizontalLine(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics)
    {
        ReportUnsupportedAttributes(element, diagnostics, HorizontalLineAttributes);
        // The dash count is the span divided by 8, held between 8 and 64. The defaults 0 and 512
        // give 64, x1=0 with x2=100 gives 12, and a reversed span gives 8.
        var x1 = ParseIntSafe(GetAttribute(element, "x1"), 0);
        var x2 = ParseIntSafe(GetAttribute(element, "x2"), 512);
        var dashes = Math.Max(8, Math.Min(64, (x2 - x1) / 8));
        var line = new string('-', dashes);
        bytes.AddRange(EscPosEncoding.GetBytes(line));
        bytes.Add(10);
    }


    /// <summary>
    /// The drawer bytes go into the stream in document order and are also recorded, so
    /// EposPrintService can log them without sending them again. Blank drawer and time values are
    /// recorded under the labels drawer_1 and legacy_55_121, while the command builder receives the
    /// empty drawer string as is.
    /// </summary>
    private static void AppendPulse(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics, List<EscPosPulseCommand> pulseCommands)
    {
        ReportUnsupportedAttributes(element, diagnostics, PulseAttributes);
        var drawer = (GetAttribute(element, "drawer") ?? string.Empty).ToLowerInvariant();
        var time = (GetAttribute(element, "time") ?? string.Empty).ToLowerInvariant();
        var command = CashDrawerEscPosCommands.BuildOpenDrawerCommand(drawer);

        bytes.AddRange(command);
        pulseCommands.Add(new EscPosPulseCommand
        {
            Bytes = command,
            Drawer = string.IsNullOrWhiteSpace(drawer) ? "drawer_1" : drawer,
            Time = string.IsNullOrWhiteSpace(time) ? "legacy_55_121" : time,
            Path = GetElementPath(element)
        });
    }

    private static void AppendBarcode(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics)
    {
        ReportUnsupportedAttributes(element, diagnostics, BarcodeAttributes);
        var rawData = element.Value ?? string.Empty;
        var cleanData = Regex.Replace(rawData, @"\s+", string.Empty);
        // Whitespace has already been stripped, so data made only of spaces also ends up here and
        // writes nothing.
        if (string.IsNullOrWhiteSpace(cleanData))
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = "Código de barras ignorado porque no contiene datos.",
                PrintedFallbackText = false
            });
            return;
        }

        var align = GetAttribute(element, "align");
        if (!string.IsNullOrWhiteSpace(align))
        {
            var alignValue = align.ToLowerInvariant() switch
            {
                "center" => (byte)1,
                "right" => (byte)2,
                _ => (byte)0
            };
            bytes.AddRange(new byte[] { 27, 97, alignValue });
        }

        var typeRaw = (GetAttribute(element, "type") ?? string.Empty).ToLowerInvariant();
        // A missing or unlisted type maps to 0, and the barcode is then skipped with a diagnostic.
        var typeValue = typeRaw switch
        {
            "upc_a" => (byte)65,
            "upc_e" => (byte)66,
            "ean13" or "jan13" => (byte)67,
            "ean8" or "jan8" => (byte)68,
            "code39" => (byte)69,
            "itf" => (byte)70,
            "codabar" => (byte)71,
            "code93" => (byte)72,
            "code128" => (byte)73,
            _ => (byte)0
        };
        if (typeValue == 0)
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = $"Tipo de código de barras no soportado por la conversión actual: '{typeRaw}'.",
                PrintedFallbackText = false
            });
            return;
        }

        cleanData = NormalizeBarcodeData(typeRaw, cleanData);
        if (string.IsNullOrWhiteSpace(cleanData))
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = $"Código de barras '{typeRaw}' ignorado porque los datos no cumplen el formato mínimo esperado.",
                PrintedFallbackText = false
            });
            return;
        }

        // A missing or unrecognised hri value falls back to the same byte as "below".
        var hriRaw = (GetAttribute(element, "hri") ?? string.Empty).ToLowerInvariant();
        var hriValue = hriRaw switch
        {
            "none" => (byte)0,
            "above" => (byte)1,
            "below" => (byte)2,
            "both" => (byte)3,
            _ => (byte)2
        };

        // Width goes through NormalizeBarcodeModuleWidth. Height defaults to 96 and is clamped to
        // 1..255 so that it fits in one byte.
        var requestedWidth = ParseIntSafe(GetAttribute(element, "width"), 0);
        var height = ParseIntSafe(GetAttribute(element, "height"), 96);
        var moduleWidth = NormalizeBarcodeModuleWidth(requestedWidth);
        height = Math.Clamp(height, 1, 255);

        // HRI + Height/Width
        bytes.AddRange(new byte[] { 29, 72, hriValue });
        bytes.AddRange(new byte[] { 29, 119, (byte)moduleWidth });
        bytes.AddRange(new byte[] { 29, 104, (byte)height });

        // The length travels in a single byte, so data longer than 255 bytes is rejected.
        // Encoding.ASCII replaces non-ASCII characters with '?'.
        var dataBytes = Encoding.ASCII.GetBytes(cleanData);
        if (dataBytes.Length == 0 || dataBytes.Length > 255)
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = $"Código de barras '{typeRaw}' ignorado porque su longitud ESC/POS es inválida: {dataBytes.Length}.",
                PrintedFallbackText = false
            });
            return;
        }

        // Written as type byte, length byte and data, then a line feed.
        bytes.AddRange(new byte[] { 29, 107, typeValue, (byte)dataBytes.Length });
        bytes.AddRange(dataBytes);
        bytes.Add(10);
    }

    /// <summary>
    /// Maps the requested width into 2..5: missing, 0, 1, 2 and 3 give 2; 4 gives 3; 6 and above
    /// give 5.
    /// </summary>
    private static int NormalizeBarcodeModuleWidth(int requestedWidth)
    {
        if (requestedWidth <= 0)
        {
            return 2;
        }

        if (requestedWidth <= 2)
        {
            return 2;
        }

        return Math.Clamp(requestedWidth - 1, 2, 5);
    }

    /// <summary>
    /// For the UPC and EAN types, only digits are kept and the result is cut to a fixed length.
    /// Other types pass through with just whitespace removed.
    /// </summary>
    private static string NormalizeBarcodeData(string type, string data)
    {
        var cleanData = Regex.Replace(data ?? string.Empty, @"\s+", string.Empty);
        switch ((type ?? string.Empty).ToLowerInvariant())
        {
            case "upc_a":
                cleanData = Regex.Replace(cleanData, @"\D", string.Empty);
                // 11 or more digits keep the first 11. Fewer give an empty string, which makes the
                // caller skip the barcode.
                return cleanData.Length >= 11 ? cleanData[..11] : string.Empty;
            case "upc_e":
                cleanData = Regex.Replace(cleanData, @"\D", string.Empty);
                // Same cut as UPC-A, but fewer than 11 digits are passed on unchanged.
                return cleanData.Length >= 11 ? cleanData[..11] : cleanData;
            case "ean13":
            case "jan13":
                cleanData = Regex.Replace(cleanData, @"\D", string.Empty);
                // 4006381333931 keeps 400638133393, exactly 12 digits pass as they are, and
                // anything shorter becomes empty.
                if (cleanData.Length >= 13)
                {
                    return cleanData[..12];
                }

                return cleanData.Length == 12 ? cleanData : string.Empty;
            case "ean8":
            case "jan8":
                cleanData = Regex.Replace(cleanData, @"\D", string.Empty);
                // The same pattern with 8 and 7: 96385074 keeps 9638507, exactly 7 digits pass,
                // and fewer become empty.
                if (cleanData.Length >= 8)
                {
                    return cleanData[..7];
                }

                return cleanData.Length == 7 ? cleanData : string.Empty;
            default:
                return cleanData;
        }
    }


    /// <summary>
    /// Each validation failure below adds a diagnostic and returns without writing any image bytes.
    /// </summary>
    private static void AppendImage(List<byte> bytes, XElement element, List<EposConversionDiagnostic> diagnostics)
    {
        ReportUnsupportedAttributes(element, diagnostics, ImageAttributes);

        var width = ParseIntSafe(GetAttribute(element, "width"), 0);
        var height = ParseIntSafe(GetAttribute(element, "height"), 0);
        // The upper bound keeps height within the two-byte field of the header written below.
        if (width <= 0 || height <= 0 || width > ushort.MaxValue || height > ushort.MaxValue)
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = "Imagen ignorada porque width/height no son válidos.",
                PrintedFallbackText = false
            });
            return;
        }

        var dataText = Regex.Replace(element.Value ?? string.Empty, @"\s+", string.Empty);
        if (string.IsNullOrWhiteSpace(dataText))
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = "Imagen ignorada porque no contiene datos base64.",
                PrintedFallbackText = false
            });
            return;
        }

        byte[] imageBytes;
        try
        {
            // Any decoding error is caught, so malformed base64 becomes a diagnostic instead of
            // aborting the whole conversion.
            imageBytes = System.Convert.FromBase64String(dataText);
        }
        catch
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = "Imagen ignorada porque los datos base64 no son válidos.",
                PrintedFallbackText = false
            });
            return;
        }

        // Width 10 and height 300 give 2 bytes per row and 600 expected bytes. The header then
        // carries 2, 0 for the row width and 44, 1 for the height.
        var bytesPerRow = (width + 7) / 8;
        var expectedLength = bytesPerRow * height;
        if (imageBytes.Length < expectedLength)
        {
            diagnostics.Add(new EposConversionDiagnostic
            {
                Command = element.Name.LocalName,
                Path = GetElementPath(element),
                Reason = $"Imagen ignorada porque contiene {imageBytes.Length} bytes y se esperaban al menos {expectedLength}.",
                PrintedFallbackText = false
            });
            return;
        }

        // Extra trailing bytes are dropped so the data length matches the header exactly.
        if (imageBytes.Length > expectedLength)
        {
            Array.Resize(ref imageBytes, expectedLength);
        }

        // GS v 0 m xL xH yL yH d1...dk
        bytes.AddRange(new byte[] { 29, 118, 48, 0,
            (byte)(bytesPerRow & 0xFF), (byte)(bytesPerRow >> 8 & 0xFF),
            (byte)(height & 0xFF), (byte)(height >> 8 & 0xFF) });
        bytes.AddRange(imageBytes);
        bytes.Add(10);
    }

    private static void ReportUnsupportedAttributes(XElement element, List<EposConversionDiagnostic> diagnostics, IEnumerable<string>? supportedAttributes = null)
    {
        // The static HashSets arrive as ISet and keep their case-insensitive comparer. A null set
        // becomes empty, so every attribute is reported.
        var supported = supportedAttributes as ISet<string> ?? new HashSet<string>(supportedAttributes ?? [], StringComparer.OrdinalIgnoreCase);
        // Names that differ only in case collapse into one entry, so each unrecognised name is
        // listed once.
        var unsupported = element.Attributes()
            .Select(x => x.Name.LocalName)
            .Where(x => !supported.Contains(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (unsupported.Length == 0)
        {
            return;
        }

        diagnostics.Add(new EposConversionDiagnostic
        {
            Command = element.Name.LocalName,
            Path = GetElementPath(element),
            Reason = "Atributos ePOS no interpretados por la conversión actual: " + string.Join(", ", unsupported) + ".",
            PrintedFallbackText = false
        });
    }

    private static string GetElementPath(XElement element)
    {
        // Builds a 1-based path from the document root, counting only earlier siblings with the
        // same name. The second text element under epos-print yields /epos-print[1]/text[2], and
        // any wrapper elements above epos-print appear in the path too.
        return "/" + string.Join("/", element.AncestorsAndSelf().Reverse().Select(current =>
        {
            var siblingIndex = current.Parent is null
                ? 1
                : current.Parent.Elements(current.Name).TakeWhile(x => x != current).Count() + 1;
            return $"{current.Name.LocalName}[{siblingIndex}]";
        }));
    }

    private static string NormalizeText(string value)
    {
        // CRLF is replaced before a lone CR, so a Windows line break becomes one LF rather than
        // two. Curly quotes become ASCII quotes.
        return value
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('’', '\'')
            .Replace('‘', '\'')
            .Replace('“', '"')
            .Replace('”', '"');
    }

    private static string? GetAttribute(XElement element, string name)
    {
        // Matches the local name case-insensitively and ignores the namespace. The first match
        // wins, and null means the attribute is absent.
        return element.Attributes().FirstOrDefault(x => x.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
    }

    private static bool? ParseBoolLike(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only 1, 0, true and false count, the words in any case. Surrounding spaces, as in " 1",
        // make the value unrecognised.
        if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    private static int ParseIntSafe(string? value, int defaultValue)
    {
        // Null, blank and non-numeric input all yield defaultValue.
        return int.TryParse(value, out var parsed) ? parsed : defaultValue;
    }
}
