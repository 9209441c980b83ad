/*
 * Builds the closing sections of a trial protocol report by appending headings, a verdict block
 * and neutral paragraphs to the document blocks held by the shared Context. AddConclusion reduces
 * the trial outcome to one summary sentence with a tone and a list of notes, then adds a fixed
 * disclaimer, the description's own notes and those outcome warnings not already in the
 * description. AddMethodology picks one of four processing-method texts from the passport and the
 * norm method, and writes their paragraphs in order. Counted and TypicalStep read the same
 * Context, so the conclusion and the methodology word sampling in the same way.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

public static partial class TrialProtocolBuilder
{
    /// <summary>
    /// Writes the conclusion: a level-1 heading, one ReportVerdict with summary, tone and notes,
    /// then the trailing paragraphs. When there is no outcome, only the warning summary is
    /// produced, the notes list stays empty, and the indicator, rated-load and step notes are never
    /// gathered.
    /// </summary>
    private static void AddConclusion(Context context)
    {
        var description = context.Description;
        var blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(context.Next("Заключение"), 1));
        // Maps the object kind to the noun that opens the summary. Any kind other than genset or
        // battery falls back to the generic noun.
        var kind = description.Passport.Kind switch { TrialObjectKind.Genset => "Установка", TrialObjectKind.Battery => "Батарея", _ => "Источник" };
        var unit = ProtocolText.Unit(description.Passport);
        // Avoids repeating the noun when the unit text already starts with it, ignoring case. For
        // example, unit "Установка АД-100" is used as is, while unit "АД-100" on a genset becomes
        // "Установка АД-100".
        var subject = unit.StartsWith(kind, StringComparison.CurrentCultureIgnoreCase) ? unit : kind + " " + unit;
        var norms = ProtocolText.ConclusionNorms(description.Norms, description.Passport);
        var notes = new List<string>();
        string summary;
        Tone tone;
        var outcome = context.Outcome;
        // A null outcome means the trial file has no result, so the conclusion reports an
        // unfinished trial rather than any conformity statement.
        if (outcome is null)
        {
            summary = "Испытание не завершено: файл испытания не дописан, итога нет.";
            tone = Tone.Warning;
        }
        else
        {
            var criteria = "по показателям, проверенным по программе «" + description.Program.Name + "»";
            // Unreliable indicators are collected before the switch because the note about them is
            // added after it, whatever the outcome kind.
            var untrustworthy = outcome.AllIndicators().Where(item => item.Verdict == TrialVerdict.Unreliable).ToList();
            // Each case sets both summary and tone. The default branch covers every outcome kind
            // not listed, and it is the only branch whose tone can be Success.
            switch (outcome.Kind)
            {
                case TrialOutcomeKind.Interrupted:
                    summary = "Испытание прервано: " + outcome.InterruptReason + ".";
                    tone = Tone.Warning;
                    notes.Add("Результаты пройденных шагов — в сводной таблице и разделе результатов по шагам.");
                    break;
                case TrialOutcomeKind.NotConforms:
                    summary = $"{subject} {criteria}, не соответствует требованиям {norms}.";
                    tone = Tone.Danger;
                    // Adds one note per failure: its caption, the measured value and, only when a
                    // norm is attached, the words "при норме" followed by the norm's description.
                    notes.AddRange(outcome.Failures().Select(failure => failure.Caption + ": " + ProtocolText.Value(failure) + (failure.Norm is not null ? " при норме " + failure.Norm.Describe() : string.Empty)));
                    break;
                case TrialOutcomeKind.Measured:
                    summary = "Измерения выполнены; нормы не заданы — соответствие не оценивалось.";
                    tone = Tone.Warning;
                    break;
                case TrialOutcomeKind.Undetermined:
                    summary = $"{subject} {criteria}: соответствие требованиям {norms} не установлено — ни один нормированный показатель " +
                              "не подтверждён (причины ниже).";
                    tone = Tone.Warning;
                    break;
                default:
                    // Reservations change both the summary wording and the tone. With reservations
                    // the tone is Warning, without them it is Success.
                    var reservations = outcome.HasReservations();
                    summary = reservations
                        ? $"{subject} {criteria}, соответствует требованиям {norms}, с оговорками (ниже)."
                        : $"{subject} {criteria}, соответствует требованиям {norms}.";
                    tone = reservations ? Tone.Warning : Tone.Success;
                    break;
            }

            // The checked-indicators line is inserted at index 0, so it comes before the failure
            // notes or the interruption note that the switch has already added.
            var checkedIndicators = CheckedIndicators(outcome);
            if (checkedIndicators.Count > 0)
            {
                notes.Insert(0, "Проверены показатели: " + string.Join("; ", checkedIndicators) + ".");
            }

            if (untrustworthy.Count > 0)
            {
                // The count in brackets counts unreliable entries, but the listed captions are
                // de-duplicated. For example, three unreliable entries sharing two captions read
                // "(3)" followed by two names.
                notes.Add($"Недостоверны ({untrustworthy.Count}): {string.Join("; ", untrustworthy.Select(item => Lower(item.Caption)).Distinct())} — " +
                          "выбывание ступени или шаг завершён досрочно (см. сводную таблицу).");
            }

            // LoadOffNote may return null, and then no load-off note is added.
            var loadOff = TrialText.LoadOffNote(outcome, context.Description.Passport.Kind);
            if (loadOff is not null)
            {
                notes.Add(loadOff);
            }

            // Normed indicators that were never measured are listed once each by lower-cased
            // caption, and the note is omitted when the list is empty.
            var notMeasured = outcome.NotMeasuredNormed()
                .Select(item => Lower(TrialIndicators.Caption(item.Indicator))).Distinct().ToList();
            if (notMeasured.Count > 0)
            {
                notes.Add("Не измерены нормированные показатели: " + string.Join("; ", notMeasured) + ".");
            }

            // The rated-load voltage, frequency and power-factor notes are written only for the
            // ГОСТ 31540 transient method.
            if (description.Norms.Method == TransientMethod.Gost31540)
            {
                var ratedLoad = outcome.RatedLoad;
                // The voltage and frequency note is written only when a rated-load record exists
                // and Problem reports something for this passport. The actual voltage is shown to
                // one decimal and the frequency to two.
                if (ratedLoad is not null && ratedLoad.Problem(description.Passport) is not null)
                {
                    notes.Add($"U и f при номинальной нагрузке не были установлены номинальными " +
                              $"({ProtocolText.Number(ratedLoad.VoltageV, 1)} В, " +
                              $"{ProtocolText.Number(ratedLoad.FrequencyHz, 2)} Гц; ГОСТ 31540, 6.1.10–6.1.12) — " +
                              "см. «Условия испытаний».");
                }

                // Power factors that are non-finite, zero or negative are ignored. A note is added
                // only when the actual factor differs from the rated one by more than 0.05. For
                // example, 0.72 against a rated 0.80 (difference 0.08) adds a note, while 0.77
                // (difference 0.03) does not.
                if (ratedLoad is not null && double.IsFinite(ratedLoad.PowerFactor) && ratedLoad.PowerFactor > 0 &&
                    Math.Abs(ratedLoad.PowerFactor - description.Passport.RatedPowerFactor) > 0.05)
                {
                    notes.Add($"Испытание не при номинальном коэффициенте мощности: фактический " +
                              $"{ProtocolText.Fixed(ratedLoad.PowerFactor, 2)}, номинальный " +
                              $"{ProtocolText.Fixed(description.Passport.RatedPowerFactor, 2)} " +
                              "(ГОСТ 31540, 6.1.11: если иное не установлено в ТУ).");
                }
            }

            // StepIndex is zero-based and is shown one-based, so step index 0 appears as "Шаг 1".
            notes.AddRange(context.Steps.Where(step => step.FinishedEarly)
                .Select(step => $"Шаг {step.StepIndex + 1} «{step.Caption}» завершён оператором досрочно."));
            // For aerodrome sources, lists the quantities that are not measured and describes how
            // transients were sampled. The wording depends on whether PLC refresh counting was
            // used.
            if (description.Passport.IsAerodrome)
            {
                notes.Add("Не проверялись — комплекс их не измеряет: пик напряжения, коэффициент амплитуды, " +
                          "составляющая напряжения постоянного тока, модуляция напряжения и частоты, сдвиг " +
                          "фазных напряжений, спектры искажения напряжения и модуляции частоты (рис. 2 и 3), " +
                          "скорость изменения частоты из-за ухода (ГОСТ Р 54073-2017, табл. 1). Переходные " +
                          "процессы " + (Counted(context)
                              ? "оценены по новым показаниям измерителя (счётчик обновлений ПЛК)" + TypicalStep(context) + "; наибольший шаг между ними указан в «Сведениях о данных»."
                              : "оценены по каждому опросу измерителя" + TypicalStep(context) + "; наибольший шаг между опросами указан в «Сведениях о данных»."));
            }
        }

        // The verdict block is added in every case, including when there is no outcome, followed
        // by the fixed disclaimer about the tested sample and measurement uncertainty.
        blocks.Add(new ReportVerdict(summary, tone, notes));
        blocks.Add(new ReportParagraph("Результаты относятся только к испытанному образцу. Соответствие определено по измеренным значениям без учёта погрешности измерений.", Tone.Neutral, false, true));
        if (!string.IsNullOrWhiteSpace(description.Notes))
        {
            // The free-text description notes are trimmed and added only when they contain
            // non-whitespace text.
            blocks.Add(new ReportParagraph("Примечание: " + description.Notes.Trim(), Tone.Neutral, false, false));
        }

        // A missing outcome gives an empty warning list. Except drops warnings already present in
        // the description and also collapses repeated warnings into a single line each.
        foreach (var warning in (context.Outcome?.Warnings ?? []).Except(description.Warnings))
        {
            blocks.Add(new ReportParagraph("— " + warning, Tone.Neutral, false, true));
        }
    }

    /// <summary>
    /// Lists the lower-cased, distinct captions of indicators that actually received a verdict
    /// (conforms, not conforms or unreliable). Condition indicators are excluded. The "and not
    /// condition" test applies to the whole verdict pattern, not only to its last alternative.
    /// </summary>
    private static List<string> CheckedIndicators(TrialOutcome outcome)
    {
        return outcome.AllIndicators()
            .Where(item => item.Verdict is TrialVerdict.Conforms or TrialVerdict.NotConforms or TrialVerdict.Unreliable &&
                           !TrialIndicators.IsCondition(item.Indicator))
            .Select(item => Lower(TrialIndicators.Caption(item.Indicator))).Distinct().ToList();
    }

    /// <summary>
    /// Lower-cases only the first character, using the report culture, and leaves the rest as it
    /// is. An empty string is returned unchanged, so text[0] is never read on it.
    /// </summary>
    private static string Lower(string text) => text.Length == 0 ? text : char.ToLower(text[0], TextFormat.Culture) + text[1..];

    /// <summary>
    /// Splits a norm note on ". ", trims each sentence and its trailing dots, drops any sentence
    /// mentioning "свой набор" (case-insensitive) and rejoins the rest, ending each with a period.
    /// For example, "A. B свой набор." gives "A.". If every sentence is dropped, the result is
    /// empty, which the caller checks for.
    /// </summary>
    private static string NormNote(string note)
    {
        return string.Join(" ", note.Split(". ", StringSplitOptions.RemoveEmptyEntries)
            .Select(sentence => sentence.Trim().TrimEnd('.'))
            .Where(sentence => !sentence.Contains("свой набор", StringComparison.OrdinalIgnoreCase))
            .Select(sentence => sentence + "."));
    }

    /// <summary>
    /// Writes the methodology heading, then exactly one text variant. The checks run in order
    /// battery, DC source, then aerodrome or the ГОСТ Р 54073 method, so a passport matching
    /// several of them gets the first match. Anything else gets the generator text built here.
    /// </summary>
    private static void AddMethodology(Context context)
    {
        var description = context.Description;
        var norms = description.Norms;
        var passport = description.Passport;
        var blocks = context.Document.Blocks;
        blocks.Add(new ReportHeading(context.Next("Методика обработки"), 1));
        // Recovery half-bands at 100 % load, where true selects voltage and false selects
        // frequency. When the norm set gives none, 1.0 % and 0.5 % are used. The voltage band is
        // also passed to the DC text, while the frequency band is used only in the generator text.
        var recoveryVoltage = norms.RecoveryHalfBand(true, 100) ?? 1.0;
        var recoveryFrequency = norms.RecoveryHalfBand(false, 100) ?? 0.5;
        if (passport.IsBattery)
        {
            BatteryMethodology(context);
            return;
        }

        if (passport.IsDcSource)
        {
            DirectMethodology(context, recoveryVoltage);
            return;
        }

        if (passport.IsAerodrome || norms.Method == TransientMethod.Gost54073)
        {
            AerodromeMethodology(context);
            return;
        }

        // The paragraphs of the generator text, in print order. The sampling sentence changes with
        // Counted. The transient-deviation reference depends on whether the method is ГОСТ 31540.
        // The norm-selection paragraph gets the filtered note only for built-in norms whose note
        // is non-blank and still non-empty after NormNote.
        var paragraphs = new[]
        {
            "Данные. Установившиеся режимы оцениваются по средним за 1 с, которые считает сам измеритель, — одно " +
            "значение в секунду. Переходы — по быстрым значениям измерителя, без усреднения за 1 с: " +
            (Counted(context)
                ? "каждое новое показание" + TypicalStep(context) +
                  " (по счётчику обновлений ПЛК; повтор прежнего показания не учитывается). Провал короче шага " +
                  "между показаниями может быть не зафиксирован; наибольший шаг указан для каждого перехода, пропуск " +
                  "больше " + TrialText.Number(0.5, 1) + " с — показатели перехода недостоверны."
                : "каждый опрос модуля" + TypicalStep(context) + ". Провал короче шага между опросами может быть не " +
                  "зафиксирован; наибольший шаг указан для каждого перехода."),
            $"Напряжение — {MeasurementPoint(passport)}. Отклонения напряжения и частоты — в процентах от " +
            $"номинальных значений паспорта ({TrialText.Number(passport.RatedVoltageV, 3)} В, {
                TrialText.Number(passport.RatedFrequencyHz, 3)} Гц).",
            "Установление: величины " + TrialText.Number(10, 3) + " с подряд в полосе вокруг своего среднего " +
            $"(напряжение ±{TrialText.Number(recoveryVoltage, 2)} %, частота ±{TrialText.Number(recoveryFrequency, 2)} % при нагрузке 100 %; по набору норм). " +
            "Установившийся режим — средние за окно оценки после установления; δU и δf — половина размаха к номиналу " +
            "(ГОСТ 31540, 110).",
            "Переход: момент перехода — по изменению активной мощности, без него — по подтверждению ПЛК или команде. " +
            "Переходное отклонение — наибольшее отклонение от " + (norms.Method == TransientMethod.Gost31540
                ? "допустимого установившегося значения (ГОСТ 31540, 111)"
                : "номинального значения, частоты при сбросе — от начального (ГОСТ ISO 8528-5)") +
            ". Время восстановления — от момента перехода до возврата в полосу восстановления вокруг нового " +
            "установившегося значения (полоса — по набору норм для уровня нагрузки).",
            "Строка нормы выбирается по показателю, направлению перехода (наброс или сброс), его величине " +
            "(«≈100 %» — от 85 % P ном, «≈50 %» — от 35 до 65 % P ном), уровню нагрузки и приводу; из подходящих " +
            "строк берётся самая точная." + (norms.BuiltIn && !string.IsNullOrWhiteSpace(norms.Note) && NormNote(norms.Note) is { Length: > 0 } normNote
                ? " " + normNote
                : string.Empty),
            "Шаг, завершённый оператором досрочно: оценка — по записанным данным; окно оценки установившегося режима " +
            "короче 1 мин и переход, оборванный до восстановления, — «недостоверно».",
        };
        // Each paragraph becomes its own neutral block with the same flags, in array order.
        foreach (var paragraph in paragraphs)
        {
            blocks.Add(new ReportParagraph(paragraph, Tone.Neutral, false, true));
        }
    }

    /// <summary>
    /// Returns the sentence on temperature correction of capacity for a battery passport. There are
    /// three outcomes: no correction when no rule exists, the РД 34.50.502-91 mean-temperature
    /// formula, or the standard start-of-discharge formula with a reference chosen by battery kind.
    /// </summary>
    private static string CorrectionMethod(GensetPassport passport)
    {
        var range = BatteryKinds.TemperatureRange(passport);
        var rule = BatteryMath.CorrectionRule(passport);
        // A null rule means capacity is not corrected. The text then names the temperature range
        // and source that the standard sets for the discharge.
        if (rule is null)
        {
            return $"Ёмкость к температуре не приводится: стандарт задаёт разряд при {range.Text} ({range.Source}).";
        }

        // The РД 34.50.502-91 method corrects to 20 °C from the mean electrolyte temperature over the
        // discharge. Otherwise the standard formula uses the temperature at the start of the
        // discharge.
        if (passport.CorrectionMethod == BatteryCorrection.Rd34)
        {
            return "Приведение к 20 °C по РД 34.50.502-91 (4.5.8): C20 = Cф / (1 + α · (t − 20)), t — средняя " +
                   "температура электролита за разряд (среднее замеров оператора: в начале, во время разряда — " +
                   "по табл. 6 каждые 2 ч при 10-часовом и каждый час при 3-часовом, " +
                   $"в конце), {rule}; таблица — для {range.Text}. Разряд мощностью: так же приводится время " +
                   "разряда и сравнивается со временем по таблице изготовителя.";
        }

        // VRLA lead-acid batteries cite the 60896-21 clauses, and every other battery kind cites
        // 60896-11.
        var reference = passport.BatteryKind == BatteryKind.LeadAcidVrla
            ? "ГОСТ Р МЭК 60896-21-2013, 6.11.11–6.11.12"
            : "ГОСТ Р МЭК 60896-11-2015, 14.7–14.8";
        return $"Приведение к опорной температуре ({reference}): C пр = C / (1 + λ · (θ − θ опорн)), θ — " +
               $"температура в начале разряда (ввёл " + $"оператор; по стандарту — {range.Text}, {range.Source}), {rule}. " +
               "Разряд мощностью: так же приводится время разряда и сравнивается со временем по таблице изготовителя.";
    }

    /// <summary>
    /// Writes the battery methodology paragraphs in order. The last paragraph before the early-stop
    /// note embeds CorrectionMethod, so the correction wording follows the passport's correction
    /// method and battery kind.
    /// </summary>
    private static void BatteryMethodology(Context context)
    {
        var passport = context.Description.Passport;
        foreach (var paragraph in new[]
        {
            "Данные. Комплект Щ01П (вольтметр и амперметры, ток — их сумма) опрашивается непрерывно; разряд " +
            "оценивается по одному значению в секунду (последнему за секунду), защитные условия — по каждому опросу модуля, не дожидаясь значения за секунду.",
            "Напряжение — " + MeasurementPoint(passport) + ".",
            "Нагрузка — сопротивлением ступеней: напряжение по мере разряда падает, и уставка группы пересчитывается " +
            "по измеренному напряжению (ток: R = U / I; мощность: R = U² / P), чтобы ток (мощность) оставался возможно " +
            "ближе к заданному; точность — наименьшей ступенью. Отклонение от задания — без первых " + TrialText.Number(10, 3) +
            " с разряда (подбор ступеней).",
            "Конец разряда — первое из " + 3 + " посекундных значений подряд не выше конечного напряжения; нагрузка снимается сразу.",
            "Отданная ёмкость — интеграл измеренного тока по посекундным значениям (трапеции; разрыв в данных учитывается не длиннее " + TrialText.Number(5, 3) +
            " с), энергия — так же по мощности. " + CorrectionMethod(passport),
            "Проверка автономии: батарея годна, если за заданное время напряжение по посекундным значениям ни разу не опустилось до конечного.",
            "Разряд, не доведённый до конечного напряжения (оператор, защитный останов): отданная ёмкость — нижняя граница фактической; " +
            "норма считается выполненной, только если уже она не меньше нормы, иначе — «недостоверно».",
        })
        {
            context.Document.Blocks.Add(new ReportParagraph(paragraph, Tone.Neutral, false, true));
        }
    }

    /// <summary>
    /// Writes the aerodrome or ГОСТ Р 54073 methodology. The sampling and envelope-duration
    /// sentences switch between "new readings" and "polls" according to Counted, so durations are
    /// described as multiples of the matching data step.
    /// </summary>
    private static void AerodromeMethodology(Context context)
    {
        var passport = context.Description.Passport;
        foreach (var paragraph in new[]
        {
            "Данные. Установившиеся режимы оцениваются по средним за 1 с, которые считает сам измеритель, — одно " +
            "значение в секунду. Переходы — по быстрым значениям измерителя, без усреднения за 1 с: " + (Counted(context)
                ? $"каждое новое показание{TypicalStep(context)} (по счётчику обновлений ПЛК; шаг данных — время между новыми показаниями, " +
                  $"пропуск больше {TrialText.Number(0.5, 1)} с — показатели перехода недостоверны)."
                : $"каждый опрос модуля{TypicalStep(context)} (шаг данных — время между опросами)."),
            $"Напряжение — {MeasurementPoint(passport)}. Нормы установившегося режима (ГОСТ Р 54073-2017, " +
            "табл. 1) — в вольтах и герцах: фазное напряжение (номинальное " + $"{TrialText.Number(passport.RatedPhaseVoltageV, 3)} В), " +
            "частота, небаланс фазных — наибольшее минус " + "наименьшее среднее фазное, коэффициент искажения синусоидальности напряжения — на каждом уровне нагрузки.",
            "Установление: величины 10 с подряд в полосе вокруг своего среднего. Установившийся режим — наименьшее и " +
            "наибольшее посекундное значение за окно оценки после установления.",
            "Переход (ГОСТ Р 54073-2017, приложение А): для каждого уровня за полосой установившегося режима " +
            "огибающей (её последней точкой) находится наибольшая длительность, сколько значение подряд было за этим " +
            "уровнем; точка «длительность — уровень» должна лежать внутри огибающей. Напряжение — каждая фаза " +
            "отдельно. " + (Counted(context)
                ? "Длительность по новым показаниям кратна шагу данных: серия из n показаний — n шагов; "
                : "Длительность по опросам кратна шагу данных: серия из n опросов — n шагов; ") +
                "участок огибающей короче шага данных не различим. Начало перехода — по изменению активной мощности, без него — по подтверждению ПЛК или команде.",
            "Огибающие ненормальной работы — граница прерывания испытания: выход за них (от последней команды на " +
            "изменение нагрузки) прерывает испытание со снятием нагрузки.",
            "Шаг, завершённый оператором досрочно: оценка — по записанным данным; окно оценки установившегося режима " +
            "короче 1 мин и переход, оборванный до конца записи, — «недостоверно».",
        })
        {
            context.Document.Blocks.Add(new ReportParagraph(paragraph, Tone.Neutral, false, true));
        }
    }

    /// <summary>
    /// Writes the DC-source methodology. voltageBand is the voltage recovery half-band chosen by
    /// AddMethodology, either from the norm set or the 1.0 % default, and it is printed as the
    /// settling band around the setpoint.
    /// </summary>
    private static void DirectMethodology(Context context, double voltageBand)
    {
        var passport = context.Description.Passport;
        foreach (var paragraph in new[]
        {
            "Данные. Комплект Щ01П (вольтметр и амперметры, ток — их сумма) опрашивается непрерывно, структура ПЛК " +
            "обновляется каждый опрос. Установившиеся режимы — по одному значению в секунду (последнему за секунду), " +
            "переходы и запуск двигателя — по каждому опросу модуля" + TypicalStep(context) + ".",
            "Напряжение — " + MeasurementPoint(passport) + ". Нагрузка — сопротивлением ступеней: ток уровня (% I ном) " +
            "задаётся при напряжении уставки " + $"источника {TrialText.Number(passport.SetpointVoltageV, 2)} В (R = U уст / I); " +
            "при другом напряжении ток пропорционален ему. Отклонение " + "нагрузки от заданной — по току, приведённому к напряжению уставки.",
            $"Установление: напряжение {TrialText.Number(10, 3)} с подряд в полосе ±{TrialText.Number(voltageBand, 2)} % уставки вокруг " +
            "своего среднего. Установившийся режим — наименьшее и наибольшее посекундное напряжение окна оценки (полоса нормы), " +
            "отклонение от уставки — посекундное значение, дальше всех ушедшее от уставки; дрейф — среднее последней " +
            "минуты минус среднее первой (окно не короче 5 мин); изменение напряжения от холостого хода до номинального " +
            "тока — по средним этих режимов.",
            "Переход: момент перехода — по изменению мощности, без него — по подтверждению ПЛК или команде. Провал " +
            "(наброс) и выброс (сброс) — наибольшее отклонение напряжения после перехода от среднего за секунду до " +
            "команды, % уставки. Время возврата — от момента перехода до первого опроса в полосе после последнего " +
            "выхода из неё: полоса — полоса установившегося напряжения нормы (ГОСТ Р 54073, п. 4.5), без неё — " +
            "± полоса восстановления около нового установившегося значения. Огибающая рис. 9 — по приложению А " +
            "ГОСТ Р 54073 (длительность за уровнем — уровень), огибающая рис. 11 — граница прерывания испытания.",
            "Ограничение тока: нагрузка выше тока ограничения по паспорту; ограничение наступило, если среднее " +
            "напряжение окна (без первых 2 с) ниже уставки больше чем на " + TrialText.Number(5, 0) +
            " % — тогда ток ограничения — средний ток окна.",
            "Запуск двигателя (ГОСТ Р 54073, п. 5.2.2.4): ступени тока профиля паспорта сопротивлением при напряжении " +
            "уставки; время ниже уровня — суммарно за запуск, восстановление — от начала запуска до первого опроса не " +
            "ниже уровня после последнего опроса ниже него. На время запуска испытание прерывается, только если " +
            "напряжения нет совсем (ниже 10 % U ном).",
            "Шаг, завершённый оператором досрочно: оценка — по записанным данным; окно оценки установившегося режима " +
            "короче 1 мин и переход, оборванный до восстановления, — «недостоверно».",
        })
        {
            context.Document.Blocks.Add(new ReportParagraph(paragraph, Tone.Neutral, false, true));
        }
    }

    /// <summary>
    /// RefreshCounted is nullable, and only an explicit true counts. Both null and false select the
    /// per-poll wording.
    /// </summary>
    private static bool Counted(Context context) => context.Description.RefreshCounted == true;

    /// <summary>
    /// Gives the "between new readings" or "between polls" phrase, chosen by the same Counted test
    /// as the other texts.
    /// </summary>
    private static string StepBetween(Context context) =>
        Counted(context) ? "между новыми показаниями" : "между опросами";

    /// <summary>
    /// Derives the typical fast-sample interval in milliseconds. Consecutive samples are paired
    /// only within each fast window, never across windows. Non-positive and non-finite differences
    /// are dropped, and the value at index Count/2 of the sorted list is returned, which is the
    /// upper middle for an even count. For example, steps 20, 20, 40 and 100 give 40. The result is
    /// null when no window has two usable samples.
    /// </summary>
    private static double? TypicalStepMs(Context context)
    {
        var steps = context.Content.FastWindows.SelectMany(window => window.Samples.Zip(window.Samples.Skip(1), (before, after) => (after.TimeS - before.TimeS) * 1000))
            .Where(step => step > 0 && double.IsFinite(step)).Order().ToList();
        return steps.Count == 0 ? null : steps[steps.Count / 2];
    }

    /// <summary>
    /// Gives ", обычно раз в N мс" with N rounded to whole milliseconds, or an empty string when no
    /// typical step exists. Callers can therefore append it without checking.
    /// </summary>
    private static string TypicalStep(Context context)
    {
        return TypicalStepMs(context) is { } step ? ", обычно раз в " + ProtocolText.Number(step, 0) + " мс" : string.Empty;
    }

    /// <summary>
    /// Builds the sample-count field for one fast window. Its label follows Counted, its value is
    /// the window's sample count, and the largest gap is taken from the transient stats.
    /// </summary>
    private static ReportField WindowSamples(Context context, TrialFastWindow window, TransientStats stats) =>
        Counted(context)
            ? new ReportField("Новых показаний в окне", window.Samples.Count + $", наибольший шаг между ними {ProtocolText.Number(stats.MaxGapMs, 0)} мс", Tone.Neutral)
            : new ReportField("Опросов в окне", window.Samples.Count + $", наибольший шаг между опросами {ProtocolText.Number(stats.MaxGapMs, 0)} мс", Tone.Neutral);
}
