using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>
/// Цель разряда — постоянная точка: ток (А) или мощность (кВт).
/// </summary>
public readonly record struct DischargeTarget(bool ConstantPower, double Value)
{
    /// <summary>
    /// NaN marks the quantity this target does not fix. NaN passes through arithmetic and fails
    /// every comparison, so test it with double.IsFinite, not against zero.
    /// </summary>
    public double CurrentA => ConstantPower ? double.NaN : Value;
    /// <summary>
    /// NaN in constant-current mode, for the same reason as CurrentA.
    /// </summary>
    public double PowerKw => ConstantPower ? Value : double.NaN;

    /// <summary>«25,0 А» или «500,00 кВт».</summary>
    public string Text => ConstantPower ? $"{TextFormat.Number(Value, 2)} кВт" : $"{TextFormat.Number(Value, 1)} А";

    /// <summary>Единица значения.</summary>
    public string Unit => ConstantPower ? "кВт" : "А";

    /// <summary>Измеренное значение в единице цели: ток, А, или мощность, кВт (P прибора, иначе U·I).</summary>
    public double Measured(TrialSample sample) => ConstantPower
        ? (double.IsFinite(sample.P) ? sample.P : sample.Udc * sample.Idc / 1000)
        : sample.Idc;

    /// <summary>
    /// Factories do not check the value. Zero, negative or NaN pass through, and GroupKw turns them
    /// into 0.
    /// </summary>
    public static DischargeTarget Current(double amps) => new(false, amps);
    /// <summary>
    /// The value is in kW, not W.
    /// </summary>
    public static DischargeTarget Power(double kw) => new(true, kw);
}

/// <summary>
/// Load figures from the passport. For example, 100 А·ч over 10 h gives a mode current of 10 A, and
/// Level at 50 % gives 5 A. GroupKw treats the group as a fixed resistance, so power goes with the
/// square of voltage. For example, 500 kW at 400 V becomes 500·200²/400² = 125 kW at a 200 V step,
/// and 25 A at 400 V becomes 200²·25/400/1000 = 2.5 kW.
/// </summary>
public static class BatteryLoad
{
    /// <summary>Ток режима, А: номинальная ёмкость к длительности разряда.</summary>
    public static double ModeCurrentA(GensetPassport passport) =>
        passport.DischargeHours > 0 && double.IsFinite(passport.RatedCapacityAh)
            ? passport.RatedCapacityAh / passport.DischargeHours : 0;

    /// <summary>Мощность режима, кВт — мощность на элемент × число элементов.</summary>
    public static double ModePowerKw(GensetPassport passport) =>
        (passport.PowerPerCellW ?? 0) * passport.CellCount / 1000;

    /// <summary>
    /// Мощность режима, кВт: при постоянной мощности — табличная, при постоянном токе —
    /// число элементов × напряжение элемента × ток режима.
    /// </summary>
    public static double ModeKw(GensetPassport passport) => passport.DischargeMode == DischargeMode.ConstantPower
        ? ModePowerKw(passport)
        : passport.CellCount * passport.CellVoltageV * ModeCurrentA(passport) / 1000;

    /// <summary>Цель на заданном проценте режима.</summary>
    public static DischargeTarget Level(GensetPassport passport, double percent) =>
        passport.DischargeMode == DischargeMode.ConstantPower
            ? DischargeTarget.Power(ModePowerKw(passport) * percent / 100)
            : DischargeTarget.Current(ModeCurrentA(passport) * percent / 100);

    /// <summary>
    /// Цель режима автономии из паспорта; null, если автономия или её значение не заданы.
    /// </summary>
    public static DischargeTarget? Autonomy(GensetPassport passport)
    {
        // `is not > 0` also matches null, so a missing, zero or negative autonomy gives no target.
        if (passport.AutonomyMinutes is not > 0) return null;
        // The autonomy value is read only for the passport's own mode. A value given for the other
        // mode is ignored, so ForStep then returns null for an autonomy step.
        return passport.DischargeMode == DischargeMode.ConstantPower
            ? passport.AutonomyPowerKw is > 0 and double mode ? DischargeTarget.Power(mode) : null
            : passport.AutonomyCurrentA is > 0 and double amps ? DischargeTarget.Current(amps) : null;
    }

    /// <summary>
    /// Цель разряда шага: для проверки автономии — режим автономии,
    /// иначе уровень режима в процентах.
    /// </summary>
    public static DischargeTarget? ForStep(GensetPassport passport, TrialStep step, double levelPercent) =>
        step.Checks.HasFlag(StepChecks.Autonomy)
            ? Autonomy(passport)
            : Level(passport, levelPercent);

    /// <summary>
    /// Мощность группы, кВт, пересчитанная к напряжению шага; 0 при неположительных
    /// напряжениях или значении цели.
    /// </summary>
    public static double GroupKw(DischargeTarget target, double voltageV, double stepVoltageV) =>
        !(voltageV > 0) || !(stepVoltageV > 0) || !double.IsFinite(target.Value) || target.Value <= 0
            ? 0
            : target.ConstantPower
                ? stepVoltageV * stepVoltageV * target.Value / (voltageV * voltageV)
                : stepVoltageV * stepVoltageV * target.Value / voltageV / 1000;

    /// <summary>Ток, необходимый для мощности при напряжении группы.</summary>
    public static double CurrentA(double kw, double voltageV, double stepVoltageV) =>
        !(stepVoltageV > 0) ? 0 : kw * 1000 * voltageV / (stepVoltageV * stepVoltageV);
}

/// <summary>
/// Конечное напряжение элемента, при котором батарея считается разряженной, и его источник.
/// </summary>
public sealed record CellLimit(double VoltageV, string? Source)
{
    /// <summary>Запас приближения к границе, В.</summary>
    public const double ApproachMarginV = 0.100;

    /// <summary>Граница из паспорта; без типа батареи — по РД 34 или по ГОСТ (на 0,2 В ниже).</summary>
    public static CellLimit For(GensetPassport passport) => passport.BatteryKind != BatteryKind.None
        ? new CellLimit(passport.EndCellVoltageV, null)
        : passport.CorrectionMethod == BatteryCorrection.Rd34
            ? new CellLimit(passport.EndCellVoltageV, "РД 34.50.502-91, 4.5.7")
            : new CellLimit(passport.EndCellVoltageV - 0.2, "ГОСТ Р МЭК 60896-11-2015, 14.6");

    /// <summary>
    /// A null Source means the battery type is set in the passport, and its end voltage is used as
    /// given.
    /// </summary>
    public string Text => $"{TextFormat.Fixed(VoltageV, 2)} В ({Source ?? "по инструкции изготовителя"})";
}

/// <summary>
/// Итоги разряда батареи для протокола.
/// </summary>
public sealed record DischargeStats
{
    /// <summary>Шаг проверки автономии (<see cref="StepChecks.Autonomy"/>): набор — <see cref="Target"/>.</summary>
    public bool Autonomy { get; init; }

    /// <summary>Грузка шага: постоянная мощность (кВт) или постоянный ток (А) — из паспорта.</summary>
    public DischargeMode Mode { get; init; }

    /// <summary>Грузка режима, кВт или А по <see cref="Mode"/>.</summary>
    public double Target { get; init; }

    /// <summary>
    /// In seconds, on the same time base as EndS.
    /// </summary>
    public double StartS { get; init; }
    public double EndS { get; init; }

    /// <summary>Чем кончился разряд.</summary>
    public DischargeEnd End { get; init; }

    /// <summary>Номер элемента, достигшего границы.</summary>
    public int? EndCell { get; init; }

    /// <summary>Напряжение минимального элемента на остановке, В/элем.</summary>
    public double? EndCellV { get; init; }

    /// <summary>Примечание к остановке.</summary>
    public string? EndNote { get; init; }

    /// <summary>Разряд дошёл до остановки или до границы элемента.</summary>
    [JsonIgnore]
    public bool ReachedEnd => End is DischargeEnd.EndVoltage or DischargeEnd.Cell;

    /// <summary>Напряжение на остановке, В.</summary>
    public double EndVoltageV { get; init; } = double.NaN;

    /// <summary>Напряжение разомкнутой цепи, В.</summary>
    public double OpenCircuitV { get; init; } = double.NaN;

    /// <summary>
    /// NaN means the value was not obtained. Check with double.IsFinite before showing it.
    /// </summary>
    public double InitialV { get; init; } = double.NaN;
    public double FinalV { get; init; } = double.NaN;

    /// <summary>Минимальное напряжение за разряд, В.</summary>
    public double MinV { get; init; } = double.NaN;

    /// <summary>
    /// NaN until set, like the other averages.
    /// </summary>
    public double MeanCurrentA { get; init; } = double.NaN;
    public double MeanPowerKw { get; init; } = double.NaN;

    /// <summary>Отклонение набора от цели, %: среднее и максимальное.</summary>
    public double MeanDeviationPercent { get; init; } = double.NaN;
    /// <summary>
    /// Pair of MeanDeviationPercent, NaN when no deviation was computed.
    /// </summary>
    public double MaxDeviationPercent { get; init; } = double.NaN;

    /// <summary>Ёмкость разряда, А·ч.</summary>
    public double CapacityAh { get; init; } = double.NaN;

    /// <summary>Энергия разряда, кВт·ч.</summary>
    public double EnergyKwh { get; init; } = double.NaN;

    /// <summary>Температура электролита, °C — null, если не измерена.</summary>
    public double? TemperatureC { get; init; }

    /// <summary>Опорная температура коррекции, °C.</summary>
    public double ReferenceC { get; init; }

    /// <summary>Температурный коэффициент коррекции.</summary>
    public double Lambda { get; init; }

    /// <summary>Метод температурной коррекции.</summary>
    public BatteryCorrection CorrectionMethod { get; init; }

    /// <summary>Проведена ли температурная коррекция.</summary>
    [JsonIgnore]
    public bool Corrected => TemperatureC.HasValue && Lambda > 0;

    /// <summary>Ёмкость, приведённая к опорной температуре, А·ч.</summary>
    public double? CorrectedAh { get; init; }

    /// <summary>Длительность, приведённая к опорной температуре, с.</summary>
    public double? CorrectedS { get; init; }

    /// <summary>Ёмкость относительно номинальной, %.</summary>
    public double? CapacityPercent { get; init; }

    /// <summary>
    /// Derived, so it is not serialized and is rebuilt from StartS and EndS after loading.
    /// </summary>
    [JsonIgnore]
    public double DurationS => EndS - StartS;

    /// <summary>
    /// Any mode other than ConstantPower is shown as a current, for example "25,0 А".
    /// </summary>
    [JsonIgnore]
    public string TargetText => (Mode == DischargeMode.ConstantPower
        ? DischargeTarget.Power(Target) : DischargeTarget.Current(Target)).Text;
}
