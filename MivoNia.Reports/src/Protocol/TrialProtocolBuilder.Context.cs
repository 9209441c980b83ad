/*
 * Builds the data-description and signature sections of a trial protocol, plus small text and
 * number helpers that the rest of the builder uses. A private Context carries the trial content,
 * description and options together with the report document being filled, and numbers section
 * headings in the order Next is called. AddDataInfo appends one numbered heading and one field
 * table: battery trials get a shorter set and return early, while other trials also describe
 * steady-state and transient sampling and envelope evaluation. MeasurementPoint picks the wording
 * for where voltage was measured from the passport kind, and the remaining helpers return a dash
 * or NaN where there is nothing finite to show.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;
namespace MivoNia.Reports.Protocol;

public static partial class TrialProtocolBuilder
{
    /// <summary>
    /// Writes into context.Document, so Document must already be assigned; calling Next here
    /// advances the shared section counter, which gives this heading its number.
    /// </summary>
    private static void AddDataInfo(Context context)
    {
        var description = context.Description;
        var content = context.Content;
        var blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(context.Next("Сведения о данных"), 1));
        // Takes the largest gap of every transient in every step and drops NaN and infinite
        // values, so transients.Max() below is only reached when at least one finite gap exists.
        var transients = context.Steps.SelectMany(step => step.Transients)
            .Select(stats => stats.MaxGapMs).Where(double.IsFinite).ToList();
        var direct = description.Passport.IsDirectCurrent;
        // Battery trials get their own field list and return here, so the transition and envelope
        // fields below never appear for them.
        if (description.Passport.IsBattery)
        {
            var generatorFields = new List<ReportField>();
            generatorFields.Add(new ReportField("Файл испытания", Or(context.Options.FileName)));
            generatorFields.Add(new ReportField("Разряд", $"значения комплекта Щ01П — одно в секунду "
                                              + $"(последнее за секунду); всего {content.Seconds.Count}; строк таблицы "
                                              + $"показаний {content.Table.Count}"));
            generatorFields.Add(new ReportField("Напряжение", MeasurementPoint(description.Passport)));
            if (description.Sources.Count > 0)
                generatorFields.Add(new ReportField("Источники данных", string.Join("; ", description.Sources)));
            if (!string.IsNullOrWhiteSpace(description.ConfigurationFingerprint))
                generatorFields.Add(new ReportField("Конфигурация",
                    Or(description.SiteName) + ", отпечаток " + description.ConfigurationFingerprint));
            generatorFields.Add(new ReportField("Данные записаны", Or(description.AppVersion)));
            var productionLine = context.Options.Issuer;
            if (productionLine != null) generatorFields.Add(new ReportField("Протокол выпущен", productionLine.Text));
            if (context.Options.Issued is { } productionTime) generatorFields.Add(new ReportField("Протокол сформирован", ProtocolText.DateTime(productionTime)));
            blocks.Add(new ReportFields(generatorFields));
            return;
        }
        // Only windows whose caption matches exactly count as engine starts, and every other fast
        // window counts as a transition: with 5 windows, 2 of them starts, the text reads 3
        // transitions and 2 starts.
        var startupWindows = content.FastWindows.Count(window => window.Caption == "запуск двигателя");
        var transitionWindows = content.FastWindows.Count - startupWindows;
        var fields = new List<ReportField>();
        fields.Add(new ReportField("Файл испытания", Or(context.Options.FileName)));
        fields.Add(new ReportField("Установившиеся режимы", direct
            ? $"значения комплекта Щ01П — одно в секунду (последнее за секунду); всего {content.Seconds.Count}"
            : $"средние за 1 с, которые считает измеритель, — одно значение в секунду; всего {content.Seconds.Count}"));
        // With no windows only the "no windows" text is shown; otherwise the source wording is
        // chosen first by direct current, then by Counted(context), and the note about
        // indistinguishable repeats appears only when RefreshCounted is explicitly false, not when
        // it is null.
        fields.Add(new ReportField("Переходы", content.FastWindows.Count switch
        {
            0 => "окон переходов нет",
            _ => (direct ? "значения комплекта Щ01П — каждый опрос модуля"
                    : Counted(context) ? "быстрые значения измерителя — каждое новое показание "
                                       + "(по счётчику обновлений ПЛК)" : "быстрые значения измерителя — каждый опрос модуля")
                 + TypicalStep(context) + $"; окон переходов {transitionWindows}"
                 + (startupWindows > 0 ? $", запусков двигателя {startupWindows}" : string.Empty)
                 + (transients.Count > 0 ? $", наибольший шаг {StepBetween(context)} "
                                         + $"{ProtocolText.Number(transients.Max(), 0)} мс" : string.Empty)
                 + (description.RefreshCounted == false
                     ? "; повторы прежних показаний не отличить: ПЛК не передаёт счётчик обновлений измерителя" : string.Empty),
        }));
        fields.Add(new ReportField("Напряжение", MeasurementPoint(description.Passport)));
        // The envelope field is added only when at least one non-abnormal envelope exists and
        // there is at least one fast window to evaluate.
        if (description.Norms.Envelopes.Any(envelope => !envelope.Abnormal) && content.FastWindows.Count > 0)
        {
            // Counts envelope indicators across all steps whose verdict is NotMeasured or
            // Unreliable; any positive count also switches the field to the warning tone.
            var missed = context.Steps.SelectMany(step => step.Indicators)
                .Where(item => TrialIndicators.IsEnvelope(item.Indicator))
                .Count(item => item.Verdict is TrialVerdict.NotMeasured or TrialVerdict.Unreliable);
            // Smallest positive point time across the normal envelopes: points at 0, 0.5 and 2 s
            // give 0.5. With no positive time the result is NaN and the parenthetical text is left
            // out.
            var firstTime = description.Norms.Envelopes.Where(envelope => !envelope.Abnormal)
                .SelectMany(envelope => envelope.Points.Select(point => point.TimeS)).Where(time => time > 0).DefaultIfEmpty(double.NaN).Min();
            fields.Add(new ReportField("Огибающие", "оценка по приложению А ГОСТ Р 54073 "
                                           + (Counted(context) ? "по новым показаниям" : "по каждому опросу")
                                           + TypicalStep(context)
                                           + (transients.Count > 0 ? $"; наибольший шаг {StepBetween(context)} "
                                               + $"{ProtocolText.Number(transients.Max(), 0)} мс — участок огибающей короче него "
                                               + "не различим" : string.Empty)
                                           + (double.IsFinite(firstTime) ? " (первый участок огибающих — " + TrialText.Number(firstTime, 3) + " с)" : string.Empty)
                                           + (missed > 0 ? $"; не оценено показателей огибающих: {missed}" : string.Empty),
                                   missed > 0 ? Tone.Warning : Tone.Neutral));
        }
        if (description.Sources.Count > 0)
            fields.Add(new ReportField("Источники данных", string.Join("; ", description.Sources)));
        if (!string.IsNullOrWhiteSpace(description.ConfigurationFingerprint))
            fields.Add(new ReportField("Конфигурация", Or(description.SiteName) + ", отпечаток " + description.ConfigurationFingerprint));
        fields.Add(new ReportField("Данные записаны", Or(description.AppVersion)));
        // Issuer and issue time are optional, and each produces its field only when set.
        var issuer = context.Options.Issuer;
        if (issuer != null) fields.Add(new ReportField("Протокол выпущен", issuer.Text));
        if (context.Options.Issued is { } issued) fields.Add(new ReportField("Протокол сформирован", ProtocolText.DateTime(issued)));
        blocks.Add(new ReportFields(fields));
    }

    /// <summary>
    /// Both signer rows are always written; a missing tester or customer representative leaves that
    /// row's name and position null. A blank date line follows for handwriting.
    /// </summary>
    private static void AddSignatures(Context context)
    {
        var description = context.Description;
        context.Document.Blocks.Add(new ReportSignatures(
        [
            new ReportSigner("Проводил испытания",
                description.Tester?.Name, description.Tester?.Position),
            new ReportSigner("Представитель заказчика",
                description.CustomerRepresentative?.Name, description.CustomerRepresentative?.Position),
        ]));
        context.Document.Blocks.Add(new ReportParagraph("Дата: «____» ________________ 20____ г."));
    }

    /// <summary>What exactly the measurement is over, and the origin of the values (ГОСТ Р 54073).</summary>
    private static string MeasurementPoint(GensetPassport passport)
    {
        if (passport.IsBattery)
        {
            // Without a valid cable to the battery nothing is referred, and the values stay at the
            // measuring point.
            if (passport.Line is not { IsValid: true })
                return "у нагрузки, вольтметр комплекта Щ01П "
                       + "(кабель до батареи не задан — значения в точке измерения)";
            var referred = "измерено у нагрузки (вольтметр комплекта Щ01П), приведено к выводам "
                + "батареи по кабелю: " + passport.Line.Describe() + " — плюс и минус";
            // The drop is shown only in constant-current discharge mode and for a positive mode
            // current.
            // In every other case just the referred text is returned.
            var drop = passport.DischargeMode == DischargeMode.ConstantCurrent
                && BatteryLoad.ModeCurrentA(passport) is { } added and > 0
                ? "; поправка при токе режима " + ProtocolText.Number(added, 1) + " А — +"
                  + ProtocolText.Number(2d * passport.Line.ResistanceOhm * added, 2) + " В" : string.Empty;
            // The correction doubles the cable resistance times the mode current, one conductor
            // for plus and one for minus: 0.01 Ω at 50 A gives +1.00 В.
            return referred + drop;
        }
        // For DC sources the voltage is not referred; a valid cable is only described after the
        // base text.
        if (passport.IsDcSource)
        {
            var point = "у нагрузки, вольтметр комплекта Щ01П "
                        + "(норма ГОСТ Р 54073 — на соединителе внешнего питания, напряжение не приводится)";
            return point + (passport.Line is { IsValid: true } ? "; кабель до нагрузки: "
                + passport.Line.Describe() : string.Empty);
        }
        // Aerodrome sources are read phase-to-neutral at the connector and, likewise, not
        // referred.
        if (passport.IsAerodrome)
        {
            var point = "фазное, на разъёме источника "
                        + "(норма ГОСТ Р 54073 — на разъёме, напряжение не приводится)";
            return point + (passport.Line is { IsValid: true } ? "; кабель до разъёма: "
                + passport.Line.Describe() : string.Empty);
        }

        // Generators are the default case: values are referred to the terminals only when a valid
        // line is given.
        var line = passport.Line;
        return line is { IsValid: true }
            ? "измерено на нагрузке, приведено к выводам генератора по линии: " + line.Describe()
            : "измерено на нагрузке (линия до нагрузки не задана — значения в точке измерения)";
    }

    /// <summary>The short-interruption criteria of the mode being held (ГОСТ Р 54073).</summary>
    private static string Interruption(TrialInterruption interruption, bool direct = false) => !direct
        ? "U < " + TrialText.Number(interruption.VoltageLossPercent, 3) + " % U ном дольше "
          + TrialText.Number(interruption.VoltageLossS, 3) + " с; "
          + "U вне " + TrialText.Number(interruption.VoltageLowPercent, 3) + "…"
          + TrialText.Number(interruption.VoltageHighPercent, 3) + " % U ном или f вне "
          + TrialText.Number(interruption.FrequencyLowPercent, 3) + "…"
          + TrialText.Number(interruption.FrequencyHighPercent, 3) + " % f ном дольше "
          + TrialText.Number(interruption.DeviationS, 3) + " с; нет связи дольше "
          + TrialText.Number(interruption.LinkLossS, 3) + " с"
        : "U < " + TrialText.Number(interruption.VoltageLossPercent, 3) + " % U ном дольше "
          + TrialText.Number(interruption.VoltageLossS, 3) + " с "
          + "(при запуске двигателя — U < 10 % U ном); U вне "
          + TrialText.Number(interruption.VoltageLowPercent, 3) + "…"
          + TrialText.Number(interruption.VoltageHighPercent, 3) + " % "
          + "U ном дольше " + TrialText.Number(interruption.DeviationS, 3) + " с (кроме запуска двигателя); "
          + "нет связи дольше " + TrialText.Number(interruption.LinkLossS, 3) + " с";

    /// <summary>
    /// Null means the value never recovered, NaN means there was no data, and any other value is
    /// printed in seconds with one decimal place.
    /// </summary>
    private static string Recovery(double? seconds) => seconds switch
    {
        null => "не восстановилось",
        { } value when double.IsNaN(value) => "нет данных",
        { } value => ProtocolText.Fixed(value, 1) + " с",
    };

    /// <summary>
    /// False only for a recovery of exactly 0 or NaN; null, meaning no recovery, still yields true.
    /// </summary>
    private static bool HasBandMarks(double? recovery) => !(recovery is 0 or double.NaN);

    /// <summary>
    /// A phase index past the end of the array yields a dash instead of throwing.
    /// </summary>
    private static string Phase(double[] values, int phase) =>
        phase >= values.Length ? "—" : ProtocolText.Fixed(values[phase], 1);

    /// <summary>
    /// Averages only finite values, giving NaN rather than an exception when none remain.
    /// </summary>
    private static double Mean(double[] values)
    {
        var valid = values.Where(double.IsFinite).ToList();
        return valid.Count == 0 ? double.NaN : valid.Average();
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes a dash; anything else is trimmed.
    /// </summary>
    private static string Or(string? text) => string.IsNullOrWhiteSpace(text) ? "—" : text.Trim();

    /// <summary>
    /// Upper-cases only the first character, using TextFormat.Culture, and returns empty text
    /// unchanged.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0], TextFormat.Culture) + text[1..];

    /// <summary>The limit lies close enough to the finite values to be shown beside them.</summary>
    private static bool Near(IEnumerable<double> values, double limit)
    {
        // Spread is the larger of the finite range and 1 % of |max|, and the limit must fall
        // within two spreads of that range: values 10 and 12 give a spread of 2 and accept 6…16,
        // and all values at 100 accept 98…102. With no finite values any limit counts as near.
        var valid = values.Where(double.IsFinite).ToList();
        if (valid.Count == 0) return true;
        var min = valid.Min();
        var max = valid.Max();
        var spread = Math.Max(max - min, Math.Abs(max) * 0.01);
        return limit >= min - 2 * spread && limit <= max + 2 * spread;
    }

    /// <summary>
    /// Holds the inputs for one protocol build. Document starts as null! and must be set before any
    /// Add method runs.
    /// </summary>
    private sealed class Context(TrialFileContent content, TrialDescription description, ProtocolOptions options)
    {
        private int section;
        public TrialFileContent Content { get; } = content;
        public TrialDescription Description { get; } = description;
        public ProtocolOptions Options { get; } = options;
        public ReportDocument Document { get; set; } = null!;
        public TrialOutcome? Outcome { get; } = content.Completion?.Outcome;
        /// <summary>
        /// Prefers the completed outcome's steps when there are any; a missing completion or an
        /// empty list falls back to the recorded step results.
        /// </summary>
        public IReadOnlyList<TrialStepResult> Steps { get; } =
            content.Completion?.Outcome.Steps.Count > 0 ? content.Completion.Outcome.Steps : content.StepResults;
        public DateTimeOffset? Finished => Content.Completion?.Finished;
        /// <summary>
        /// Uses the outcome duration, otherwise the time of the last per-second value, otherwise 0.
        /// </summary>
        public double DurationS => Outcome?.DurationS ?? (Content.Seconds.Count > 0 ? Content.Seconds[^1].TimeS : 0);

        /// <summary>
        /// Pre-increment, so the first heading is numbered 1.
        /// </summary>
        public string Next(string title) => $"{++section}. {title}";

        /// <summary>
        /// Without a finish time the period is open-ended; when both ends fall on the same clock
        /// date only the end time is printed, followed by the duration.
        /// </summary>
        public string Period()
        {
            var from = ProtocolText.DateTime(Description.Started);
            if (Finished is not { } to) return from + " — испытание не завершено";
            var toText = to.DateTime.Date == Description.Started.DateTime.Date
                ? ProtocolText.Time(to) : ProtocolText.DateTime(to);
            return $"{from} — {toText} ({ProtocolText.Clock(DurationS)})";
        }
    }

    /// <summary>
    /// A null list or an index past the end gives null, the same as a stored null element.
    /// </summary>
    internal static double? ValueAt(IReadOnlyList<double?>? values, int index) =>
        values is null || index >= values.Count ? null : values[index];

    /// <summary>
    /// DefaultIfEmpty(NaN) makes an empty or all-non-finite input return NaN instead of throwing;
    /// the Min and Max variants below work the same way.
    /// </summary>
    internal static double FiniteMean(IEnumerable<double> values) =>
        values.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Average();

    internal static double FiniteMin(IEnumerable<double> values) =>
        values.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Min();

    internal static double FiniteMax(IEnumerable<double> values) =>
        values.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Max();
}
