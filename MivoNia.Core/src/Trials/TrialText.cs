/*
 * Turns indicator results into the Russian text used in tables and protocols. Value and
 * ValueWithDelta format an IndicatorResult using the precision rules from TrialIndicators and the
 * norm row's DecimalPlaces. ValueWithDelta falls back to Value whenever no usable uncertainty
 * exists, and the number formatting itself is delegated to TextFormat. The remaining helpers map
 * verdicts, outcomes and event codes to words, format durations and capacity captions, and build
 * the footnote for steps whose load missed its tolerance.
 */
using System.Linq;

namespace MivoNia.Core.Trials
{
    /// <summary>Единицы, названия, подписи и словарь значений показателей.</summary>
    public static class TrialText
    {
        /// <summary>Пояснение к условной оценке рядом с зонами вокруг норматива.</summary>
        public const string NearLimitNote = "Значение в пределах погрешности измерений от границы нормы; вывод — по измеренному значению.";

        /// <summary>Число в российском формате: лишние нули не показываются.</summary>
        public static string Number(double value, int decimals = 3)
        {
            return TextFormat.Number(value, decimals);
        }

        /// <summary>Значение показателя для таблицы и протокола; в компактном виде — без единицы и с сокращениями.</summary>
        public static string Value(IndicatorResult result, bool compact = false)
        {
            // A missing or non-finite value becomes a dash, except a recovery time judged without
            // a value, which reads as not recovered.
            if (result.Value is not double value || !double.IsFinite(value))
            {
                return NotRecovered(result) ? (compact ? "не восст." : "не восстановилось") : "—";
            }

            switch (result.Indicator)
            {
                case TrialIndicator.NoTrip:
                case TrialIndicator.AutonomyHeld:
                    // Flags are stored as numbers: 0.5 or more means yes, the same cut
                    // NormRow.Allows uses for Required rows.
                    return value >= 0.5 ? "да" : "нет";
                case TrialIndicator.VoltageEnvelope:
                case TrialIndicator.FrequencyEnvelope:
                    return value >= 0.5 ? "в пределах" : "выход";
            }
            // A zero paired with this note means the quantity never left the band, so a word is
            // shown instead of 0.
            if (value == 0 && result.Note?.Contains("Из полосы не выходило.", System.StringComparison.Ordinal) == true)
            {
                return compact ? "не выход." : "не выходило";
            }

            // Example: SteadyVoltage has a minimum of 1 place and a norm of 0.375 has 3, so the
            // value prints with 3 places. A result without a norm uses the minimum.
            var decimals = System.Math.Max(TrialIndicators.MinDecimals(result.Indicator), result.Norm?.DecimalPlaces() ?? 0);
            var text = TrialIndicators.IsSigned(result.Indicator)
                ? TextFormat.Signed(value, decimals)
                : TextFormat.Fixed(value, decimals);
            // A second value makes a range, printed with the same precision.
            if (result.ValueHigh is double high && double.IsFinite(high))
            {
                text += "…" + TextFormat.Fixed(high, decimals);
            }

            // The unit is omitted in compact form or when it is empty.
            return !compact && result.Unit.Length > 0 ? $"{text} {result.Unit}" : text;
        }

        /// <summary>
        /// Значение вместе с суммарной неопределённостью: «61 ± 1 Гц» вместо громоздкого
        /// «61,3 (±0,5…1,2) Гц». Где значения или погрешности нет, записи с «±» тоже нет.
        /// </summary>
        public static string ValueWithDelta(IndicatorResult result, bool compact = false)
        {
            // Every case that Value prints as a word, and any missing, non-finite or non-positive
            // uncertainty, goes to the plain form so that no ± appears.
            if (result.Delta is not double delta || !double.IsFinite(delta) || delta <= 0 ||
                result.Value is not double value || !double.IsFinite(value) ||
                result.Indicator is TrialIndicator.NoTrip or TrialIndicator.AutonomyHeld ||
                TrialIndicators.IsEnvelope(result.Indicator) ||
                result.Note?.Contains("Из полосы не выходило.", System.StringComparison.Ordinal) == true)
            {
                return Value(result, compact);
            }

            // Precision follows the uncertainty rather than the indicator or norm: 61.3 with a
            // delta of 0.5 prints as 61.3 ± 0.5.
            var decimals = DeltaDecimals(delta);
            var text = TrialIndicators.IsSigned(result.Indicator)
                ? TextFormat.Signed(value, decimals)
                : TextFormat.Fixed(value, decimals);
            if (result.ValueHigh is double high && double.IsFinite(high))
            {
                text += "…" + TextFormat.Fixed(high, decimals);
            }

            text += " ± " + TextFormat.Fixed(delta, decimals);
            return !compact && result.Unit.Length > 0 ? $"{text} {result.Unit}" : text;
        }

        /// <summary>Столько знаков после запятой, сколько нужно погрешности: одна-две значащие цифры.</summary>
        public static int DeltaDecimals(double delta)
        {
            if (!double.IsFinite(delta) || delta <= 0)
            {
                // Without a positive finite uncertainty there is nothing to size, so the result is
                // 0 places.
                return 0;
            }

            // magnitude is the power of ten of the leading digit, and mantissa is the delta scaled
            // into 1–10. A mantissa below 3 keeps one extra place, giving two significant digits.
            // For example, 0.5 gives 1 place; 1.2 gives magnitude 0 and mantissa 1.2, so also 1
            // place.
            var magnitude = (int)System.Math.Floor(System.Math.Log10(delta));
            var mantissa = delta / System.Math.Pow(10, magnitude);
            var decimals = System.Math.Max(0, -magnitude + (mantissa < 3 ? 1 : 0));
            // Trailing places that rounding does not change are dropped. 1.0 starts at 1 place but
            // rounds to the same number at 0, so it ends at 0; 0.02 starts at 3 and ends at 2.
            while (decimals > 0 && System.Math.Abs(TextFormat.Round(delta, decimals) - TextFormat.Round(delta, decimals - 1)) < 1e-12)
            {
                decimals--;
            }

            return decimals;
        }

        /// <summary>
        /// Время восстановления, которое не удалось определить: значения нет, но оценка вынесена.
        /// </summary>
        public static bool NotRecovered(IndicatorResult result)
        {
            // Only the three recovery times qualify, and only when a verdict of NotConforms or
            // NoNorm was given without a value.
            return result.Value is null &&
                   result.Indicator is TrialIndicator.VoltageRecovery or TrialIndicator.FrequencyRecovery or TrialIndicator.StartRecovery &&
                   result.Verdict is TrialVerdict.NotConforms or TrialVerdict.NoNorm;
        }

        public static string Duration(double seconds)
        {
            // Rounded to whole seconds first; negative input is shown as zero.
            var span = System.TimeSpan.FromSeconds(System.Math.Max(0, TextFormat.Round(seconds, 0)));
            if (span.TotalSeconds < 60)
            {
                return $"{(int)span.TotalSeconds} с";
            }

            // From one hour on, seconds are dropped: 3725 s gives 1 h 2 min.
            if (span.TotalHours >= 1)
            {
                return span.Minutes == 0 ? $"{(int)span.TotalHours} ч" : $"{(int)span.TotalHours} ч {span.Minutes} мин";
            }

            // Between one minute and an hour, seconds are padded to two digits: 125 s gives 2 min
            // 05 s.
            return span.Seconds == 0 ? $"{span.Minutes} мин" : $"{span.Minutes} мин {span.Seconds:00} с";
        }

        /// <summary>Заголовок колонки времени разряда: «C10», «C5», при неожиданном времени — «C ном».</summary>
        public static string CapacityCaption(double hours)
        {
            // Zero, negative values, NaN, values above 999 hours and fractional hours all get the
            // generic caption; the negated comparison is what sends NaN there.
            if (!(hours > 0) || hours > 999 || System.Math.Abs(hours - System.Math.Round(hours)) > 1e-9)
            {
                return "C ном";
            }

            var digits = "₀₁₂₃₄₅₆₇₈₉";
            // Invariant culture yields ASCII digits, and each one is replaced by its subscript
            // from the table, so 10 gives C₁₀.
            var sub = new string(((int)System.Math.Round(hours)).ToString(System.Globalization.CultureInfo.InvariantCulture)
                .Select(digit => digits[digit - '0']).ToArray());
            return "C" + sub;
        }

        public static string Signed(double value, int decimals = 1)
        {
            return TextFormat.SignedNumber(value, decimals);
        }

        public static string Verdict(TrialVerdict verdict)
        {
            // Any verdict not listed is reported as unreliable.
            return verdict switch
            {
                TrialVerdict.Conforms => "соответствует",
                TrialVerdict.NotConforms => "не соответствует",
                TrialVerdict.NoNorm => "справочно",
                TrialVerdict.NotMeasured => "не измерялось",
                TrialVerdict.OutOfTolerance => "вне допуска",
                _ => "недостоверно",
            };
        }

        /// <summary>
        /// Сноска к шагам, где нагрузка не попала в допуск: какие это шаги и как учтены их показатели;
        /// null, если таких шагов нет.
        /// </summary>
        public static string? LoadOffNote(TrialOutcome outcome, TrialObjectKind kind = TrialObjectKind.Genset)
        {
            // A step enters the note when any of its indicators is out of tolerance, credited or
            // marked as a load reference.
            var steps = outcome.Steps.Where(step => step.Indicators.Any(item =>
                item.Verdict == TrialVerdict.OutOfTolerance || item.Credited || item.LoadReference)).ToList();
            if (steps.Count == 0)
            {
                return null;
            }

            // The quoted tolerance is the absolute value of the first LoadHeld norm among those
            // steps, or 5 % when none has one.
            var limit = steps.SelectMany(step => step.Indicators).FirstOrDefault(item => item.Indicator == TrialIndicator.LoadHeld)?.Norm
                switch { NormRow row => System.Math.Abs(row.Value), _ => 5.0 };
            var names = string.Join(", ", steps.Select(step => "«" + step.Caption + "»"));
            var credited = steps.SelectMany(step => step.Indicators).Any(item => item.Credited);
            // && binds tighter than ||: an indicator counts when it is a load reference, or when
            // it has no norm and its note starts with the reference marker.
            var toCheck = steps.SelectMany(step => step.Indicators).Any(item =>
                item.LoadReference || item.Verdict == TrialVerdict.NoNorm && item.Note?.StartsWith("Справочно", System.StringComparison.Ordinal) == true);
            // The wording depends on whether credited and reference-only indicators occur together
            // or alone.
            var consequence = credited && toCheck ? "показатели в норме засчитаны, остальные — справочно"
                : credited ? "показатели в норме засчитаны" : "показатели — справочно";
            // The lead word is singular or plural according to the number of steps.
            return $"{(steps.Count == 1 ? "Шаг" : "Шаги")} {names}: нагрузка не попала в допуск ±{Number(limit, 1)} % ({LoadToleranceClause(kind)}) — {consequence}.";
        }

        /// <summary>Ссылка на допуск по нагрузке в скобках протокола.</summary>
        public static string LoadToleranceClause(TrialObjectKind kind)
        {
            // Only gensets cite the standard clause; other object kinds refer to the complex's
            // method.
            return kind == TrialObjectKind.Genset ? "ГОСТ 31540, 5.13" : "по методике комплекса";
        }

        /// <summary>Словесный итог протокола или прогона.</summary>
        public static string Outcome(TrialOutcomeKind kind)
        {
            // Any other outcome kind reads as interrupted.
            return kind switch
            {
                TrialOutcomeKind.Conforms => "соответствует требованиям",
                TrialOutcomeKind.NotConforms => "не соответствует требованиям",
                TrialOutcomeKind.Measured => "измерения выполнены, без оценки",
                TrialOutcomeKind.Undetermined => "соответствие не установлено",
                _ => "прервано",
            };
        }

        public static string EventKind(string kind)
        {
            // Unknown event codes are shown as they are.
            return kind switch
            {
                "start" => "начало",
                "section" => "раздел",
                "step" => "шаг",
                "skip" => "пропуск",
                "repeat" => "повтор",
                "dropout" => "выбывание ступеней",
                "compensation" => "компенсация",
                "link" => "связь",
                "warning" => "предупреждение",
                "alarm" => "авария",
                "unload" => "снятие нагрузки",
                "interrupt" => "прерывание",
                "end" => "окончание",
                "operator" => "оператор",
                "measure" => "замер",
                _ => kind,
            };
        }

    }
}
