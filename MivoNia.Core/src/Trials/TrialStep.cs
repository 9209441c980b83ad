namespace MivoNia.Core.Trials;

/// <summary>
/// Шаг программы испытаний: уровень нагрузки, способ выхода на него, выдержка и проверки.
/// Хранится в программе и в описании испытания (JSON).
/// </summary>
/// <remarks>
/// The defaults match those of a built-in step: a steady check, both transient quantities, a
/// 10-minute table interval and the hold counted after settling.
/// </remarks>
public sealed class TrialStep
{
    /// <summary>Раздел программы, который открывает этот шаг; <c>null</c> — шаг продолжает раздел.</summary>
    public string? Section { get; set; }

    public string Caption { get; set; } = string.Empty;

    /// <summary>Уровень в единицах <see cref="LevelUnit"/>.</summary>
    public double Level { get; set; }

    public LevelUnit LevelUnit { get; set; }

    /// <summary>cos φ шага; <c>null</c> — как у программы.</summary>
    public PowerFactorSpec? PowerFactor { get; set; }

    public StepApproach Approach { get; set; }

    /// <summary>Оценивать переход на каждой промежуточной ступени.</summary>
    public bool EvaluateEachStep { get; set; }

    public HoldMode Hold { get; set; } = HoldMode.TimeAfterSettled;

    /// <summary>Выдержка, с.</summary>
    public double HoldS { get; set; }

    /// <summary>Предел ожидания установления, с.</summary>
    public double SettleLimitS { get; set; } = 120;

    public StepChecks Checks { get; set; } = StepChecks.Steady;

    public TransientQuantities Transient { get; set; } = TransientQuantities.Both;

    /// <summary>Интервал табличной записи, мин.</summary>
    public double TableIntervalMin { get; set; } = 10;

    /// <summary>Шаг выполняется только с нормами этого метода оценки; <c>null</c> — с любыми.</summary>
    public TransientMethod? OnlyWithMethod { get; set; }

    /// <summary>Ключ пункта по выбору, с которым выполняется шаг; <c>null</c> — всегда.</summary>
    public string? Option { get; set; }

    public TrialStep Clone()
    {
        var clone = (TrialStep)MemberwiseClone();
        clone.PowerFactor = PowerFactor?.Clone();
        return clone;
    }

    /// <summary>
    /// Мощность уровня, кВт. Проценты — от номинальной мощности (у источника постоянного тока
    /// номинальная мощность пропорциональна номинальному току), с поправкой — ещё и на
    /// <paramref name="alpha"/>, от тока ограничения — через ток уровня.
    /// </summary>
    public double LevelKw(GensetPassport passport, double alpha) => LevelUnit switch
    {
        LevelUnit.Kilowatt => Level,
        LevelUnit.RatedCorrected => passport.RatedPowerKw * alpha * Level / 100.0,
        LevelUnit.CurrentLimitPercent => passport.RatedPowerKw
            * DcLoad.LevelPercent(passport, (passport.CurrentLimitA ?? 0) * Level / 100.0) / 100.0,
        _ => passport.RatedPowerKw * Level / 100.0,
    };
}
