namespace BrileVik.Windows.Models;

/// <summary>
/// What the login window saves between starts. ScaleDataBits is 8 unless the user chose 7.
/// </summary>
public sealed class SavedLoginSettings
{
    public string ServerUrl { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string DefaultEscPosPrinter { get; set; } = string.Empty;

    public bool EnableScale { get; set; }

    public string ScalePortName { get; set; } = string.Empty;

    public int ScaleDataBits { get; set; } = 8;

    public bool ScaleUseTpv0TypeAProtocol { get; set; }
}
