using System.Text.Json;
using BrileVik.Windows.Models;

namespace BrileVik.Windows.Services;

/// <summary>
/// Keeps the login settings as a JSON file in the application data folder, beside the WebView2
/// profile and the daily logs. The password is stored too, because the auto-login needs it.
/// </summary>
public sealed class AppSettingsStore
{
    public static readonly string AppDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRIMEDOR TPV Online");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _settingsFile = Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// Returns the defaults when nothing has been saved yet.
    /// </summary>
    public async Task<SavedLoginSettings> LoadAsync()
    {
        if (!File.Exists(_settingsFile))
        {
            return new SavedLoginSettings();
        }

        using var stream = File.OpenRead(_settingsFile);
        return await JsonSerializer.DeserializeAsync<SavedLoginSettings>(stream, JsonOptions) ?? new SavedLoginSettings();
    }

    public async Task SaveAsync(SavedLoginSettings settings)
    {
        Directory.CreateDirectory(AppDataFolder);
        using var stream = File.Create(_settingsFile);
        await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
    }
}
