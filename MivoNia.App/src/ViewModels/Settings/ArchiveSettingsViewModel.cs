/*
 * Edits the archive settings shown on the settings page and hands them to the archive service. The
 * constructor and Load copy an ArchiveSettings into number fields, checkbox flags and trigger
 * rows. Refresh separately turns the archive's status into display strings. Save checks every
 * field and then every trigger row, stops at the first problem, fills the settings object from
 * archive.Settings, passes it to UpdateSettings and reloads what the archive then reports. Revert
 * reloads; Defaults loads a fresh ArchiveSettings but keeps the current trigger rows. The Sources
 * list of trigger scopes is rebuilt on every Load and may grow through FindSource.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Site;
using MivoNia.Runtime;
using MivoNia.Runtime.Archive;

namespace MivoNia.App.ViewModels.Settings;

/// <summary>
/// Настройки архива: снимок состояния, условия записи, пороги значимых перемен,
/// пред- и постсобытийное быстрое окно, размер файла и предупреждения о месте на диске. Сохранение сразу же
/// отдаётся архиву.
/// </summary>
public sealed partial class ArchiveSettingsViewModel : ObservableObject
{
    /// <summary>
    /// When null, the page is unavailable: Refresh, Save and OpenFolder return at once, while
    /// Revert and Defaults fall back to a new ArchiveSettings.
    /// </summary>
    private readonly ArchiveService? archive;
    /// <summary>
    /// Without a runtime, RefreshSources produces only the "groups" option.
    /// </summary>
    private readonly MivoNiaRuntime? runtime;

    [ObservableProperty] private string statusText = "Архив не используется";
    [ObservableProperty] private Tone statusTone = Tone.Neutral;
    [ObservableProperty] private string statusDetail = string.Empty;
    [ObservableProperty] private string writtenToday = "—";
    [ObservableProperty] private string freeSpace = "—";
    [ObservableProperty] private string daysLeft = "—";
    [ObservableProperty] private string lastWrite = "—";

    public ArchiveSettingsViewModel(ArchiveService? archive, MivoNiaRuntime? runtime = null)
    {
        this.archive = archive;
        this.runtime = runtime;
        // Fixed at construction; shows a dash when there is no archive.
        Directory = archive?.Directory ?? "—";
        // Load runs before Refresh so the fields are filled before the status texts are set.
        Load(archive?.Settings ?? new ArchiveSettings());
        Refresh();
    }

    /// <summary>Сообщение о результате последней команды.</summary>
    public StatusMessage Message { get; } = new();

    /// <summary>Условия записи архива — каждое своя строка.</summary>
    public ObservableCollection<TriggerRowViewModel> Triggers { get; } = new();

    /// <summary>Варианты области условия: группы и приборы объекта.</summary>
    public IReadOnlyList<TriggerSourceOption> Sources { get; private set; } = Array.Empty<TriggerSourceOption>();

    public bool IsAvailable => archive is not null;
    public string Directory { get; }
    public bool HasTriggers => Triggers.Count > 0;

    /// <summary>Вариант области по коду; если прибора или группы больше нет в объекте — берет код
    /// как есть, чтобы условие сохранилось.</summary>
    internal TriggerSourceOption FindSource(string key)
    {
        // Keys are compared case-insensitively.
        var known = Sources.FirstOrDefault(option => option.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (known is not null) return known;
        // An unknown key becomes an option labelled with the key plus a note. It is appended, so a
        // later lookup of the same key finds it and adds no duplicate. It lasts until the next
        // Load rebuilds Sources.
        var missing = new TriggerSourceOption(key, key + " — нет в составе объекта");
        Sources = Sources.Append(missing).ToArray();
        OnPropertyChanged(nameof(Sources));
        return missing;
    }

    [RelayCommand]
    private void AddTrigger()
    {
        // RefreshSources always puts "groups" first, so a new row normally starts with that scope;
        // the literal covers an empty list.
        Triggers.Add(new TriggerRowViewModel(this, new ArchiveTrigger
        { Source = Sources.FirstOrDefault()?.Key ?? "groups" }));
        // HasTriggers is computed from Triggers.Count, and collection changes do not raise its
        // notification, so it is raised here by hand.
        OnPropertyChanged(nameof(HasTriggers));
    }

    internal void RemoveTrigger(TriggerRowViewModel row)
    {
        Triggers.Remove(row);
        OnPropertyChanged(nameof(HasTriggers));
    }

    private void RefreshSources()
    {
        // "groups" is always the first option; group and meter options follow only when a runtime
        // is present.
        var built = new List<TriggerSourceOption>
        {
            new("groups", "Все группы (у каждой своё)"),
        };
        if (runtime is not null)
        {
            // Group keys come from SourceRef.Group(id).ToString(). One meter option is added per
            // meter of each device's type, keyed by ArchiveTrigger.MeterSource(device id, meter
            // id).
            built.AddRange(runtime.Groups.Groups.Select(group
                => new TriggerSourceOption(SourceRef.Group(group.Id).ToString(), group.Name + " (группа)")));
            foreach (var link in runtime.Devices)
                foreach (var meter in link.Device.Type.Meters)
                    built.Add(new TriggerSourceOption(
                        ArchiveTrigger.MeterSource(link.Device.Id, meter.Id),
                        ArchiveService.DeviceLabel(link.Device) + " · " + meter.Name));
        }
        // Replacing the list drops any options FindSource appended for keys that are no longer in
        // the object.
        Sources = built;
        OnPropertyChanged(nameof(Sources));
    }

    // ——— Пороги значимых перемен ———
    public ArchiveNumberField Voltage { get; } = new("Напряжение", "В", "фазное и линейное", 0.01, 1000);
    public ArchiveNumberField Current { get; } = new("Ток", "А", "", 0.01, 10000);
    public ArchiveNumberField Power { get; } = new("Мощность P, Q, S", "кВт", "для Q и S — квар и кВА", 0.001, 100000);
    public ArchiveNumberField CurrentPercent { get; } = new("Ток и мощность — процент", "%",
        "от записанного значения; берётся больший порог: 1\u00A0% от 2000\u00A0А — 20\u00A0А", 0, 100);
    public ArchiveNumberField DcVoltage { get; } = new("Напряжение постоянного тока", "% Uном",
        "от номинала комплекта Щ01П", 0.01, 100);
    public ArchiveNumberField Frequency { get; } = new("Частота", "Гц", "", 0.001, 10);
    public ArchiveNumberField PowerFactor { get; } = new("cos φ", "", "", 0.001, 1);
    public ArchiveNumberField PowerFactorCurrent { get; } = new("cos φ — только при токе от", "А",
        "на холостом ходу cos φ неустойчив", 0, 100000);
    public ArchiveNumberField Thd { get; } = new("Искажения THD", "%", "абсолютное изменение: 3,0 → 3,5 %", 0.01, 100);

    /// <summary>
    /// The last two constructor arguments repeat the ranges given in the hint texts, for example 15
    /// and 180 seconds here.
    /// </summary>
    public ArchiveNumberField ControlInterval { get; } = new("Опорный снимок — каждые", "с",
        "все значения целиком; 15…180 с", 15, 180);
    public ArchiveNumberField PreEvent { get; } = new("Быстрое окно до события", "с", "0,5…15 с", 0.5, 15);
    public ArchiveNumberField PostEvent { get; } = new("Быстрое окно после события", "с", "0,5…15 с", 0.5, 15);
    public ArchiveNumberField MaxFileSize { get; } = new("Новый файл при размере", "МБ",
        "16…1024 МБ; новый файл — и с новыми сутками", 16, 1024);

    // ——— Когда писать ———
    [ObservableProperty] private bool triggerSteps;
    [ObservableProperty] private bool triggerAlarmRaised;
    [ObservableProperty] private bool triggerAlarmCleared;
    [ObservableProperty] private bool triggerConnectionLost;
    [ObservableProperty] private bool triggerConnectionRestored;
    [ObservableProperty] private bool triggerApparatus;
    [ObservableProperty] private bool triggerMeterStale;

    public ArchiveNumberField WarnFreeSpace { get; } = new("Предупреждать, если свободно меньше", "ГБ", "", 0.1, 100000);
    public ArchiveNumberField WarnDays { get; } = new("…или места хватит меньше чем на", "сут", "при нынешнем темпе записи", 1, 3650);

    /// <summary>
    /// A new array is built on each read. The order of Thresholds, then Recording, then Disk
    /// decides which problem Save reports first.
    /// </summary>
    public IReadOnlyList<ArchiveNumberField> Thresholds => new[]
    { Voltage, Current, Power, CurrentPercent, DcVoltage, Frequency, PowerFactor, PowerFactorCurrent, Thd };

    public IReadOnlyList<ArchiveNumberField> Recording => new[]
    { ControlInterval, PreEvent, PostEvent, MaxFileSize };

    public IReadOnlyList<ArchiveNumberField> Disk => new[] { WarnFreeSpace, WarnDays };

    public void Refresh()
    {
        // Runs even without an archive so an old command message can expire.
        Message.Expire();
        if (archive is null) return;
        var status = archive.Status;
        StatusText = status.Text;
        // A writing archive is shown as success. Any other health value that is not listed gets the
        // neutral tone.
        StatusTone = status.Health switch
        {
            ArchiveHealth.Writing => Tone.Success,
            ArchiveHealth.Warning => Tone.Warning,
            ArchiveHealth.Error => Tone.Danger,
            _ => Tone.Neutral,
        };
        StatusDetail = status.Detail ?? string.Empty;
        WrittenToday = ArchiveService.FormatBytes(status.WrittenToday);
        FreeSpace = status.FreeBytes is { } free ? ArchiveService.FormatBytes(free) : "—";
        // For example, 42.4 days shows "≈ 42 сут" and 4000 days shows the over-ten-years text.
        // With no estimate, a recorded last write means the estimate is still pending; with no
        // last write a dash is shown.
        DaysLeft = status.DaysLeft is { } days
            ? (days >= 3650 ? "более 10 лет" : $"≈ {days:0} сут")
            : status.LastWrite is null ? "—" : "оценка появится через 10 минут записи";
        // Converted to local time and formatted with a fixed day-first pattern.
        LastWrite = status.LastWrite is { } at
            ? at.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.CurrentCulture)
            : "—";
    }

    [RelayCommand]
    private void Save()
    {
        if (archive is null) return;
        // Keyed by field instance, so each value is read back by the same property below.
        var values = new Dictionary<ArchiveNumberField, double>();
        foreach (var field in Thresholds.Concat(Recording).Concat(Disk))
        {
            // The first invalid field aborts Save with its message; nothing is written to the
            // settings.
            if (!field.TryGet(out double value, out string problem))
            {
                Message.Show(problem, Tone.Warning, 10);
                return;
            }
            values[field] = value;
        }
        var triggers = new List<ArchiveTrigger>();
        for (int i = 0; i < Triggers.Count; i++)
        {
            // The row's 1-based position is passed along with the call; a null result means the
            // row is invalid and problem holds the text shown.
            var trigger = Triggers[i].ToTrigger(i + 1, out string problem);
            if (trigger is null)
            {
                Message.Show(problem, Tone.Warning, 10);
                return;
            }
            triggers.Add(trigger);
        }
        // Reached only after every field and row passed, so the settings are never left
        // half-updated by a validation failure.
        ArchiveSettings settings = archive.Settings;
        settings.Triggers = triggers;
        settings.VoltageThresholdV = values[Voltage];
        settings.CurrentThresholdA = values[Current];
        settings.CurrentThresholdPercent = values[CurrentPercent];
        settings.PowerThresholdKw = values[Power];
        settings.DcVoltageThresholdPercent = values[DcVoltage];
        settings.FrequencyThresholdHz = values[Frequency];
        settings.PowerFactorThreshold = values[PowerFactor];
        settings.PowerFactorMinCurrentA = values[PowerFactorCurrent];
        settings.ThdThresholdPercent = values[Thd];
        // Integer settings are rounded with Math.Round's default midpoint-to-even rule, so 30.5 s
        // becomes 30 and 31.5 s becomes 32.
        settings.ControlIntervalS = (int)Math.Round(values[ControlInterval]);
        settings.PreEventS = values[PreEvent];
        settings.PostEventS = values[PostEvent];
        settings.MaxFileSizeMb = (int)Math.Round(values[MaxFileSize]);
        settings.WarnFreeSpaceGb = values[WarnFreeSpace];
        settings.WarnDaysLeft = (int)Math.Round(values[WarnDays]);
        settings.TriggerOnStepsChanged = TriggerSteps;
        settings.TriggerOnAlarmRaised = TriggerAlarmRaised;
        settings.TriggerOnAlarmCleared = TriggerAlarmCleared;
        settings.TriggerOnConnectionLost = TriggerConnectionLost;
        settings.TriggerOnConnectionRestored = TriggerConnectionRestored;
        settings.TriggerOnApparatusChanged = TriggerApparatus;
        settings.TriggerOnMeterStale = TriggerMeterStale;
        archive.UpdateSettings(settings);
        // Reloading shows the values the archive holds after UpdateSettings rather than the text
        // that was typed.
        Load(archive.Settings);
        Message.Show("Настройки архива сохранены и действуют сразу.", Tone.Success, 10);
    }

    [RelayCommand]
    private void Revert()
    {
        // Discards unsaved edits, including added or removed trigger rows.
        Load(archive?.Settings ?? new ArchiveSettings());
        Message.Clear();
    }

    [RelayCommand]
    private void Defaults()
    {
        // Значения по умолчанию не трогают условия записи архива: это список групп и приборов объекта,
        // а не заводская настройка.
        var kept = Triggers.ToList();
        Load(new ArchiveSettings());
        // Load cleared Triggers, so the kept rows are added back; they still refer to this view
        // model.
        foreach (var row in kept) Triggers.Add(row);
        OnPropertyChanged(nameof(HasTriggers));
        Message.Show("Подставлены значения по умолчанию (свои условия не тронуты) — нажмите «Сохранить».", Tone.Warning, 10);
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (archive is null) return;
        // Only IO, access and Win32 errors become a warning message; any other exception
        // propagates.
        try
        {
            // Creating the folder first means explorer is given a path that exists. The path is
            // quoted so spaces in it survive.
            System.IO.Directory.CreateDirectory(archive.Directory);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + archive.Directory + "\"")
            { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Message.Show("Не удалось открыть папку архива: " + ex.Message, Tone.Warning, 10);
        }
    }

    /// <summary>
    /// Sources are rebuilt before trigger rows are created, then fields and flags are set. Message
    /// is not touched here.
    /// </summary>
    private void Load(ArchiveSettings settings)
    {
        RefreshSources();
        // Cleared first so loading replaces rows instead of adding to them.
        Triggers.Clear();
        foreach (var trigger in settings.Triggers) Triggers.Add(new TriggerRowViewModel(this, trigger));
        OnPropertyChanged(nameof(HasTriggers));
        Voltage.Set(settings.VoltageThresholdV);
        Current.Set(settings.CurrentThresholdA);
        CurrentPercent.Set(settings.CurrentThresholdPercent);
        Power.Set(settings.PowerThresholdKw);
        DcVoltage.Set(settings.DcVoltageThresholdPercent);
        Frequency.Set(settings.FrequencyThresholdHz);
        PowerFactor.Set(settings.PowerFactorThreshold);
        PowerFactorCurrent.Set(settings.PowerFactorMinCurrentA);
        Thd.Set(settings.ThdThresholdPercent);
        ControlInterval.Set(settings.ControlIntervalS);
        PreEvent.Set(settings.PreEventS);
        PostEvent.Set(settings.PostEventS);
        MaxFileSize.Set(settings.MaxFileSizeMb);
        WarnFreeSpace.Set(settings.WarnFreeSpaceGb);
        WarnDays.Set(settings.WarnDaysLeft);
        TriggerSteps = settings.TriggerOnStepsChanged;
        TriggerAlarmRaised = settings.TriggerOnAlarmRaised;
        TriggerAlarmCleared = settings.TriggerOnAlarmCleared;
        TriggerConnectionLost = settings.TriggerOnConnectionLost;
        TriggerConnectionRestored = settings.TriggerOnConnectionRestored;
        TriggerApparatus = settings.TriggerOnApparatusChanged;
        TriggerMeterStale = settings.TriggerOnMeterStale;
    }
}
