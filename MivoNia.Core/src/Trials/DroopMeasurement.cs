namespace MivoNia.Core.Trials;

/// <summary>
/// Where a permanent droop was read off the chart (5.11.2): full-load frequency before
/// the load drops and no-load frequency some time after it.
/// </summary>
/// <param name="FullLoadF">Frequency at full load (just before the drop).</param>
/// <param name="NoLoadF">Frequency at no load (some time after the drop).</param>
/// <param name="FullStepIndex">The step where the load was full (the last stabilized point
/// of a load increase) — its power goes into the report.</param>
/// <param name="FullStepCaption">Its caption.</param>
/// <param name="LoadOff">True when the load-off (emergency-stop toggle) point was used — an
/// actual shutdown, not a controlled reduction to zero.</param>
public sealed record DroopMeasurement(double FullLoadF, double NoLoadF,
    int FullStepIndex, string FullStepCaption, bool LoadOff = false);
