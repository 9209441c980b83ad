namespace MivoNia.Core.Trials;

/// <summary>
/// Ein stationärer Stand: Lastwert in Prozent, Zeitpunkt in Sekunden und die
/// zugehörigen Kennwerte.
/// </summary>
public sealed record SteadyPoint(double LevelPercent, double TimeS, SteadyStats Stats)
{
    /// <summary>Ob die Last bei diesem Stand abgeschaltet ist.</summary>
    public bool LoadOff { get; init; }
}
