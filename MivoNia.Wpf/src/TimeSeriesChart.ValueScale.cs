namespace MivoNia.Wpf.Controls;

public sealed partial class TimeSeriesChart
{
    /// <summary>
    /// The value scale was set by the user (Ctrl+wheel, Ctrl+drag, middle drag or a box selection)
    /// and no longer follows the data. A double-click returns it to the data range.
    /// </summary>
    public bool IsValueScaleManual => manualRange is not null;
}
