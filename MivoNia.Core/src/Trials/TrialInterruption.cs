namespace MivoNia.Core.Trials;

/// <summary>
/// Условия прерывания испытания: аварийные границы напряжения и частоты, выдержки и действие
/// при сорванном эпизоде.
/// </summary>
/// <remarks>
/// The defaults are the ones the program editor offers for a new program.
/// </remarks>
public sealed class TrialInterruption
{
    /// <summary>Порог «нет напряжения», % U ном.</summary>
    public double VoltageLossPercent { get; set; } = 50;

    /// <summary>Нет напряжения дольше, с.</summary>
    public double VoltageLossS { get; set; } = 1;

    /// <summary>Нижняя аварийная граница напряжения, % U ном.</summary>
    public double VoltageLowPercent { get; set; } = 70;

    /// <summary>Верхняя аварийная граница напряжения, % U ном.</summary>
    public double VoltageHighPercent { get; set; } = 130;

    /// <summary>Нижняя аварийная граница частоты, % f ном.</summary>
    public double FrequencyLowPercent { get; set; } = 85;

    /// <summary>Верхняя аварийная граница частоты, % f ном.</summary>
    public double FrequencyHighPercent { get; set; } = 115;

    /// <summary>Вне границ дольше, с.</summary>
    public double DeviationS { get; set; } = 3;

    /// <summary>Нет связи дольше, с.</summary>
    public double LinkLossS { get; set; } = 10;

    /// <summary>Компенсация; <c>null</c> — по настройке группы.</summary>
    public bool? Compensation { get; set; }

    /// <summary>Действие при сорванном эпизоде.</summary>
    public DropoutEpisode Dropout { get; set; }

    /// <summary>
    /// All members are value types, so the copy shares no state with the original.
    /// </summary>
    public TrialInterruption Clone() => (TrialInterruption)MemberwiseClone();

    /// <summary>
    /// Копия, в которой нечисловые и отрицательные границы и выдержки заменены значениями по
    /// умолчанию — так неразобранное поле редактора не отключает проверку.
    /// </summary>
    public TrialInterruption Normalized()
    {
        var defaults = new TrialInterruption();
        static double Valid(double value, double fallback) => double.IsFinite(value) && value >= 0 ? value : fallback;
        TrialInterruption result = Clone();
        result.VoltageLossPercent = Valid(VoltageLossPercent, defaults.VoltageLossPercent);
        result.VoltageLossS = Valid(VoltageLossS, defaults.VoltageLossS);
        result.VoltageLowPercent = Valid(VoltageLowPercent, defaults.VoltageLowPercent);
        result.VoltageHighPercent = Valid(VoltageHighPercent, defaults.VoltageHighPercent);
        result.FrequencyLowPercent = Valid(FrequencyLowPercent, defaults.FrequencyLowPercent);
        result.FrequencyHighPercent = Valid(FrequencyHighPercent, defaults.FrequencyHighPercent);
        result.DeviationS = Valid(DeviationS, defaults.DeviationS);
        result.LinkLossS = Valid(LinkLossS, defaults.LinkLossS);
        return result;
    }
}
