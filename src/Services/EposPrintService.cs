using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using BrileVik.Windows.Models;

namespace BrileVik.Windows.Services;

public sealed class EposPrintService
{
    /// <summary>
    /// Malformed XML throws from the converter before anything is sent. Blank XML is rejected here
    /// because it converts to zero bytes.
    /// </summary>
    public async Task<EposTransportResult> SendAsync(
        EposPrintRequest request,
        string defaultEscPosPrinter,
        CancellationToken cancellationToken = default)
    {
        // Checked here as well as in SendRawEscPosAsync, so an empty address fails before the XML
        // is parsed at all.
        if (string.IsNullOrWhiteSpace(request.address))
            throw new InvalidOperationException("La dirección de impresión está vacía.");

        var conversion = EscPosXmlConverter.ConvertWithDiagnostics(request.request);
        var escPos = conversion.Bytes;
        // Bytes is empty only for blank request XML, because any document that parses gets the
        // converter's opening sequence written first.
        if (escPos.Length == 0)
            throw new InvalidOperationException("No hay datos ESC/POS para enviar a la impresora.");

        // request.timeout is passed straight through, and only the network transport uses it.
        var transportResult = await SendRawEscPosAsync(
            request.address,
            escPos,
            defaultEscPosPrinter,
            request.timeout,
            spoolerDocumentName: "BRIMEDOR TPV ESC/POS",
            cancellationToken);

        // Set after sending because every transport builds its result with an empty printjobid. An
        // explicit request.printJobId wins over a printjobid query parameter in the address.
        transportResult.printjobid = ResolvePrintJobId(request);

        // The pulse bytes are already embedded in escPos by the converter, so here they are only
        // logged; sending them separately would put the drawer bytes on the wire twice.
        if (conversion.HasPulseCommands)
        {
            DiagnosticLogService.Info(
                "EPOS",
                "Pulso de cajón incluido en el XML ePOS; no se reenvía aparte",
                new
                {
                    request.address,
                    count = conversion.PulseCommands.Count,
                    pulses = conversion.PulseCommands
                        .Select(p => new { p.Path, p.Drawer, p.Time, Bytes = BitConverter.ToString(p.Bytes) })
                        .ToArray()
                });
        }

        // Warnings are appended even though the job went out, so a caller reading raw sees both
        // the route taken and what the converter skipped.
        transportResult.raw = AppendConversionDiagnostics(
            transportResult.raw,
            conversion);

        return transportResult;
    }

    /// <summary>
    /// Entry point for bytes that are already ESC/POS. timeoutMs only affects the TCP path, and
    /// spoolerDocumentName only reaches the USB path; Bluetooth ignores both.
    /// </summary>
    public async Task<EposTransportResult> SendRawEscPosAsync(
        string address,
        byte[] escPosBytes,
        string defaultEscPosPrinter,
        int timeoutMs = 15000,
        string spoolerDocumentName = "BRIMEDOR TPV ESC/POS",
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException("La dirección ESC/POS está vacía.");

        if (escPosBytes is null || escPosBytes.Length == 0)
            throw new InvalidOperationException("No hay datos ESC/POS para enviar.");

        DiagnosticLogService.Info(
            "EPOS",
            "SendRawEscPosAsync",
            new
            {
                address,
                bytes = escPosBytes.Length,
                hasDefaultPrinter = !string.IsNullOrWhiteSpace(defaultEscPosPrinter),
                timeoutMs
            });

        if (TryParseNativeAddress(address, out var nativeTransport))
        {
            DiagnosticLogService.Info(
                "EPOS",
                "Transporte nativo detectado",
                new { address, nativeTransport });

            return await SendRawNativeEscPosAsync(
                address,
                escPosBytes,
                defaultEscPosPrinter,
                nativeTransport,
                spoolerDocumentName,
                cancellationToken);
        }

        DiagnosticLogService.Info(
            "EPOS",
            "Transporte red detectado",
            new { address });

        return await SendRawNetworkEscPosAsync(address, escPosBytes, timeoutMs, cancellationToken);
    }

    private static async Task<EposTransportResult> SendRawNativeEscPosAsync(
        string address,
        byte[] escPosBytes,
        string defaultEscPosPrinter,
        string nativeTransport,
        string spoolerDocumentName,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // For USB, the address only selects this branch. The target printer is
        // defaultEscPosPrinter resolved against the installed Windows printers, and the bytes go
        // to it under spoolerDocumentName.
        if (nativeTransport == "usb")
        {
            DiagnosticLogService.Info(
                "EPOS",
                "Envío nativo USB",
                new
                {
                    address,
                    configuredPrinter = defaultEscPosPrinter,
                    bytes = escPosBytes.Length
                });

            var printerName = ResolveWindowsPrinterName(defaultEscPosPrinter);
            WindowsRawPrinterService.SendBytesToPrinter(printerName, escPosBytes, spoolerDocumentName);
            // On every transport, httpStatus carries the number of bytes sent rather than an HTTP
            // code.
            return new EposTransportResult
            {
                success = true,
                code = "OK",
                status = 2,
                battery = 0,
                printjobid = string.Empty,
                raw = $"ESC/POS enviado por USB a la impresora Windows '{printerName}'.",
                httpStatus = escPosBytes.Length
            };
        }

        if (nativeTransport == "bluetooth")
        {
            DiagnosticLogService.Info(
                "EPOS",
                "Envío nativo Bluetooth",
                new
                {
                    address,
                    bytes = escPosBytes.Length
                });

            var bluetoothTarget = ExtractNativeTarget(address);
            await SendBluetoothMacEscPosAsync(bluetoothTarget, escPosBytes, cancellationToken);

            return new EposTransportResult
            {
                success = true,
                code = "OK",
                status = 2,
                battery = 0,
                printjobid = string.Empty,
                raw = string.IsNullOrWhiteSpace(bluetoothTarget)
                    ? "ESC/POS enviado por Bluetooth."
                    : $"ESC/POS enviado por Bluetooth al dispositivo '{bluetoothTarget}'.",
                httpStatus = escPosBytes.Length
            };
        }

        throw new InvalidOperationException($"Transporte nativo no soportado: '{nativeTransport}'.");
    }

    /// <summary>
    /// The result is built only after SendTcpEscPosAsync returns, so any connect, write or
    /// cancellation failure propagates as an exception instead.
    /// </summary>
    private static async Task<EposTransportResult> SendRawNetworkEscPosAsync(
        string address,
        byte[] escPosBytes,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Port precedence: an explicit :port in the host part first, then a port= query parameter,
        // then 9100.
        var (host, port) = ResolveNetworkEndpoint(address);
        DiagnosticLogService.Info(
            "EPOS",
            "Envío TCP ESC/POS",
            new
            {
                address,
                host,
                port,
                bytes = escPosBytes.Length,
                timeoutMs
            });

        await SendTcpEscPosAsync(host, port, escPosBytes, timeoutMs, cancellationToken);
        return new EposTransportResult
        {
            success = true,
            code = "OK",
            status = 2,
            battery = 0,
            printjobid = string.Empty,
            raw = $"ESC/POS enviado por red a {host}:{port}.",
            httpStatus = escPosBytes.Length
        };
    }

    private static bool TryParseNativeAddress(string? address, out string transport)
    {
        transport = string.Empty;
        if (string.IsNullOrWhiteSpace(address))
            return false;

        var normalized = address.Trim();
        if (normalized.StartsWith("usb://", StringComparison.OrdinalIgnoreCase))
        {
            transport = "usb";
            return true;
        }

        if (normalized.StartsWith("bt://", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("bluetooth://", StringComparison.OrdinalIgnoreCase))
        {
            transport = "bluetooth";
            return true;
        }

        if (normalized.StartsWith("native://", StringComparison.OrdinalIgnoreCase))
        {
            var remainder = normalized["native://".Length..];
            var cutIndex = remainder.IndexOfAny(new[] { '/', '?', '#' });
            var candidate = (cutIndex >= 0 ? remainder[..cutIndex] : remainder).Trim();

            if (candidate.Equals("usb", StringComparison.OrdinalIgnoreCase))
            {
                transport = "usb";
                return true;
            }

            if (candidate.Equals("bt", StringComparison.OrdinalIgnoreCase) ||
                candidate.Equals("bluetooth", StringComparison.OrdinalIgnoreCase))
            {
                transport = "bluetooth";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The timeout bounds only the connect, through connectCts. The writes and pauses afterwards
    /// observe just the caller's token.
    /// </summary>
    private static async Task SendTcpEscPosAsync(
        string host,
        int port,
        byte[] escPosBytes,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException("La impresora de red no tiene host/IP.");

        // 15000 becomes 16000, and 0 or a negative value becomes 15000.
        timeoutMs = NormalizeTimeoutMs(timeoutMs);

        using var tcpClient = new TcpClient();
        // Disabling Nagle batching sends each chunk as soon as it is written instead of coalescing
        // it with the next.
        tcpClient.NoDelay = true;
        tcpClient.SendTimeout = timeoutMs;
        tcpClient.ReceiveTimeout = timeoutMs;

        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connectCts.CancelAfter(timeoutMs);

        // If connectCts fires first, ConnectAsync ends with an OperationCanceledException rather
        // than a socket error.
        await tcpClient.ConnectAsync(host, port, connectCts.Token);
        using var stream = tcpClient.GetStream();

        const int chunkSize = 1024;
        // Writes in 1024-byte chunks, each followed by a flush and a 10 ms pause. For example,
        // 2500 bytes go out as 1024, 1024 and 452.
        for (var offset = 0; offset < escPosBytes.Length; offset += chunkSize)
        {
            var count = Math.Min(chunkSize, escPosBytes.Length - offset);
            await stream.WriteAsync(escPosBytes.AsMemory(offset, count), cancellationToken);
            await stream.FlushAsync(cancellationToken);
            await Task.Delay(10, cancellationToken);
        }

        // A final pause runs before the using declarations dispose the stream and client, so the
        // connection is not closed the instant the last write returns.
        await Task.Delay(150, cancellationToken);
        DiagnosticLogService.Info(
            "EPOS",
            "TCP ESC/POS enviado",
            new
            {
                host,
                port,
                bytes = escPosBytes.Length
            });
    }

    /// <summary>
    /// Each COMException from a Windows Bluetooth call is rethrown as InvalidOperationException
    /// naming the failed step and its HRESULT. Cancellation and any other exception type pass
    /// through unwrapped.
    /// </summary>
    private static async Task SendBluetoothMacEscPosAsync(
        string? bluetoothTarget,
        byte[] escPosBytes,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bluetoothTarget))
            throw new InvalidOperationException("La dirección MAC Bluetooth está vacía.");

        // A malformed address throws here, before any Bluetooth call is made.
        var deviceAddress = ParseBluetoothAddress(bluetoothTarget);
        BluetoothDevice? device;
        try
        {
            device = await BluetoothDevice.FromBluetoothAddressAsync(deviceAddress);
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(
                $"Falló BluetoothDevice.FromBluetoothAddressAsync para '{bluetoothTarget}'. HRESULT=0x{ex.HResult:X8}. {ex.Message}", ex);
        }

        if (device is null)
            throw new InvalidOperationException($"No se encontró el dispositivo Bluetooth '{bluetoothTarget}' en Windows.");

        // The device and its RFCOMM service hold native handles, released when the job ends.
        using var deviceHandle = device;

        RfcommDeviceService? service = null;
        try
        {
            // Tries the SerialPort service first, with an uncached query, so the device is asked
            // directly instead of reusing earlier discovery results.
            var result = await device.GetRfcommServicesForIdAsync(
                RfcommServiceId.SerialPort,
                BluetoothCacheMode.Uncached).AsTask(cancellationToken);
            service = result.Services.FirstOrDefault();
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(
                $"Falló GetRfcommServicesForIdAsync(SerialPort) para '{bluetoothTarget}'. HRESULT=0x{ex.HResult:X8}. {ex.Message}", ex);
        }

        // If no SerialPort service was listed, this falls back to the first RFCOMM service of any
        // kind.
        if (service is null)
        {
            try
            {
                var fallback = await device.GetRfcommServicesAsync(BluetoothCacheMode.Uncached)
                    .AsTask(cancellationToken);
                service = fallback.Services.FirstOrDefault();
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(
                    $"Falló GetRfcommServicesAsync para '{bluetoothTarget}'. HRESULT=0x{ex.HResult:X8}. {ex.Message}", ex);
            }
        }

        if (service is null)
            throw new InvalidOperationException($"El dispositivo Bluetooth '{bluetoothTarget}' no expone ningún servicio RFCOMM utilizable.");

        using var serviceHandle = service;

        try
        {
            using var socket = new StreamSocket();
            await socket.ConnectAsync(
                service.ConnectionHostName,
                service.ConnectionServiceName,
                SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication).AsTask(cancellationToken);

            using var writer = new DataWriter(socket.OutputStream);
            // 200 bytes go out as 96, 96 and 8, and each chunk is stored to the socket before a 30
            // ms pause.
            const int chunkSize = 96;

            for (var offset = 0; offset < escPosBytes.Length; offset += chunkSize)
            {
                var count = Math.Min(chunkSize, escPosBytes.Length - offset);
                var chunk = new byte[count];
                System.Buffer.BlockCopy(escPosBytes, offset, chunk, 0, count);
                writer.WriteBytes(chunk);
                await writer.StoreAsync().AsTask(cancellationToken);
                await Task.Delay(30, cancellationToken);
            }

            // DetachStream stops the writer's disposal from closing the socket's output stream.
            // The 700 ms wait then runs before the socket itself is disposed at the end of the try
            // block.
            writer.DetachStream();
            await Task.Delay(700, cancellationToken);
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(
                $"Falló ConnectAsync/StoreAsync contra '{bluetoothTarget}'. HRESULT=0x{ex.HResult:X8}. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Accepts colon, dash, dot or space separators: AA-BB-CC-DD-EE-FF becomes AABBCCDDEEFF, which
    /// is read as hex into the 48-bit value 0xAABBCCDDEEFF.
    /// </summary>
    private static ulong ParseBluetoothAddress(string bluetoothTarget)
    {
        var normalized = bluetoothTarget
            .Trim()
            .Replace(":", string.Empty)
            .Replace("-", string.Empty)
            .Replace(".", string.Empty)
            .Replace(" ", string.Empty);

        if (normalized.Length != 12 || !Regex.IsMatch(normalized, "^[0-9A-Fa-f]{12}$"))
            throw new InvalidOperationException($"La dirección MAC Bluetooth no es válida: '{bluetoothTarget}'.");

        return Convert.ToUInt64(normalized, 16);
    }

    private static (string Host, int Port) ResolveNetworkEndpoint(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new InvalidOperationException("La dirección de red está vacía.");

        var trimmed = address.Trim();
        // Read from the full address before the query is cut off below; it only replaces the 9100
        // default.
        var fromQuery = TryParseQueryIntParameter(trimmed, "port");

        var remainder = trimmed;
        var schemeEnd = remainder.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd >= 0)
        {
            remainder = remainder[(schemeEnd + 3)..];
        }
        else if (remainder.StartsWith("//", StringComparison.Ordinal))
        {
            remainder = remainder[2..];
        }

        var end = remainder.IndexOfAny(new[] { '/', '?', '#' });
        if (end >= 0)
            remainder = remainder[..end];

        remainder = remainder.Trim();
        if (string.IsNullOrWhiteSpace(remainder))
            throw new InvalidOperationException("No se pudo extraer el host/IP de la impresora de red.");

        string host;
        var port = fromQuery ?? 9100;

        // For bracketed IPv6, the host is the text inside the brackets, and a missing ']' throws.
        if (remainder.StartsWith("[", StringComparison.Ordinal))
        {
            var closingBracket = remainder.IndexOf(']');
            if (closingBracket <= 0)
                throw new InvalidOperationException($"La dirección IPv6 no es válida: '{address}'.");

            host = remainder[1..closingBracket];
            if (closingBracket + 1 < remainder.Length && remainder[closingBracket + 1] == ':')
            {
                var portText = remainder[(closingBracket + 2)..];
                // A non-numeric or non-positive port after the bracket is ignored, leaving the
                // query or default port.
                if (int.TryParse(portText, out var parsedPort) && parsedPort > 0)
                    port = parsedPort;
            }
        }
        else if (remainder.Count(ch => ch == ':') == 1)
        {
            var colon = remainder.LastIndexOf(':');
            var hostPart = remainder[..colon];
            var portPart = remainder[(colon + 1)..];
            if (int.TryParse(portPart, out var parsedPort) && parsedPort > 0)
            {
                host = hostPart;
                port = parsedPort;
            }
            else
            {
                host = remainder;
            }
        }
        else
        {
            host = remainder;
        }

        host = host.Trim();
        if (string.IsNullOrWhiteSpace(host))
            throw new InvalidOperationException($"No se pudo resolver el host/IP de la impresora de red desde '{address}'.");

        return (host, port);
    }

    /// <summary>
    /// Zero, negative or non-numeric values count as absent and return null.
    /// </summary>
    private static int? TryParseQueryIntParameter(string rawAddress, string parameterName)
    {
        var rawValue = ExtractQueryParameter(rawAddress, parameterName);
        return int.TryParse(rawValue, out var value) && value > 0 ? value : null;
    }

    private static string ExtractNativeTarget(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return string.Empty;

        var normalized = address.Trim();
        var separator = normalized.IndexOf("://", StringComparison.Ordinal);
        if (separator < 0)
            return string.Empty;

        var scheme = normalized[..separator];
        var remainder = normalized[(separator + 3)..];

        if (scheme.Equals("native", StringComparison.OrdinalIgnoreCase))
        {
            var slash = remainder.IndexOf('/');
            if (slash >= 0 && slash < remainder.Length - 1)
                remainder = remainder[(slash + 1)..];
        }

        var end = remainder.IndexOfAny(new[] { '?', '#', '/' });
        var candidate = end >= 0 ? remainder[..end] : remainder;
        return Uri.UnescapeDataString(candidate ?? string.Empty).Trim();
    }

    private static string ResolvePrintJobId(EposPrintRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.printJobId))
            return request.printJobId.Trim();

        // Returns an empty string when the address carries no printjobid parameter.
        return ExtractQueryParameter(request.address, "printjobid");
    }

    /// <summary>
    /// Seven warnings produce " Avisos conversión ePOS: 7. ", then the first five samples joined by
    /// " | ", then a trailing " | ...". Each sample is labelled by its element path, or by its
    /// command name when the path is blank.
    /// </summary>
    private static string AppendConversionDiagnostics(string rawDescription, EscPosConversionResult conversion)
    {
        if (!conversion.HasDiagnostics)
            return rawDescription;

        var samples = conversion.Diagnostics
            .Take(5)
            .Select(x => string.IsNullOrWhiteSpace(x.Path)
                ? $"{x.Command}: {x.Reason}"
                : $"{x.Path}: {x.Reason}");

        var suffix =
            $" Avisos conversión ePOS: {conversion.Diagnostics.Count}. " +
            string.Join(" | ", samples);

        if (conversion.Diagnostics.Count > 5)
            suffix += " | ...";

        return rawDescription + suffix;
    }

    /// <summary>
    /// Only the first '?' starts the query. Keys match case-insensitively and the first matching
    /// pair wins. A key with no '=' yields an empty string, and values are percent-decoded, so
    /// printjobid=A%20B gives "A B".
    /// </summary>
    private static string ExtractQueryParameter(string rawAddress, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(rawAddress) || string.IsNullOrWhiteSpace(parameterName))
            return string.Empty;

        var queryStart = rawAddress.IndexOf('?', StringComparison.Ordinal);
        if (queryStart < 0 || queryStart >= rawAddress.Length - 1)
            return string.Empty;

        var pairs = rawAddress[(queryStart + 1)..]
            .Split('&', StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            var separator = pair.IndexOf('=');
            var key = separator >= 0 ? pair[..separator] : pair;
            if (!key.Equals(parameterName, StringComparison.OrdinalIgnoreCase))
                continue;

            var value = separator >= 0 ? pair[(separator + 1)..] : string.Empty;
            return Uri.UnescapeDataString(value);
        }

        return string.Empty;
    }

    /// <summary>
    /// A positive value gets one extra second: 5000 becomes 6000. A non-positive value becomes a
    /// flat 15000 with no second added.
    /// </summary>
    private static int NormalizeTimeoutMs(int timeoutMs)
    {
        if (timeoutMs <= 0)
            return 15000;

        return timeoutMs + 1000;
    }

    private static string ResolveWindowsPrinterName(string? configuredPrinter)
        => WindowsRawPrinterService.ResolveInstalledPrinterName(configuredPrinter, "impresión ESC/POS USB");
}
