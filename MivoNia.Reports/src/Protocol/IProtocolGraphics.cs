using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

/// <summary>
/// Renders the report's chart images. Sizes are given in centimetres; the
/// optional charts default to no image.
/// </summary>
public interface IProtocolGraphics
{
    byte[] Brand(double heightCm);
    byte[] Transition(TransitionChartData data, double widthCm, double heightCm);
    byte[] Trend(TrendChartData data, double widthCm, double heightCm);
    /// <summary>
    /// These optional charts default to null, so a renderer that overrides none of them produces no
    /// image, and callers must handle a null result.
    /// </summary>
    byte[] Envelope(EnvelopeChartData data, double widthCm, double heightCm) => null;
    byte[] Characteristic(CharacteristicChartData data, double widthCm, double heightCm) => null;
    byte[] EngineStart(StartChartData data, double widthCm, double heightCm) => null;
    byte[] Discharge(DischargeChartData data, double widthCm, double heightCm) => null;
}

/// <summary>
/// Going by the suffixes, StartS is in seconds and EndVoltageV is in volts. All three members must
/// be set at construction.
/// </summary>
public sealed record DischargeChartData
{
    public required IReadOnlyList<TrialSample> Samples { get; init; }
    public required double StartS { get; init; }
    public required double EndVoltageV { get; init; }
}

/// <summary>
/// The declared norm envelope for the Norm tab, together with the
/// (time from the transition start, value) points charted on the same axes.
/// <see cref="Title"/> names the class and its design point.
/// </summary>
public sealed record EnvelopeChartData
{
    public required string Title { get; init; }
    public required NormEnvelope Envelope { get; init; }

    /// <summary>
    /// (time, value) pairs on the same charted axes as the envelope.
    /// </summary>
    public required IReadOnlyList<(double TimeS, double Value)> Points { get; init; }

    /// <summary>
    /// True for a directly measured curve.
    /// </summary>
    public bool Direct { get; init; }
}

/// <summary>
/// The voltage-vs-current characteristic: the measured points, optionally drawn
/// against a declared band.
/// </summary>
public sealed record CharacteristicChartData
{
    public required string Title { get; init; }
    public required IReadOnlyList<(double CurrentA, double VoltageV)> Points { get; init; }
    public double SetpointV { get; init; }
    public double RatedCurrentA { get; init; }
    /// <summary>
    /// Null means there is no declared band; otherwise the pair holds the lower and upper limit.
    /// </summary>
    public (double Low, double High)? Band { get; init; }        // band envelope
}

/// <summary>
/// One engine-start recording for the overlay chart: the samples, the start
/// instant, the profile end, the disturbance level of each overlaid run and
/// the current setpoint.
/// </summary>
public sealed record StartChartData
{
    public required string Title { get; init; }
    public required IReadOnlyList<TrialSample> Samples { get; init; }
    public required double StartS { get; init; }
    /// <summary>
    /// This member is not required, so an unset profile end reads 0.0, the same as an explicit
    /// zero.
    /// </summary>
    public double ProfileEndS { get; init; }
    /// <summary>Disturbance levels (A) per overlaid run, in the same order as
    /// the runs — a fault-free run reads 0.0 A.</summary>
    public IReadOnlyList<double> Levels { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Like Levels, an unset setpoint is an empty list rather than null, so it can be iterated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<(double TimeS, double CurrentA)> Setpoint { get; init; } = Array.Empty<(double, double)>();
}
