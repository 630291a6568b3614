/*
 * Holds what EscPosXmlConverter produces: the finished ESC/POS byte array, warnings about input it
 * skipped or only partly handled, and a record of each drawer pulse already written into those
 * bytes. EposPrintService reads HasPulseCommands to decide whether to log pulses and
 * HasDiagnostics to decide whether to append warnings to its result text.
 */
namespace BrileVik.Windows.Services;

internal sealed class EscPosConversionResult
{
    public EscPosConversionResult(
        byte[] bytes,
        IReadOnlyList<EposConversionDiagnostic> diagnostics,
        IReadOnlyList<EscPosPulseCommand> pulseCommands)
    {
        Bytes = bytes;
        Diagnostics = diagnostics;
        PulseCommands = pulseCommands;
    }

    public byte[] Bytes { get; }
    public IReadOnlyList<EposConversionDiagnostic> Diagnostics { get; }
    public IReadOnlyList<EscPosPulseCommand> PulseCommands { get; }
    public bool HasDiagnostics => Diagnostics.Count > 0;
    public bool HasPulseCommands => PulseCommands.Count > 0;
}

internal sealed class EscPosPulseCommand
{
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
    public string Drawer { get; init; } = string.Empty;
    public string Time { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
}

internal sealed class EposConversionDiagnostic
{
    public string Command { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Set true only by the unsupported-command fallback, when it printed the element's inner text.
    /// </summary>
    public bool PrintedFallbackText { get; init; }
}
