namespace MivoNia.Core.Archive;

/// <summary>Одна точка тренда: время предвычисленной минуты и её min/avg/max.</summary>
public readonly record struct TrendPoint(DateTimeOffset Time, float Min, float Avg, float Max)
{
    /// <summary>
    /// A NaN average marks a minute with no value for the channel.
    /// </summary>
    public bool HasValue => !float.IsNaN(Avg);
}
