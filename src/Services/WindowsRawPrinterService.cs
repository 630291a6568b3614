/*
 * Resolves a Windows printer name and sends raw bytes to it through the winspool spooler API.
 * ResolveInstalledPrinterName returns a configured printer only if it is installed, matched
 * case-insensitively, and otherwise falls back to the Windows default printer. SendBytesToPrinter
 * opens the printer, then starts a document, starts a page and writes all bytes. Each stage that
 * succeeded is closed in reverse order by nested finally blocks, even when a later step throws.
 * Every failure surfaces as an InvalidOperationException, with the Win32 error code where the
 * spooler supplies one.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace BrileVik.Windows.Services;

internal static class WindowsRawPrinterService
{
    /// <summary>
    /// Sequential Unicode layout mirrors the native DOC_INFO_1, whose fields are three wide-string
    /// pointers; field order must stay as declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pDocName;

        /// <summary>
        /// Left null in SendBytesToPrinter, so output goes to the printer rather than to a file.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pOutputFile;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pDataType;
    }

    /// <summary>
    /// SetLastError = true lets Marshal.GetLastWin32Error return the failure code after these
    /// calls.
    /// </summary>
    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string src, out IntPtr hPrinter, IntPtr pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] ref DOC_INFO_1 di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr hPrinter);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

    public static string ResolveInstalledPrinterName(string? configuredPrinter, string contextDescription)
    {
        DiagnosticLogService.Info("WindowsPrinter", "Resolviendo impresora Windows", new
        {
            configuredPrinter,
            contextDescription
        });

        // Null becomes empty and surrounding spaces are dropped, so whitespace-only input counts
        // as not configured.
        var normalizedConfigured = (configuredPrinter ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(normalizedConfigured))
        {
            foreach (string installed in PrinterSettings.InstalledPrinters)
            {
                // Returns the installed spelling, so a configured "pos-80" yields "POS-80" when
                // Windows lists it that way.
                if (string.Equals(installed, normalizedConfigured, StringComparison.OrdinalIgnoreCase))
                {
                    return installed;
                }
            }

            // A configured printer that is not installed throws rather than falling back to the
            // default.
            throw new InvalidOperationException(
                $"La impresora configurada para {contextDescription} no está instalada en Windows: '{normalizedConfigured}'.");
        }

        // A new PrinterSettings starts with the default printer's name; an empty name means no
        // default exists.
        var settings = new PrinterSettings();
        if (!string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            DiagnosticLogService.Info("WindowsPrinter", "Usando impresora predeterminada Windows", new
            {
                printerName = settings.PrinterName
            });

            return settings.PrinterName;
        }

        throw new InvalidOperationException(
            "No hay impresora seleccionada para " + contextDescription + " ni una impresora predeterminada en Windows.");
    }

    public static void SendBytesToPrinter(string printerName, byte[] bytes, string documentName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new InvalidOperationException("La impresora Windows está vacía.");
        }

        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidOperationException("No hay datos RAW para enviar a la impresora.");
        }

        DiagnosticLogService.Info("WindowsPrinter", "Enviando RAW a impresora Windows", new
        {
            printerName,
            bytes = bytes.Length,
            documentName
        });

        // A zero handle is treated as a failure even when the call reports success.
        if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero) || hPrinter == IntPtr.Zero)
        {
            int error = Marshal.GetLastWin32Error();
            throw new InvalidOperationException(
                $"No se pudo abrir la impresora Windows '{printerName}'. Código Win32: {error}.");
        }

        try
        {
            // The "RAW" data type makes the spooler pass the bytes to the device without driver
            // rendering.
            DOC_INFO_1 documentInfo = new()
            {
                pDocName = documentName,
                pDataType = "RAW"
            };

            // Level 1 tells the spooler that the structure passed is a DOC_INFO_1.
            if (!StartDocPrinter(hPrinter, 1, ref documentInfo))
            {
                int error = Marshal.GetLastWin32Error();
                throw new InvalidOperationException(
                    $"No se pudo iniciar el documento RAW en '{printerName}'. Código Win32: {error}.");
            }

            // Each try begins only after its Start call succeeded, so End is called only for
            // stages that actually began.
            try
            {
                if (!StartPagePrinter(hPrinter))
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new InvalidOperationException(
                        $"No se pudo iniciar la página RAW en '{printerName}'. Código Win32: {error}.");
                }

                try
                {
                    // A short write counts as a failure even if the call returns true; writing 100
                    // of 120 bytes throws with "100/120".
                    if (!WritePrinter(hPrinter, bytes, bytes.Length, out int written) || written != bytes.Length)
                    {
                        int error = Marshal.GetLastWin32Error();
                        throw new InvalidOperationException(
                            $"No se pudieron enviar todos los bytes RAW a '{printerName}'. Enviados: {written}/{bytes.Length}. Código Win32: {error}.");
                    }

                    DiagnosticLogService.Info("WindowsPrinter", "RAW enviado a impresora Windows", new
                    {
                        printerName,
                        bytes = bytes.Length
                    });
                }
                finally
                {
                    // Return values of the End and Close calls are ignored, so an exception
                    // already in flight is not replaced.
                    EndPagePrinter(hPrinter);
                }
            }
            finally
            {
                EndDocPrinter(hPrinter);
            }
        }
        finally
        {
            // Releases the handle from OpenPrinter on every path after the open succeeded.
            ClosePrinter(hPrinter);
        }
    }
}
