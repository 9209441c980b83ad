namespace MivoNia.Core.Model;

/// <summary>Поправочные коэффициенты номиналов ступеней ввода по видам нагрузки.</summary>
/// <param name="R">Множитель номинала активных ступеней.</param>
/// <param name="L">Множитель номинала индуктивных ступеней.</param>
/// <param name="C">Множитель номинала ёмкостных ступеней.</param>
/// <param name="RInL">Доля активной мощности в индуктивной ступени.</param>
/// <param name="RInC">Доля активной мощности в ёмкостной ступени.</param>
public sealed record InputCoefficients(double R = 1, double L = 1, double C = 1, double RInL = 0, double RInC = 0)
{
    /// <summary>
    /// These are the bounds for the R, L and C multipliers (0.5 to 1.5) and for the RInL and RInC
    /// parts (up to 0.5).
    /// </summary>
    public const double MinimumFactor = 0.5;
    public const double MaximumFactor = 1.5;
    public const double MaximumPart = 0.5;

    /// <summary>Коэффициенты без поправок.</summary>
    public static InputCoefficients Default { get; } = new(1, 1, 1, 0, 0);

    /// <summary>
    /// Record equality compares all five values, so only exactly 1, 1, 1, 0, 0 counts as default.
    /// </summary>
    public bool IsDefault => this == Default;

    /// <summary>Активная (Вт) и реактивная (вар) мощность ступени с поправками.</summary>
    public (long ActiveW, long ReactiveVar) Powers(LoadKind kind, long nominal)
    {
        switch (kind)
        {
            case LoadKind.Inductive:
                // For a 10000 var step with L = 1.1 and RInL = 0.05, this gives 550 W and 11000
                // var.
                var inductive = nominal * L;
                return ((long)Math.Round(inductive * RInL), (long)Math.Round(inductive));
            case LoadKind.Capacitive:
                var capacitive = nominal * C;
                // The magnitude is rounded before negation, so the capacitive reactive power is
                // negative while its active part stays positive.
                return ((long)Math.Round(capacitive * RInC), -(long)Math.Round(capacitive));
            default:
                // Active steps, and any kind not listed, carry no reactive power.
                return ((long)Math.Round(nominal * R), 0);
        }
    }
}
