namespace MivoNia.Core.Trials;

/// <summary>
/// The values of a stability trial the decision is made from: each axis reduced to its mean
/// and each axis' largest deviation from that mean.
/// </summary>
public sealed record StabilityStats(
   double MeanP,
   double MeanPowerFactor,
   double MeanF,
   double MaxPowerDeviation,
   double MaxPowerFactorDeviation,
   double MaxFrequencyDeviation);
