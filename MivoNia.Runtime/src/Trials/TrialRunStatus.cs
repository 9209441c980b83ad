namespace MivoNia.Runtime.Trials;

/// <summary>Положение рабочей сессии оболочки во времени.</summary>
public enum TrialRunStatus
{
    /// <summary>
    /// Running is value zero, so an unset status reads as Running.
    /// </summary>
    Running,
    Finished,
}
