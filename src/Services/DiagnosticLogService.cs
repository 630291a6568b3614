using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrileVik.Windows.Services;

/// <summary>
/// Appends one line per call (UTC time, level, area, message, data as JSON and, for errors, the
/// exception's text) to a daily file in the application data folder. Thread-safe; a failure while
/// logging is swallowed so it never reaches the caller.
/// </summary>
public static class DiagnosticLogService
{
    private static readonly object SyncRoot = new();

    // Accents and quotes stay readable in the file.
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string CurrentLogFile => Path.Combine(AppSettingsStore.AppDataFolder, $"tpv-{DateTime.UtcNow:yyyyMMdd}.log");

    public static void Info(string area, string message, object? data = null)
    {
        Write("INFO", area, message, data, null);
    }

    public static void Warn(string area, string message, object? data = null)
    {
        Write("WARN", area, message, data, null);
    }

    public static void Error(string area, string message, Exception? ex, object? data = null)
    {
        Write("ERROR", area, message, data, ex);
    }

    private static void Write(string level, string area, string message, object? data, Exception? ex)
    {
        try
        {
            var line = new StringBuilder($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [{level}] [{area}] {message}");
            if (data is not null)
            {
                line.Append(' ').Append(JsonSerializer.Serialize(data, JsonOptions));
            }

            // The exception text is written as a JSON string, so its line breaks stay on this line.
            if (ex is not null)
            {
                line.Append(' ').Append(JsonSerializer.Serialize(ex.ToString(), JsonOptions));
            }

            lock (SyncRoot)
            {
                Directory.CreateDirectory(AppSettingsStore.AppDataFolder);
                File.AppendAllText(CurrentLogFile, line.AppendLine().ToString());
            }
        }
        catch
        {
        }
    }
}
