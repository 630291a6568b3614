/*
 * Event data carrying one normalized weight string for WeightReceived subscribers.
 */
namespace BrileVik.Windows.Services;

public sealed class ScaleWeightEventArgs : EventArgs
{
    public ScaleWeightEventArgs(string weight)
    {
        Weight = weight;
    }

    public string Weight { get; }
}
