/*
 * Group tile that shows how often each device of the group and its meters is actually polled, and
 * starts a time-limited fast archive recording for the group. The constructor gathers the devices
 * and the duration presets. Each Refresh feeds every device's poll counter into a PollRate kept
 * between calls, which derives that device's interval. It then sets whether recording can start,
 * the tooltips, and the progress of any running recording. Changing Seconds re-marks the selected
 * preset and saves the layout through the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Плитка быстрой записи группы в архив — вид «Запись».</summary>
public sealed partial class RecordTileViewModel : TileViewModel
{
    [ObservableProperty]
    private int seconds;

    [ObservableProperty]
    private bool canStart;

    [ObservableProperty]
    private bool isRecording;

    [ObservableProperty]
    private double remainingShare;

    [ObservableProperty]
    private string stateText = string.Empty;

    [ObservableProperty]
    private string periodText = "опрос —";

    [ObservableProperty]
    private string periodToolTip = string.Empty;

    [ObservableProperty]
    private string buttonToolTip = string.Empty;

    /// <summary>
    /// One PollRate per device, created on first sight and kept across Refresh calls so intervals
    /// can be derived from successive counter readings.
    /// </summary>
    private readonly Dictionary<IDeviceLink, PollRate> rates = new();

    public RecordTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Record, layout)
    {
        // Assigned to the field rather than the property, so OnSecondsChanged does not run during
        // construction and no layout save is triggered.
        seconds = TileRules.RecordSeconds(layout.Seconds);
        // Distinct ensures a device that is both a member and a meter gets one PollRate and one
        // tooltip line.
        Devices = owner.Group.Members.Select(member => member.Device).Concat(owner.Group.Measurement.Meters.Select(meter => meter.Device)).Distinct().ToArray();
        var presets = TileRules.RecordPresets;
        Presets = presets.Select((value, index) => new RecordPresetViewModel(value,
            index == presets.Count - 1 ? $"{value} с" : $"{value}")).ToArray();
        foreach (var preset in Presets)
        {
            preset.IsSelected = preset.Seconds == seconds;
        }
    }

    /// <summary>Устройства группы и её измерений.</summary>
    public IReadOnlyList<IDeviceLink> Devices { get; }

    /// <summary>Варианты длительности записи — последний подписан «с».</summary>
    public IReadOnlyList<RecordPresetViewModel> Presets { get; }

    /// <summary>
    /// Keeps exactly the preset matching the new value selected; a value matching no preset leaves
    /// none selected.
    /// </summary>
    partial void OnSecondsChanged(int value)
    {
        foreach (var preset in Presets)
        {
            preset.IsSelected = preset.Seconds == value;
        }
        Owner.SaveLayout();
    }

    [RelayCommand]
    private void SelectSeconds(RecordPresetViewModel preset)
    {
        if (preset is not null)
        {
            Seconds = preset.Seconds;
        }
    }

    [RelayCommand]
    private void Start()
    {
        var archive = Owner.Archive;
        // CanStart reflects the last Refresh, so the command does nothing when there was no
        // archive or no device with usable data.
        if (archive is not null && CanStart)
        {
            archive.StartFastRecording(Owner.Group, TimeSpan.FromSeconds(Seconds));
            // Refreshes immediately so the progress appears without waiting for the next periodic
            // update.
            Refresh();
        }
    }

    public override void Refresh()
    {
        var now = DateTime.UtcNow;
        var states = Devices.Select(device =>
        {
            if (!rates.TryGetValue(device, out var rate))
            {
                rates[device] = rate = new PollRate();
            }
            return (Name: device.Device.Name, Value: rate.Add(now, device.Statistics.Polls));
        }).ToArray();
        // Devices whose PollRate yields no value are dropped; the slowest remaining interval is
        // shown as the group's period.
        var intervals = states.Where(item => item.Value is not null).Select(item => item.Value!.Value).ToArray();
        PeriodText = intervals.Length == 0 ? "опроса нет" : "опрос " + PollRate.Format(intervals.Max());
        PeriodToolTip = "Фактический период опроса — по успешным опросам за последние секунды. Быстрая запись пишет каждый опрос, подробнее него запись не бывает (период задаётся в «Оборудование → Наладка → Подключение»)." + string.Concat(states.Select(item => Environment.NewLine + item.Name + ": " +
            (item.Value is { } value ? PollRate.Format(value) : "опроса нет")));
        var archive = Owner.Archive;
        CanStart = archive is not null && Devices.Any(device => device.State.CanUseData);
        ButtonToolTip = archive is null ? "Архив не используется — записывать некуда."
            : CanStart ? $"Каждый опрос группы и её устройств — в архив на {Seconds} с от нажатия (время — выше). Нажатие во время записи — снова {Seconds} с."
            : "Нет связи с устройствами группы — записывать нечего.";
        var recording = archive?.FastRecording(Owner.Group.Id);
        if (recording is not null)
        {
            var (start, end) = recording.Value;
            var remaining = end - DateTimeOffset.Now;
            var span = end - start;
            IsRecording = true;
            // Zero-length span is guarded against division. Example: span 10 s, remaining 2.5 s →
            // share 0.25, text "осталось 3 с" after rounding up.
            RemainingShare = span > TimeSpan.Zero ? Math.Clamp(remaining / span, 0, 1) : 0;
            StateText = $"Идёт запись · осталось {Math.Ceiling(remaining.TotalSeconds):0} с";
        }
        else
        {
            IsRecording = false;
            RemainingShare = 0;
            StateText = string.Empty;
        }
    }

    protected override void Save(TileLayout layout) => layout.Seconds = Seconds;
}
