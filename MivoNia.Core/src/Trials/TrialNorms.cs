/*
 * Holds test norms and matches measured results against them. A NormSet owns a list of NormRow
 * requirements and a list of envelopes. Find filters the rows by indicator and by the measurement
 * conditions through NormRow.AppliesTo, then prefers the most specific match. Callers then judge a
 * value with Allows and Margin on the row returned. RecoveryHalfBand builds on Find and adds two
 * fallbacks. TrialIndicators supplies the unit, caption, sign and precision rules for each
 * indicator, which both the norm descriptions here and the formatting in TrialText read.
 */
using System.Linq;
using System.Collections.Generic;
namespace MivoNia.Core.Trials
{
    /// <summary>Одна строка норм: что измерено, при какой загрузке и когда годится.</summary>
    public sealed class NormRow
    {
        /// <summary>
        /// Absolute slack used in every boundary comparison below, so a value that equals a limit
        /// after floating-point rounding still counts as on the limit.
        /// </summary>
        private const double Tolerance = 1e-9;

        public string Reference { get; set; } = string.Empty;

        /// <summary>Что измерено: величина показателя и, где надо, способ его получить.</summary>
        public TrialIndicator Indicator { get; set; }

        /// <summary>Направление ступени, если раздел измеряет их по отдельности.</summary>
        public NormDirection Direction { get; set; }

        /// <summary>
        /// Step-size class the row is limited to. Only Full and Half restrict matching in
        /// AppliesTo; every other value lets any class through.
        /// </summary>
        public NormStepSize StepSize { get; set; }

        /// <summary>Диапазон начальной нагрузки ступени, % P ном сечения.</summary>
        public double? LoadFromPercent { get; set; }

        /// <summary>
        /// Upper bound of the load range. It is exclusive below 100 % and inclusive at 100 % or
        /// above (see AppliesTo).
        /// </summary>
        public double? LoadToPercent { get; set; }

        /// <summary>
        /// Drive the row is limited to; Any matches every drive in AppliesTo.
        /// </summary>
        public NormDrive Drive { get; set; }

        /// <summary>
        /// Kind of bound; it decides how Allows, Margin and Describe read Value and High.
        /// </summary>
        public NormLimit Limit { get; set; }

        /// <summary>
        /// The limit itself, or the lower bound for a Range. For Within, its absolute value is used
        /// as the half-width.
        /// </summary>
        public double Value { get; set; }

        /// <summary>Вторая граница диапазона, если норма двусторонняя.</summary>
        public double? High { get; set; }

        /// <summary>Уровень напряжения, от которого отсчитано время при запуске двигателя, В.</summary>
        public double? Level { get; set; }

        /// <summary>
        /// Класс ступени по величине изменения нагрузки, %: от 85 — полная, 35…65 — половинная, иначе — иная.
        /// </summary>
        public static StepSizeClass Classify(double stepPercent)
        {
            // The sign is dropped, so a load shed and a load applied of the same size fall into
            // the same class: -50 and 50 both give Half, 70 gives Other and 90 gives Full.
            var change = System.Math.Abs(stepPercent);
            if (change >= 85 - 1e-9)
            {
                return StepSizeClass.Full;
            }

            if (change >= 35 - 1e-9 && change <= 65 + 1e-9)
            {
                return StepSizeClass.Half;
            }

            return StepSizeClass.Other;
        }

        /// <summary>
        /// Checks the row's filters one by one against the conditions of a measurement; every
        /// filter left at Any or unset passes.
        /// </summary>
        public bool AppliesTo(NormDirection direction, StepSizeClass size, double? levelPercent, NormDrive drive)
        {
            if (Direction != NormDirection.Any && Direction != direction)
            {
                return false;
            }

            if (StepSize == NormStepSize.Full && size != StepSizeClass.Full)
            {
                return false;
            }

            if (StepSize == NormStepSize.Half && size != StepSizeClass.Half)
            {
                return false;
            }

            if (Drive != NormDrive.Any && Drive != drive)
            {
                return false;
            }

            // With no load range, the row applies at any level, including an unknown one; once
            // either bound is set, a null level never matches. The lower bound is inclusive and
            // the upper bound exclusive unless it is 100 % or more. So for rows 25–50 and 50–100,
            // level 50 goes only to the second row, and level 100 still matches the last one.
            return LoadFromPercent is null && LoadToPercent is null
                ? true
                : levelPercent is not null
                    && (LoadFromPercent is not double from || levelPercent.Value >= from - Tolerance)
                    && (LoadToPercent is not double to || (to >= 100 - Tolerance
                        ? levelPercent.Value <= to + Tolerance
                        : levelPercent.Value < to - Tolerance));
        }

        public bool Allows(double value)
        {
            // Within compares magnitudes, so ±10 accepts both -10 and 10. Range falls back to
            // Value when High is missing, making it a single point. Required treats the value as a
            // flag (1 yes, 0 no) with 0.5 as the cut. An unknown limit never allows.
            return Limit switch
            {
                NormLimit.AtMost => value <= Value + Tolerance,
                NormLimit.AtLeast => value >= Value - Tolerance,
                NormLimit.Within => System.Math.Abs(value) <= System.Math.Abs(Value) + Tolerance,
                NormLimit.Range => value >= Value - Tolerance && value <= (High ?? Value) + Tolerance,
                NormLimit.Required => value >= 0.5,
                _ => false,
            };
        }

        /// <summary>Расстояние до ближайшей границы нормы; null для обязательных условий.</summary>
        public double? Margin(double value)
        {
            // The distance is absolute whether the value lies inside or outside the bound, so it
            // tells how close, not which side. Range takes the nearer of its two ends: for a range
            // of 0.2–0.5 and a value of 0.45, the result is 0.05.
            return Limit switch
            {
                NormLimit.AtMost or NormLimit.AtLeast => System.Math.Abs(value - Value),
                NormLimit.Within => System.Math.Abs(System.Math.Abs(value) - System.Math.Abs(Value)),
                NormLimit.Range => System.Math.Min(System.Math.Abs(value - Value), System.Math.Abs(value - (High ?? Value))),
                _ => null,
            };
        }

        /// <summary>Сколько знаков после запятой у числа, округлённого в норме: 0,375 → 3, полоса 0–5 → 0.</summary>
        public int DecimalPlaces()
        {
            // The finer of the two bounds sets the precision, so a band of 0.2–0.45 gives 2
            // places.
            var integral = DecimalPlaces(Value);
            var decimals = High is double high ? DecimalPlaces(high) : 0;
            return System.Math.Max(integral, decimals);
        }

        private static int DecimalPlaces(double value)
        {
            // Tries 0, 1 and 2 places and returns the first at which rounding leaves the value
            // unchanged. 0.5 gives 1, while 0.375 passes none of them and ends at the cap of 3.
            for (var places = 0; places < 3; places++)
            {
                if (System.Math.Abs(value - System.Math.Round(value, places)) < Tolerance)
                {
                    return places;
                }
            }

            return 3;
        }

        /// <summary>То же самое словами справочника: «≤ 20 %», «±10 %», «0,2…0,5 В», «обязательно».</summary>
        public string Describe()
        {
            // Envelope rows have no single number to print.
            if (TrialIndicators.IsEnvelope(Indicator))
            {
                return "в огибающей";
            }

            var unit = TrialIndicators.Unit(Indicator);
            var suffix = string.IsNullOrEmpty(unit) ? string.Empty : " " + unit;
            // The signed form is used only by AtMost and AtLeast, and a negative limit is shown
            // signed even for an unsigned indicator.
            var number = TrialIndicators.IsSigned(Indicator) || Value < 0 ? TrialText.Signed(Value, 2) : TrialText.Number(Value, 2);
            return Limit switch
            {
                NormLimit.AtMost => "≤ " + number + suffix,
                NormLimit.AtLeast => "≥ " + number + suffix,
                NormLimit.Within => "±" + TrialText.Number(System.Math.Abs(Value), 2) + suffix,
                NormLimit.Range => TrialText.Number(Value, 2) + "…" + TrialText.Number(High ?? Value, 2) + suffix,
                NormLimit.Required => "обязательно",
                _ => string.Empty,
            };
        }

        public NormRow Clone()
        {
            // A shallow copy is a full copy here, because every property is a value type, a
            // nullable value or an immutable string.
            return (NormRow)MemberwiseClone();
        }
    }

    /// <summary>Методика установки и все её требования в табличной форме — без разделов комплекса и кодов колонок.</summary>
    public sealed class NormSet
    {
        /// <summary>Допуск отклонения напряжения от номинального, к которому подходит набор.</summary>
        public const double DcSystemTolerance = 0.12;

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Document { get; set; } = string.Empty;

        /// <summary>Класс исполнения по методике.</summary>
        public string Class { get; set; } = string.Empty;

        public TransientMethod Method { get; set; }

        /// <summary>
        /// Requirements searched by Find. Order matters: of two equally specific matching rows, the
        /// earlier one wins.
        /// </summary>
        public List<NormRow> Rows { get; set; } = new();

        /// <summary>Огибающие переходных процессов, в том числе для аварийных режимов.</summary>
        public List<NormEnvelope> Envelopes { get; set; } = new();

        /// <summary>Встроенные нормы не удаляются и не перезаписываются настройками пользователя.</summary>
        public bool BuiltIn { get; set; }

        /// <summary>Что добавлено от себя — например «Общий 10 %», которого в методике нет.</summary>
        public string? Note { get; set; }

        /// <summary>Номинальное напряжение, к которому подходит набор; без него подходит любое.</summary>
        public double? RatedPhaseVoltageV { get; set; }

        /// <summary>
        /// A set with no rated voltage suits any system. Otherwise the voltage must be within 12 %
        /// of rated: rated 24 V accepts 26.4 V (ratio 1.1) but not 27 V (ratio 1.125).
        /// </summary>
        public bool SuitsDcVoltage(double voltageV)
        {
            return RatedPhaseVoltageV is not { } rated || System.Math.Abs(voltageV / rated - 1) <= DcSystemTolerance + 1e-9;
        }

        public NormEnvelope? Envelope(EnvelopeQuantity quantity, bool abnormal = false)
        {
            // Returns the first envelope for the quantity with the matching abnormal flag, or null
            // when the set has none.
            return Envelopes.FirstOrDefault(envelope => envelope.Quantity == quantity && envelope.Abnormal == abnormal);
        }

        /// <summary>Есть ли нормы на сам объект, а не только условия испытания и аварийные огибающие.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasObjectNorms => Rows.Any(row => !TrialIndicators.IsCondition(row.Indicator)) ||
                                     Envelopes.Any(envelope => !envelope.Abnormal);

        /// <summary>Строка для показателя, если условия измерения в неё попадают; более узкая отбирает раньше.</summary>
        public NormRow? Find(TrialIndicator indicator, NormDirection direction = NormDirection.Any,
            StepSizeClass size = StepSizeClass.Other, double? levelPercent = null, NormDrive drive = NormDrive.Any)
        {
            // Starts below the lowest possible score, so the first applicable row is always taken.
            NormRow? best = null;
            var bestScore = -1;
            foreach (var row in Rows)
            {
                // Rows for other indicators, or rows whose filters reject the conditions, are
                // skipped. With the default arguments, only rows with no direction, Full or Half,
                // load or drive restriction can match.
                if (row.Indicator != indicator || !row.AppliesTo(direction, size, levelPercent, drive))
                {
                    continue;
                }

                // The weights make direction outrank step size and drive together (4 > 2 + 1), and
                // step size outrank drive; the load range is not scored. The strict > keeps the
                // earlier row on a tie.
                var score = (row.Direction == NormDirection.Any ? 0 : 4)
                    + (row.StepSize == NormStepSize.Any ? 0 : 2)
                    + (row.Drive == NormDrive.Any ? 0 : 1);
                if (score > bestScore)
                {
                    best = row;
                    bestScore = score;
                }
            }

            return best;
        }

        /// <summary>
        /// Полуширина полосы восстановления: отдельная строка нормы, если она задана; иначе
        /// установившееся отклонение для конечного уровня нагрузки, а без него — ближайшая по уровню строка.
        /// </summary>
        public double? RecoveryHalfBand(bool voltage, double finalLevelPercent)
        {
            // Called with default conditions, so only an unrestricted band row counts as explicit.
            var explicitRow = Find(voltage ? TrialIndicator.VoltageRecoveryBand : TrialIndicator.FrequencyRecoveryBand);
            if (explicitRow is not null)
            {
                return System.Math.Abs(explicitRow.Value);
            }

            var indicator = voltage ? TrialIndicator.SteadyVoltage : TrialIndicator.SteadyFrequency;
            // Second choice: the steady-state deviation row that applies at the final load level,
            // with direction, step size and drive left at Any.
            var step = Find(indicator, levelPercent: finalLevelPercent);
            if (step is not null)
            {
                return System.Math.Abs(step.Value);
            }

            // Ближайшая по уровню нагрузки строка.
            var nearest = Rows.Where(candidate => candidate.Indicator == indicator)
                .OrderBy(candidate => Distance(candidate, finalLevelPercent)).FirstOrDefault();
            // The last resort ignores every filter except the indicator and picks the row whose
            // load range lies closest to the final level. OrderBy is stable, so ties keep list
            // order. The result is null only when the set has no row for the indicator at all. The
            // sign of Value is dropped because a half-band is a width.
            return nearest is null ? null : System.Math.Abs(nearest.Value);
        }

        public bool Has(TrialIndicator indicator)
        {
            return Rows.Any(row => row.Indicator == indicator);
        }

        public NormSet Clone()
        {
            // MemberwiseClone shares the two lists, so they are replaced with new lists of cloned
            // items; otherwise edits to the copy would reach this set.
            var clone = (NormSet)MemberwiseClone();
            clone.Rows = Rows.Select(row => row.Clone()).ToList();
            clone.Envelopes = Envelopes.Select(envelope => envelope.Clone()).ToList();
            return clone;
        }

        public NormSet CopyAsCustom(string id, string name)
        {
            var copy = Clone();
            copy.Id = id;
            copy.Name = name;
            // The copy is marked as user-owned so settings may edit or remove it, while the
            // built-in source stays intact.
            copy.BuiltIn = false;
            return copy;
        }

        private static double Distance(NormRow row, double level)
        {
            // Missing bounds mean open to 0 and 100 %. A level inside the range gives 0; for a
            // range of 25–50, level 60 gives 10 and level 10 gives 15.
            var from = row.LoadFromPercent ?? 0;
            var to = row.LoadToPercent ?? 100;
            return level < from ? from - level : level > to ? level - to : 0;
        }
    }

    /// <summary>Название, единица и знак каждого показателя, общие для карточки, протокола и истории.</summary>
    public static class TrialIndicators
    {
        /// <summary>
        /// Anything not listed is a percentage, and flag and envelope indicators get no unit.
        /// </summary>
        public static string Unit(TrialIndicator indicator)
        {
            return indicator switch
            {
                TrialIndicator.VoltageRecovery or TrialIndicator.FrequencyRecovery or TrialIndicator.StartDip
                    or TrialIndicator.StartRecovery => "с",
                TrialIndicator.PhaseVoltage or TrialIndicator.PhaseVoltageUnbalance or TrialIndicator.DcVoltage
                    or TrialIndicator.StartMinVoltage or TrialIndicator.BatteryMinVoltage => "В",
                TrialIndicator.FrequencyValue => "Гц",
                TrialIndicator.BatteryCapacityAh => "А·ч",
                TrialIndicator.DischargeTime => "мин",
                TrialIndicator.NoTrip or TrialIndicator.VoltageEnvelope or TrialIndicator.FrequencyEnvelope or TrialIndicator.AutonomyHeld => string.Empty,
                _ => "%",
            };
        }

        /// <summary>Огибающая переходного процесса: зона «в пределах», не число.</summary>
        public static bool IsEnvelope(TrialIndicator indicator)
        {
            return indicator is TrialIndicator.VoltageEnvelope or TrialIndicator.FrequencyEnvelope;
        }

        /// <summary>Показатели, которые нормируются двумя границами диапазона: фазное напряжение, частота и напряжение постоянного тока.</summary>
        public static bool IsRange(TrialIndicator indicator)
        {
            return indicator is TrialIndicator.PhaseVoltage or TrialIndicator.FrequencyValue
                || indicator == TrialIndicator.DcVoltage;
        }

        public static bool IsSigned(TrialIndicator indicator)
        {
            // Indicators whose values carry a direction; Describe and TrialText print them with an
            // explicit sign.
            return indicator is TrialIndicator.TransientVoltage or TrialIndicator.TransientFrequency
                or TrialIndicator.DcSetpointDeviation or TrialIndicator.DcLoadRegulation or TrialIndicator.DcVoltageDrift
                or TrialIndicator.DischargeDeviation;
        }

        /// <summary>Наименьшее число знаков после запятой в значении показателя.</summary>
        public static int MinDecimals(TrialIndicator indicator)
        {
            // Frequency and DC voltage quantities keep two places and everything else one.
            // TrialText raises this to the norm's own precision when that is finer.
            return indicator is TrialIndicator.FrequencyValue
                or TrialIndicator.DcVoltage or TrialIndicator.DcSetpointDeviation or TrialIndicator.DcLoadRegulation
                or TrialIndicator.DcVoltageDrift or TrialIndicator.BatteryMinVoltage
                ? 2 : 1;
        }

        /// <summary>Условия, которые подтверждают работу стенда или точность времени, а не итог показателя.</summary>
        public static bool IsCondition(TrialIndicator indicator)
        {
            // HasObjectNorms skips these rows when deciding whether a set judges the object
            // itself.
            return indicator is TrialIndicator.LoadHeld or TrialIndicator.DischargeDeviation;
        }

        /// <summary>Показатели батарейного разряда.</summary>
        public static bool IsBattery(TrialIndicator indicator)
        {
            // Relies on the declaration order of TrialIndicator: every member whose value lies
            // between BatteryCapacity and BatteryMinVoltage inclusive counts as a battery
            // indicator.
            return indicator is >= TrialIndicator.BatteryCapacity and <= TrialIndicator.BatteryMinVoltage;
        }

        /// <summary>Время отсчитывается от заданного уровня напряжения при запуске двигателя.</summary>
        public static bool HasLevel(TrialIndicator indicator)
        {
            return indicator is TrialIndicator.StartDip or TrialIndicator.StartRecovery;
        }

        /// <summary>Название показателя вместе с уровнем напряжения, если он задан.</summary>
        public static string Caption(TrialIndicator indicator, double? level)
        {
            // The level is worked into the caption only for the two motor-start times, and only
            // when it is given; otherwise the plain caption is used.
            return indicator switch
            {
                TrialIndicator.StartDip when level is { } value => "Время ниже " + TrialText.Number(value, 1) + " В при запуске двигателя",
                TrialIndicator.StartRecovery when level is { } value => "Восстановление напряжения до " + TrialText.Number(value, 1) + " В при запуске двигателя",
                _ => Caption(indicator),
            };
        }

        /// <summary>Словарь ГОСТ 31541 там, где он существует; у углублённого режима тот же смысл излагается по его возможностям.</summary>
        public static string Caption(TrialIndicator indicator)
        {
            // Members without a caption here fall back to the enum name.
            return indicator switch
            {
                TrialIndicator.SteadyVoltage => "Установившееся отклонение напряжения при неизменной нагрузке",
                TrialIndicator.SteadyFrequency => "Установившееся отклонение частоты при неизменной нагрузке",
                TrialIndicator.FrequencyBand => "Полоса частоты в установившемся режиме",
                TrialIndicator.VoltageLoadChange => "Установившееся отклонение напряжения при изменении нагрузки 10–100 %",
                TrialIndicator.VoltageAllPoints => "Установившееся отклонение напряжения от холостого хода до номинала",
                TrialIndicator.Droop => "Статизм по частоте",
                TrialIndicator.VoltageUnbalance => "Несимметрия напряжения на холостом ходу",
                TrialIndicator.VoltageThd => "Коэффициент искажения синусоидальности напряжения (THD) на холостом ходу",
                TrialIndicator.TransientVoltage => "Переходное отклонение напряжения",
                TrialIndicator.TransientFrequency => "Переходное отклонение частоты",
                TrialIndicator.VoltageRecovery => "Время восстановления напряжения",
                TrialIndicator.FrequencyRecovery => "Время восстановления частоты",
                TrialIndicator.VoltageRecoveryBand => "Полоса восстановления напряжения",
                TrialIndicator.FrequencyRecoveryBand => "Полоса восстановления частоты",
                TrialIndicator.NoTrip => "Установка не отключилась при сбросе",
                TrialIndicator.StabilityPower => "Отклонение активной мощности от среднего за прогон",
                TrialIndicator.StabilityPowerFactor => "Отклонение cos φ от среднего за прогон",
                TrialIndicator.StabilityFrequency => "Отклонение частоты от среднего за прогон",
                TrialIndicator.LoadHeld => "Отклонение нагрузки от заданной",
                TrialIndicator.PhaseVoltage => "Фазное напряжение в установившемся режиме",
                TrialIndicator.FrequencyValue => "Частота в установившемся режиме",
                TrialIndicator.PhaseVoltageUnbalance => "Небаланс фазных напряжений",
                TrialIndicator.VoltageThdLoad => "Коэффициент искажения синусоидальности напряжения",
                TrialIndicator.VoltageEnvelope => "Переходное напряжение — огибающая",
                TrialIndicator.FrequencyEnvelope => "Переходная частота — огибающая",
                TrialIndicator.DcVoltage => "Напряжение в установившемся режиме",
                TrialIndicator.DcSetpointDeviation => "Отклонение напряжения от уставки",
                TrialIndicator.DcLoadRegulation => "Изменение напряжения от холостого хода до номинального тока",
                TrialIndicator.DcVoltageDrift => "Дрейф напряжения за время работы",
                TrialIndicator.CurrentLimit => "Ток ограничения, % I ном",
                TrialIndicator.StartDip => "Время ниже уровня при запуске двигателя",
                TrialIndicator.StartRecovery => "Восстановление напряжения при запуске двигателя",
                TrialIndicator.StartMinVoltage => "Наименьшее напряжение при запуске двигателя",
                TrialIndicator.BatteryCapacity => "Ёмкость, % номинальной",
                TrialIndicator.BatteryCapacityAh => "Отданная ёмкость",
                TrialIndicator.DischargeTime => "Время разряда",
                TrialIndicator.DischargeDeviation => "Отклонение тока (мощности) разряда от заданного",
                TrialIndicator.AutonomyHeld => "Автономия выдержана: напряжение не ниже конечного",
                TrialIndicator.BatteryMinVoltage => "Наименьшее напряжение батареи",
                _ => indicator.ToString(),
            };
        }
    }
}
