using MivoNia.Core.Trials;

namespace MivoNia.Presentation.Trials;

/// <summary>
/// Текст описаний ступеней программы в операторских полях.
/// </summary>
public static class TrialProgramText
{
    /// <summary>
    /// Уровень ступени в одной строке.
    /// </summary>
    /// <param name="step">Ступень.</param>
    /// <returns>Текст уровня.</returns>
    public static string Level(TrialStep step)
    {
        // Autonomy is tested before battery control, so a step with both flags reads "from
        // passport". Neither battery branch appends the power factor.
        if (step.Checks.HasFlag(StepChecks.Autonomy))
        {
            return "из паспорта";
        }

        if (step.Checks.HasFlag(StepChecks.Discharge))
        {
            // Battery control shows the level as a percent of mode, whatever LevelUnit says.
            return $"{TrialText.Number(step.Level, 3)} % режима";
        }

        string text = step.LevelUnit switch
        {
            LevelUnit.Kilowatt => $"{TrialText.Number(step.Level, 3)} кВт",
            LevelUnit.RatedCorrected => $"{TrialText.Number(step.Level, 3)} % с поправкой",
            LevelUnit.CurrentLimitPercent => $"{TrialText.Number(step.Level, 3)} % тока ограничения",
            _ => $"{TrialText.Number(step.Level, 3)} %",
        };

        // The power factor suffix appears only when the step sets one. A null PowerFactor leaves
        // the bare level.
        return text + (step.PowerFactor is { } power ? ", cos φ " + PowerFactor(power) : string.Empty);
    }

    /// <summary>
    /// Строка уровня в панели выполнения: для проверки автономии — пояснение, что нагрузка и время идут по паспорту изготовителя.
    /// </summary>
    /// <param name="step">Ступень.</param>
    /// <param name="level">Текст уровня.</param>
    /// <returns>Строка для панели выполнения.</returns>
    public static string StepLevel(TrialStep step, string level)
    {
        // Engine start wins over both battery flags here. It keeps the caller's level text and
        // only appends the profile note.
        if (step.Checks.HasFlag(StepChecks.EngineStart))
        {
            return $"{level} · запуск по профилю паспорта";
        }

        // For battery control the caller's text is ignored, and step.Level is reprinted with
        // precision 1 instead of the 3 used in Level.
        return step.Checks.HasFlag(StepChecks.Autonomy)
            ? "нагрузка и время — из паспорта"
            : step.Checks.HasFlag(StepChecks.Discharge)
                ? $"{TrialText.Number(step.Level, 1)} % режима разряда"
                : level;
    }

    /// <summary>
    /// Коэффициент мощности: «1», «номинальный (инд.)» или «0,950 (C)» с характером нагрузки.
    /// </summary>
    /// <param name="spec">Режим коэффициента мощности ступени.</param>
    /// <returns>Текст.</returns>
    public static string PowerFactor(PowerFactorSpec spec) => spec.Mode switch
    {
        MivoNia.Core.Trials.PowerFactorMode.Rated => "номинальный (инд.)",
        MivoNia.Core.Trials.PowerFactorMode.Custom => TrialText.Number(spec.Value, 3) + " " + (spec.Character == MivoNia.Core.Model.LoadKind.Capacitive ? "(C)" : "(L)"),
        _ => "1",
    };

    /// <summary>
    /// Способ изменения нагрузки: авто, скачком или ступенями изготовителя.
    /// </summary>
    /// <param name="step">Ступень.</param>
    /// <returns>Текст.</returns>
    public static string Approach(TrialStep step)
    {
        // Either battery flag overrides Approach and EvaluateEachStep.
        if (IsBattery(step))
        {
            return "по напряжению батареи";
        }

        string text = step.Approach switch
        {
            StepApproach.Jump => "скачком",
            StepApproach.ManufacturerSteps => step.EvaluateEachStep ? "ступенями, каждая — переход" : "ступенями изготовителя",
            _ => step.EvaluateEachStep ? "авто, каждая ступень — переход" : "авто",
        };
        return text;
    }

    /// <summary>
    /// Удержание ступени: до установления, установление + этап или длительность.
    /// </summary>
    /// <param name="step">Ступень.</param>
    /// <returns>Текст.</returns>
    public static string Hold(TrialStep step)
    {
        // Here battery control is tested before autonomy, the reverse of Level. With both flags
        // set, Hold reads "to final voltage".
        if (step.Checks.HasFlag(StepChecks.Discharge))
        {
            return "до конечного напряжения";
        }

        if (step.Checks.HasFlag(StepChecks.Autonomy))
        {
            return "время автономии из паспорта";
        }

        // Only UntilSettled reads SettleLimitS; every other mode shows HoldS.
        return step.Hold switch
        {
            HoldMode.UntilSettled => "до установления (≤ " + Duration(step.SettleLimitS) + ")",
            HoldMode.TimeAfterSettled => Duration(step.HoldS) + " после установления",
            _ => Duration(step.HoldS),
        };
    }

    /// <summary>
    /// Флаги проверок ступени: переходный, таблица, пересчёт мощности, ГТУ, ограничение тока, запуск двигателя.
    /// </summary>
    /// <param name="step">Ступень.</param>
    /// <returns>Список флагов или тире.</returns>
    public static string Checks(TrialStep step)
    {
        // Flags are listed in this fixed order regardless of bit order; no flags gives a dash.
        List<string> flags = [];
        if (step.Checks.HasFlag(StepChecks.Transient))
        {
            flags.Add(step.Transient switch { TransientQuantities.Voltage => "переход U", TransientQuantities.Frequency => "переход f", _ => "переход" });
        }

        if (step.Checks.HasFlag(StepChecks.Discharge))
        {
            flags.Add("контрольный разряд");
        }

        if (step.Checks.HasFlag(StepChecks.Autonomy))
        {
            flags.Add("проверка автономии");
        }

        if (step.Checks.HasFlag(StepChecks.Steady))
        {
            flags.Add("установившийся");
        }

        if (step.Checks.HasFlag(StepChecks.Table))
        {
            // An interval of zero or less means the table follows the step duration.
            flags.Add(step.TableIntervalMin > 0 ? "таблица " + TrialText.Number(step.TableIntervalMin, 3) + " мин" : "таблица по длительности");
        }

        if (step.Checks.HasFlag(StepChecks.PowerCorrection))
        {
            flags.Add("мощность с пересчётом");
        }

        if (step.Checks.HasFlag(StepChecks.TurbineStability))
        {
            flags.Add("стабильность ГТУ");
        }

        if (step.Checks.HasFlag(StepChecks.CurrentLimit))
        {
            flags.Add("ограничение тока");
        }

        if (step.Checks.HasFlag(StepChecks.EngineStart))
        {
            flags.Add("запуск двигателя");
        }

        return flags.Count == 0 ? "—" : string.Join(", ", flags);
    }

    /// <summary>
    /// Ступень батарейной проверки: контрольный разряд или автономия.
    /// </summary>
    /// <param name="step">Ступень.</param>
    /// <returns>true — ветви привязаны к напряжению батареи.</returns>
    private static bool IsBattery(TrialStep step) => (step.Checks & (StepChecks.Discharge | StepChecks.Autonomy)) != 0;

    /// <summary>
    /// Длительность: секунды до двух минут, минуты до двух часов, иначе часы.
    /// </summary>
    /// <param name="seconds">Длительность, с.</param>
    /// <returns>Текст.</returns>
    public static string Duration(double seconds)
    {
        // NaN, infinity, zero and negative durations all read as "0 с".
        if (!double.IsFinite(seconds) || seconds <= 0)
        {
            return "0 с";
        }

        // Below 120 s the text stays in seconds, so 90 gives "90 с".
        if (seconds < 120)
        {
            return $"{TrialText.Number(seconds, 3)} с";
        }

        double minutes = seconds / 60.0;
        // The switch to hours is at 7200 s: 300 s gives "5 мин", 7200 s gives "2 ч".
        return minutes < 120 ? $"{TrialText.Number(minutes, 1)} мин" : $"{TrialText.Number(minutes / 60.0, 1)} ч";
    }
}
