/*
 * Presents the runtime's trial service to the UI. Tick calls Update, which re-reads the service's
 * current run, swaps the progress view model when the run instance changes, and recomputes the
 * status line and pending-unload flags. Operator actions (stop, drop now, finish step early,
 * unload an interrupted trial) each confirm through DialogService before calling the run or
 * service. SaveProtocolAsync turns a trial file into a protocol or act document, writes it as PDF
 * or DOCX, records the issue and can open the result. Navigation to the wizard is passed to
 * delegates that the host assigns.
 */
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;
using MivoNia.Reports;
using MivoNia.Reports.Protocol;
using MivoNia.Runtime;
using MivoNia.Runtime.Trials;

namespace MivoNia.App.ViewModels.Trials;

public sealed partial class TrialHub : ObservableObject
{
    /// <summary>
    /// Static, so every hub reuses one painter; it is handed to the report builders as
    /// ProtocolOptions.Graphics.
    /// </summary>
    private static readonly ProtocolPainter Painter = new();

    private readonly MivoNiaRuntime runtime;
    private readonly DialogService dialogs;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProgress))]
    private TrialProgressViewModel? progress;

    [ObservableProperty]
    private bool isRunning;

    [ObservableProperty]
    private bool hasPendingUnload;

    [ObservableProperty]
    private bool canUnloadPending;

    /// <summary>
    /// A plain field, not an observable one: it guards UnloadPendingAsync against re-entry while
    /// the service call is awaited, and Update folds it into CanUnloadPending so the button is
    /// disabled meanwhile.
    /// </summary>
    private bool unloadingPending;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private string pendingUnloadText = string.Empty;

    public TrialHub(MivoNiaRuntime runtime, DialogService dialogs)
    {
        this.runtime = runtime;
        this.dialogs = dialogs;
        // Service may be null; IsAvailable exposes that, and every member reaches it through
        // null-conditional access.
        Service = runtime.Trials;
        // Runs once here so the properties already reflect a run in progress before the first
        // Tick.
        Update();
    }

    public TrialService? Service { get; }
    public bool IsAvailable => Service is not null;
    public bool HasProgress => Progress is not null;
    public MivoNiaRuntime Runtime => runtime;
    public DialogService Dialogs => dialogs;

    /// <summary>
    /// Запрос FSP9: единственный активный ProgressVM открывается на визарде
    /// (кнопка «К испытанию» и баннер плавающего чипа).
    /// </summary>
    public Action? OpenProgressRequested { get; set; }

    /// <summary>Запрос FSP9: выбранная группа открывается на визарде запуска (стадия 1).</summary>
    public Action<string>? OpenLaunchRequested { get; set; }

    /// <summary>
    /// Does nothing when no host has assigned the delegate.
    /// </summary>
    public void OpenProgress() => OpenProgressRequested?.Invoke();

    public void OpenLaunch(string groupId) => OpenLaunchRequested?.Invoke(groupId);

    /// <summary>Идущее испытание этой группы, иначе <see langword="null"/> (FSP9).</summary>
    public TrialRun? RunningFor(string groupId)
    {
        var run = Service?.Current;
        // Yields a run only while it is Running and its group id matches case-insensitively; a
        // finished or stopped current run gives null.
        return run is not null && run.Status == TrialRunStatus.Running
            && run.Group.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase) ? run : null;
    }

    /// <summary>Текст плавающего баннера: программа · шаг · время (FSP8/FSP9).</summary>
    public static string Banner(TrialRun run)
    {
        var progress = run.Progress;
        // The step number is clamped to at least 1, so before the first step starts the banner
        // reads "шаг 1 из N" rather than step 0.
        return $"Идёт испытание · {ShortProgram(run.Description.Program.Name)} · " +
               $"шаг {Math.Max(1, progress.StepNumber)} из {progress.StepCount} · " +
               TrialLooks.Clock(progress.ElapsedS);
    }

    /// <summary>Префикс программы до «. » — для строки статуса короче (FSP8).</summary>
    public static string ShortProgram(string name)
    {
        var dot = name.IndexOf(". ", StringComparison.Ordinal);
        // Cuts only when ". " occurs at positions 1 to 8: "A1. Load" gives "A1", while a name
        // starting with ". " or with a longer prefix is returned whole.
        return dot > 0 && dot <= 8 ? name[..dot] : name;
    }

    public async Task StopAsync(TrialRun run)
    {
        if (run.Status != TrialRunStatus.Running)
        {
            return;
        }
        // Снятие уже идёт (FSP6) — плавная остановка не перезапускается,
        // предлагается сбросить остаток сразу.
        if (run.Unloading is not null)
        {
            await DropNowAsync(run);
            return;
        }

        // StopMessage decides whether the dialog gets a second button; when it does not, the
        // alternative text is empty.
        var (message, alternative) = StopMessage(run.StopPlan());
        var choice = await dialogs.ChooseAsync(
            "Остановить испытание", message,
            alternative ? "Остановить, снять плавно" : "Остановить испытание",
            alternative ? "Сбросить сразу" : string.Empty,
            danger: alternative, cancelText: "Отмена");
        // Confirm stops with the planned unload, Alternative drops everything at once, and any
        // other choice leaves the run untouched.
        if (choice == DialogChoice.Confirm)
        {
            run.Stop();
        }
        else if (choice == DialogChoice.Alternative)
        {
            // FSP10: резкий сброс.
            run.Stop(immediate: true);
        }
    }

    /// <summary>
    /// Предупреждение остановки (FSP10) — состояние и путь из
    /// <see cref="TrialRun.StopPlan"/>: итог испытания и, когда нагрузка снимается
    /// не одним шагом, — «плавно за N ступеней: … → 0», наибольший сброс и окно 3…15 с.
    /// Вариант «Сбросить сразу» предлагается только когда сброс плавный.
    /// </summary>
    public static (string Message, bool Alternative) StopMessage(TrialStopPlan plan)
    {
        // Russian plural agreement for "step": 1 and 21 give "ступень", 2–4 and 22–24 give
        // "ступени", while 11–14 and 5–20 give "ступеней"; for 12, last is 2 but lastTwo is 12, so
        // "ступеней".
        static string StepsWord(int count)
        {
            var last = count % 10;
            var lastTwo = count % 100;
            if (last == 1 && lastTwo != 11)
            {
                return "ступень";
            }
            if (last is >= 2 and <= 4 && lastTwo is not (>= 12 and <= 14))
            {
                return "ступени";
            }
            return "ступеней";
        }

        // The checks run in this order: no load, battery, one level, several levels. Battery comes
        // before the single-level case, so a battery discharge never offers the alternative.
        if (plan.LevelsKw.Count == 0)
        {
            return ("Остановить испытание? Нагрузки нет. Итог испытания — " +
                "«прервано: остановлено оператором»; результаты пройденных шагов сохранятся.", false);
        }
        if (plan.Battery)
        {
            return ($"Остановить испытание? Разряд прервётся, нагрузка {TrialText.Number(plan.LoadKw, 1)} {plan.Unit} снимется сразу. " +
                "Итог испытания — «прервано: остановлено оператором»; отданная ёмкость, замеры и результаты пройденных шагов сохранятся.", false);
        }

        var load = TrialText.Number(plan.LoadKw, 1);
        if (plan.LevelsKw.Count == 1)
        {
            return ($"Остановить испытание? Нагрузка {load} {plan.Unit} снимется одним шагом — " +
                $"в пределах наибольшего сброса {TrialText.Number(plan.MaxDropPercent, 1)} % {plan.Base}. " +
                "Итог испытания — «прервано: остановлено оператором»; результаты пройденных шагов сохранятся.", false);
        }

        // The drop limit names its source: the source or installation passport, depending on
        // Direct, or a note that the passport sets none.
        var limit = $"не больше {TrialText.Number(plan.MaxDropPercent, 1)} % {plan.Base} за раз" +
            (plan.DropFromPassport
                ? $" — наибольший сброс по паспорту {(plan.Direct ? "источника" : "установки")}"
                : " — наибольший сброс в паспорте не задан");
        // This is the only branch that returns true, so "Сбросить сразу" is offered only for a
        // multi-level unload.
        return ($"Остановить испытание? Нагрузка {load} {plan.Unit} снимется плавно за {plan.LevelsKw.Count} {StepsWord(plan.LevelsKw.Count)}: " +
            $"{load} → {plan.PathText} ({limit}); между ступенями — 3…15 с, пока {(plan.Direct ? "U не вернётся" : "U и f не вернутся")} в допуск.\n\n" +
            "«Сбросить сразу» — снять всю нагрузку одним шагом (резкий сброс для " +
            $"{(plan.Direct ? "источника" : "установки")}). Итог испытания — «прервано: остановлено оператором»; результаты пройденных шагов сохранятся.", true);
    }

    /// <summary>«Сбросить сразу» во время плавного снятия: резкий сброс всего остатка (FSP6/FSP10).</summary>
    public async Task DropNowAsync(TrialRun run)
    {
        var unloading = run.Unloading;
        if (unloading is null)
        {
            return;
        }

        // Counts the levels not yet applied: with 5 levels and 2 done, the dialog reports 3.
        var remaining = unloading.LevelsKw.Count - unloading.Done;
        if (await dialogs.ConfirmAsync(
            "Сбросить нагрузку сразу",
            $"Нагрузка снимается плавно: осталось ступеней — {remaining}. Сбросить всю оставшуюся нагрузку одним шагом? Для установки это резкий сброс.",
            "Сбросить сразу", danger: true))
        {
            run.DropNow();
        }
    }

    /// <summary>
    /// Завершение шага оператором досрочно (PC5) — подтверждение, потому что
    /// результаты шага помечаются «завершён оператором досрочно». Для
    /// выдержки подтверждение называет прошедшее время и наименьшее окно оценки;
    /// разряд — прошедшее время, ёмкость и конечное напряжение.
    /// </summary>
    public async Task FinishStepAsync(TrialRun run)
    {
        // Returns silently when the run does not allow finishing a step.
        if (!run.CanFinishStep)
        {
            return;
        }
        var progress = run.Progress;

        // A discharge takes precedence over the hold path, and its confirmation is always shown as
        // dangerous.
        if (run.Discharge is { } discharge)
        {
            if (await dialogs.ConfirmAsync("Завершить разряд досрочно", FinishDischargeText(discharge),
                "Завершить разряд", danger: true))
            {
                run.FinishStep();
            }
            return;
        }

        // Whether the confirmation is styled as dangerous comes from FinishStepHold.
        var (detail, danger) = FinishStepHold(run.HoldProgress, run.MinEarlyWindowS);
        if (await dialogs.ConfirmAsync("Завершить шаг досрочно",
            $"Завершить шаг {progress.StepNumber} «{progress.StepCaption}» и перейти к следующему? {detail} " +
            "Нагрузка останется на уровне шага. В результатах и протоколе — пометка «шаг завершён оператором досрочно».",
            "Завершить шаг", danger: danger))
        {
            run.FinishStep();
        }
    }

    /// <summary>
    /// The share of nominal capacity appears only when Percent has a value; the closing verdict
    /// depends on Autonomy.
    /// </summary>
    public static string FinishDischargeText(TrialDischargeProgress discharge) =>
        $"Завершить разряд, не дожидаясь конечного напряжения {TrialText.Number(discharge.EndVoltageV, 2)} В? " +
        $"Прошло {TrialText.Duration(discharge.ElapsedS)} разряда, отдано {TrialText.Number(discharge.CapacityAh, 2)} А·ч" +
        $"{(discharge.Percent is { } percent ? $" ({TrialText.Number(percent, 1)} % номинала)" : string.Empty)}. " +
        $"{(discharge.Autonomy
            ? "Проверка автономии не доведена до конца — её показатель будет «недостоверно»."
            : "Ёмкость, уже не меньше нормы, — «соответствует», иначе показатель будет «недостоверно».")} " +
        $"Нагрузка снимется, в результатах и протоколе — «разряд завершён оператором досрочно».";

    /// <summary>Деталь подтверждения досрочного завершения выдержки: меньше наименьшего окна — предупреждение.</summary>
    public static (string Text, bool Danger) FinishStepHold(TrialHoldWindow? window, double minWindowS)
    {
        // No hold window means steady state was never reached, which is always treated as
        // dangerous.
        if (window is null)
        {
            return ("Шаг ещё не вышел на установившийся режим: режим не будет оценён, " +
                "переход, не успевший восстановиться, — «недостоверно».", true);
        }
        var elapsed = TrialText.Duration(window.ElapsedS);
        var planned = TrialText.Duration(window.PlannedS);
        // Compares elapsed time with the smallest evaluation window: for example, 40 s elapsed
        // against a 60 s minimum gives the "недостоверно" warning with Danger true.
        return window.ElapsedS < minWindowS
            ? ($"Прошло {elapsed} из {planned} выдержки: установившийся режим будет оценён по {elapsed} — " +
              $"меньше {TrialText.Duration(minWindowS)}, показатели шага будут помечены «недостоверно».", true)
            : ($"Прошло {elapsed} из {planned} выдержки: установившийся режим будет оценён по {elapsed}.", false);
    }

    /// <summary>
    /// Сохранение протокола: диалог есть всегда (PDF/DOCX); <paramref name="target"/> — путь
    /// без диалога для пакета «Экспортировать всё». <paramref name="open"/> — открывать
    /// сохранённый файл (для пакета — нет, их много). <paramref name="content"/> — листинг:
    /// страница испытаний разобрала его уже, пакет «Экспортировать всё» — тоже; не дан —
    /// читается из файла. Первая выдача и методика берутся из записей выдачи протокола (PR6).
    /// </summary>
    public async Task<ProtocolSaved?> SaveProtocolAsync(
        string trialPath, TrialFileContent? content = null, string? target = null, bool open = true, bool act = false)
    {
        // A given target skips the dialog. Otherwise the suggested name is the trial file's name
        // with .pdf, prefixed "Акт ·" for an act.
        var path = target ?? (act
            ? dialogs.SaveFile("Акт PDF (*.pdf)|*.pdf|Документ Word (*.docx)|*.docx",
                $"Акт · {Path.GetFileNameWithoutExtension(trialPath)}.pdf", "Сохранить акт контрольного разряда")
            : dialogs.SaveFile("Протокол PDF (*.pdf)|*.pdf|Документ Word (*.docx)|*.docx",
                $"{Path.GetFileNameWithoutExtension(trialPath)}.pdf", "Сохранить протокол испытания"));
        // A cancelled dialog returns null before anything is read or written.
        if (path is null)
        {
            return null;
        }
        // The trial file is parsed on the thread pool, and only when the caller did not supply the
        // content.
        content ??= await Task.Run(() => TrialFileReader.Read(trialPath));
        // The act check runs after the path is chosen and before any rendering, so a non-battery
        // trial throws without writing a file.
        if (act && !BatteryActBuilder.CanBuild(content))
        {
            throw new InvalidOperationException("Акт составляется только по разряду аккумуляторной батареи.");
        }
        // Without a service, default settings supply the library requisites and methodology.
        var settings = Service?.Settings ?? new TrialSettings();
        string? warning = null;
        // Реквизиты — из паспорта испытания, иначе — из библиотеки.
        var requisites = content.Description?.Requisites;
        // The library requisites are used only when the trial description has none; a logo that
        // cannot be read becomes a warning instead of failing the save.
        if (requisites is null)
        {
            requisites = new TrialRequisites
            {
                Organization = settings.Organization,
                Address = settings.Address,
                Details = settings.Details,
            };
            if (!string.IsNullOrWhiteSpace(settings.LogoFile))
            {
                try
                {
                    requisites.Logo = File.ReadAllBytes(settings.LogoFile);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    warning = JoinWarning(warning, "Логотип организации не прочитан (" + ex.Message + ") — протокол без него.");
                }
            }
        }
        if (string.IsNullOrWhiteSpace(requisites.Organization))
        {
            // The missing-requisites notice is placed before any logo warning. When there is none,
            // JoinWarning appends a trailing space, which Trim removes.
            warning = JoinWarning(RequisitesMissing + " Шапка протокола — без них.", warning ?? string.Empty).Trim();
        }
        // Captured once, so the document's issue time, the first-issue lookup and the recorded
        // issue all use the same instant.
        var issued = DateTimeOffset.Now;
        // An act neither reads nor writes protocol issue records, so FirstIssued and the recorded
        // methodology stay null for it.
        var issues = act ? null : TrialProtocolIssues.Read(trialPath);
        var firstIssued = act ? null : TrialProtocolIssues.FirstIssuedBefore(issues, issued);
        // Методика берётся из записи последней выдачи (PR6), не из библиотеки — смена
        // библиотеки не перечеркивает прошлые протоколы.
        var methodology = issues?.Methodology ?? settings.ProtocolMethodology;
        var options = new ProtocolOptions
        {
            Organization = requisites.Organization,
            Address = requisites.Address,
            Details = requisites.Details,
            Logo = requisites.Logo,
            FileName = Path.GetFileName(trialPath),
            Graphics = Painter,
            Issued = issued,
            FirstIssued = firstIssued,
            Methodology = methodology,
            Issuer = new ProtocolIssuer(ProtocolPlace.Program, AppInfo.Product),
        };
        // The format follows the chosen extension; anything other than .docx is written as PDF.
        var docx = path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);
        // Building and serialising happen off the UI thread into memory, so the file is written
        // only after the whole document has rendered.
        var bytes = await Task.Run(() =>
        {
            var document = act
                ? BatteryActBuilder.Build(content, options)
                : TrialProtocolBuilder.Build(content, options);
            using var stream = new MemoryStream();
            if (docx)
            {
                DocxReportWriter.Write(document, stream);
            }
            else
            {
                PdfReportWriter.Write(document, stream);
            }
            return stream.ToArray();
        });
        await File.WriteAllBytesAsync(path, bytes);
        // Recorded only after the file write succeeds; a failed save throws before this and leaves
        // no issue entry.
        if (!act)
        {
            // Запись выдачи протокола (PR6): дата и методика.
            TrialProtocolIssues.Record(trialPath, issued, methodology);
        }
        if (open)
        {
            // Файл уже сохранён — провал запуска вторичен: сообщение, не ошибка.
            try
            {
                // Shell execution opens the file in whatever application the system associates
                // with its extension.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                warning = JoinWarning(warning, "Файл не открыт: " + ex.Message);
            }
        }
        // Path and accumulated warnings, or a null warning when nothing went wrong.
        return new ProtocolSaved(path, warning);
    }

    public const string RequisitesMissing =
        "Реквизиты организации для протокола не заполнены — Испытания → Библиотека → Организация.";

    /// <summary>
    /// Joins with a single space: (null, "b") gives "b", and ("a", "b") gives "a b".
    /// </summary>
    internal static string JoinWarning(string? first, string second) =>
        first is null ? second : first + " " + second;

    public void Tick(bool visible)
    {
        // Update runs first, so a newly created progress view model receives this same tick.
        Update();
        Progress?.Tick(visible);
    }

    private void Update()
    {
        var run = Service?.Current;
        // Reference comparison: a new view model is built only for a different run instance, and
        // the same run keeps its existing view model and state.
        if (!ReferenceEquals(run, Progress?.Run))
        {
            Progress = run is null ? null : new TrialProgressViewModel(run, this);
        }

        // The status line is empty unless the current run is Running.
        IsRunning = run?.Status == TrialRunStatus.Running;
        StatusText = IsRunning && run is not null
            ? $"Испытание: шаг {Math.Max(1, run.Progress.StepNumber)} из {run.Progress.StepCount} · {TrialLooks.Clock(run.Progress.ElapsedS)}"
            : string.Empty;

        // Ждущее снятие прерванного испытания (FSP6/PR5): статус — вне страницы,
        // кнопка — когда модули прерванного испытания снова на связи.
        var pending = Service?.PendingUnload;
        HasPendingUnload = pending is not null;
        PendingUnloadText = pending?.Text ?? string.Empty;
        // The button is available only while the interrupted trial's modules are reachable and no
        // unload is already under way.
        CanUnloadPending = pending is { Reachable: true } && !unloadingPending;
    }

    /// <summary>
    /// «Снять нагрузку испытания» для модуля(ей) прерванного испытания (FSP6): одним шагом
    /// (уставка 0) после подтверждения оператора.
    /// </summary>
    [RelayCommand]
    private async Task UnloadPendingAsync()
    {
        var pending = Service?.PendingUnload;
        // Rechecked at execution, since reachability may have changed after the button was
        // enabled.
        if (pending is not { Reachable: true } || unloadingPending)
        {
            return;
        }
        if (!await dialogs.ConfirmAsync(
                "Снять нагрузку прерванного испытания",
                $"Связь с {(pending.ModuleNames.Count == 1 ? "модулем" : "модулями")} " +
                $"{string.Join(", ", pending.ModuleNames.Select(name => "«" + name + "»"))} " +
                $"восстановлена, нагрузка испытания на {(pending.ModuleNames.Count == 1 ? "нём" : "них")} осталась. " +
                $"Снять всю нагрузку группы «{pending.GroupName}» одним шагом (уставка 0)?",
                "Снять нагрузку", danger: true))
        {
            return;
        }
        // The flag is set only after confirmation. The finally block clears it and calls Update,
        // so the button state recovers even when the unload throws.
        unloadingPending = true;
        try
        {
            // Service cannot be null here, because pending was obtained from it.
            await Service!.UnloadPendingAsync();
        }
        finally
        {
            unloadingPending = false;
            Update();
        }
    }
}
