/*
 * Holds scale connection settings, which are fixed once object initialization sets them.
 */
namespace BrileVik.Windows.Services;

public sealed class ScaleSettings
{
    public bool Enabled { get; init; }
    public string PortName { get; init; } = string.Empty;
    public int DataBits { get; init; } = 8;
    public bool UseTpv0TypeAProtocol { get; init; }
}
