/*
 * Turns the difference between an earlier and a current snapshot of one module into archive
 * journal events. `Detect` compares apparatus states and active AUTO setpoint numbers with
 * dictionaries kept in the instance, so `Prime` or an earlier `Detect` must seed them, and `Reset`
 * clears them. Alarm and step changes come from `DeviceChanges`, which compares the known snapshot
 * with the current one. `Continuing` lists the alarms active at connection without touching any
 * state. `OpensWindow` maps an event kind to the archive setting that lets it open a recording.
 * Every event carries a key built from the serial key and a field dictionary that starts with the
 * module serial.
 */
using System.Globalization;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;

namespace MivoNia.Core.Archive;

/// <summary>
/// Записи архива о содержимом модуля: смены состояния аппаратуры, действующей
/// уставки АВТО, ступеней и аварий — по разнице прежнего и нового среза.
/// </summary>
public sealed class ModuleEvents
{
    /// <summary>
    /// Last seen state for each apparatus id, compared case-insensitively: the position cast to int
    /// for position-tracked apparatus, otherwise the raw state code.
    /// </summary>
    private readonly Dictionary<string, int> apparatusStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last seen active AUTO setpoint number for each input id, compared case-insensitively; filled
    /// and cleared at the same points as apparatusStates.
    /// </summary>
    private readonly Dictionary<string, int> autoActive = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Inserted just before the closing period of each event text when afterGap is true.
    /// </summary>
    public const string GapNote = " (за время без связи)";

    /// <summary>
    /// События модуля по разнице прежнего и нового среза; после разрыва связи к
    /// тексту записи добавляется <see cref="GapNote"/>.
    /// </summary>
    public IEnumerable<ModuleEvent> Detect(DeviceTypeModel type, string serial, string label,
        DeviceData known, DeviceData now, bool afterGap)
    {
        // Detect is an iterator, so the stored states change only as the caller enumerates it. The
        // whole apparatus loop runs before the first element is returned, while AUTO numbers are
        // stored one by one between yields.
        var key = ArchiveIds.SerialKey(serial);
        var note = afterGap ? GapNote : string.Empty;

        var apparatus = new List<ModuleEvent>();
        // Only the common length of the data list and the model list is walked, so a longer list
        // on either side is ignored.
        for (var index = 0; index < Math.Min(now.Apparatus.Count, type.Apparatus.Count); index++)
        {
            var model = type.Apparatus[index];
            if (model.Events == ApparatusEvents.None)
                continue;
            var data = now.Apparatus[index];
            // Position-tracked apparatus in Unknown, SwitchingOn or SwitchingOff is skipped
            // without storing a state. A sequence Off → SwitchingOn → On is therefore reported
            // once, as Off → On.
            var onlyPosition = model.Events == ApparatusEvents.Position
                && data.Position is not (ApparatusPosition.Off or ApparatusPosition.On);
            if (onlyPosition)
                continue;
            var state = model.Events == ApparatusEvents.Position
                ? (int)data.Position
                : data.Code;
            // The first sighting of an apparatus only stores its state; an event needs a stored
            // earlier value that differs from the new one.
            if (apparatusStates.TryGetValue(model.Id, out var before))
            {
                if (before != state)
                {
                    var fields = Fields(serial);
                    fields[ArchiveEventFields.Apparatus] = model.Id;
                    fields[ArchiveEventFields.Kind] = model.Kind;
                    fields[ArchiveEventFields.View] = ApparatusViews.ToKey(model.View);
                    fields[ArchiveEventFields.State] = model.Events == ApparatusEvents.Position
                        ? ApparatusRoles.ToKey(data.Position)
                        : data.Code.ToString(CultureInfo.InvariantCulture);
                    // Position events append the lowercased position text for the view. Code
                    // events append either the lowercased state text or the raw code when it is
                    // unknown.
                    var text = model.Events == ApparatusEvents.Position
                        ? $"{label}: {EventName(model)} ({model.PlaceText}) "
                          + $"{LowerFirst(ApparatusViews.PositionText(model.View, data.Position))}{note}."
                        : $"{label}: {EventName(model)} ({model.PlaceText}) — "
                          + (data.IsUnknownCode ? $"неизвестный код состояния {data.Code}" : LowerFirst(data.StateText)) + $"{note}.";
                    apparatus.Add(new ModuleEvent(ArchiveEventKind.ApparatusChanged,
                        "apparatus:" + key + ":" + model.Id,
                        text, fields));
                }
            }
            // The state is stored whether or not it changed, so the next call compares against
            // this snapshot.
            apparatusStates[model.Id] = state;
        }

        // Apparatus events are yielded together, ahead of any AUTO, step or alarm events.
        foreach (var item in apparatus)
            yield return item;

        for (var index = 0; index < Math.Min(now.Inputs.Count, type.Inputs.Count); index++)
        {
            var input = type.Inputs[index];
            var auto = input.Auto;
            // Inputs whose AUTO model has no active-setpoint entry are skipped, as are inputs
            // whose data reports no active number; any stored number stays as it was.
            if (auto?.Active is null)
                continue;
            var data = now.Inputs[index].Auto;
            if (data is null || data.ActiveNumber is not { } current)
                continue;
            // As with apparatus, the first sighting only seeds the stored number.
            if (autoActive.TryGetValue(input.Id, out var was) && was != current)
            {
                var suffix = string.Empty;
                // The active number is 1-based and picks the setpoint model that formats the value
                // and gives its unit.
                if (data.ActiveSetpoint is { } value)
                {
                    var unit = auto.Setpoints[current - 1].Unit;
                    suffix = " — " + auto.Setpoints[current - 1].Format(value) + (unit.Length > 0 ? " " + unit : string.Empty);
                }
                // A number in 1..Setpoints.Count is named directly. Any other number is reported
                // as the register value current − 1: for example, current 5 with 3 setpoints reads
                // "register 4, 3 setpoints".
                var name = current is >= 1 and var shown && shown <= auto.Setpoints.Count
                    ? $"действует уставка {current}"
                    : $"номер действующей уставки в регистре {current - 1} — такой уставки нет (уставок {auto.Setpoints.Count})";
                var fields = Fields(serial);
                fields[ArchiveEventFields.Input] = input.Id;
                fields[ArchiveEventFields.Setpoint] = current.ToString(CultureInfo.InvariantCulture);
                if (data.ActiveSetpoint is { } number)
                    fields[ArchiveEventFields.Value] = number.ToString("R", CultureInfo.InvariantCulture);
                yield return new ModuleEvent(ArchiveEventKind.AutoSetpoint,
                    "auto:" + key + ":" + input.Id,
                    $"{label}: АВТО ({input.Name}) — {name}{suffix}{note}.", fields);
            }
            autoActive[input.Id] = current;
        }

        // Без прежнего среза — только аварии, активные при подключении.
        if (known is null)
        {
            // With no earlier snapshot, each active alarm becomes AlarmRaised with continued = 1,
            // and the iterator stops. Steps and alarm changes are not compared, although apparatus
            // and AUTO states above have already been stored.
            foreach (var alarm in now.ActiveAlarms)
            {
                var fields = Fields(serial);
                fields[ArchiveEventFields.Code] = alarm.DisplayCode;
                fields[ArchiveEventFields.Continued] = "1";
                yield return new ModuleEvent(ArchiveEventKind.AlarmRaised,
                    "alarm:" + key + ":" + alarm.DisplayCode,
                    $"{label}: авария {alarm.DisplayCode} — {alarm.Text.TrimEnd('.')} (активна при подключении).", fields);
            }
            yield break;
        }
        // Gives the step changes for each input and the list of alarms raised or cleared between
        // known and now.
        var changes = DeviceChanges.Detect(type, known, now);

        var steps = new List<string>();
        var on = new List<string>();
        var off = new List<string>();
        // Walks the common count of the known and current inputs and reads the input model at the
        // same index.
        for (var index = 0; index < Math.Min(known.Inputs.Count, now.Inputs.Count); index++)
        {
            var input = type.Inputs[index];
            var changed = changes.StepsOf(index).ToArray();
            if (changed.Length == 0)
                continue;
            foreach (var section in input.Sections)
            {
                // A step belongs to a section when FirstStep ≤ Step < FirstStep + StepCount;
                // FirstStep 4 with StepCount 3 covers steps 4, 5 and 6.
                var inSection = changed.Where(change =>
                    change.Step >= section.FirstStep && change.Step < section.FirstStep + section.StepCount).ToArray();
                // Step indexes are turned into display numbers by input.StepNumber before they
                // appear in the text and the fields.
                var turnedOn = inSection.Where(change => change.SwitchedOn).Select(change => input.StepNumber(change.Step)).ToList();
                var turnedOff = inSection.Where(change => change.SwitchedOff).Select(change => input.StepNumber(change.Step)).ToList();
                if (turnedOn.Count == 0 && turnedOff.Count == 0)
                    continue;
                var parts = new List<string>();
                if (turnedOn.Count > 0)
                {
                    parts.Add("включены " + string.Join(", ", turnedOn));
                    // Each section adds "reference:n1,n2"; the sections are later joined with ";"
                    // into the on field, and the same holds for off.
                    on.Add(section.Reference + ":" + string.Join(",", turnedOn));
                }
                if (turnedOff.Count > 0)
                {
                    parts.Add("отключены " + string.Join(", ", turnedOff));
                    off.Add(section.Reference + ":" + string.Join(",", turnedOff));
                }
                // One text fragment per section, such as "Title — включены 1, 2; отключены 3". The
                // fragments of all inputs are joined with ". ".
                steps.Add(section.Title + " — " + string.Join("; ", parts));
            }
        }
        // All step changes of all inputs produce a single StepsChanged event, keyed only by the
        // module.
        if (steps.Count > 0)
        {
            var fields = Fields(serial);
            if (on.Count > 0)
                fields[ArchiveEventFields.On] = string.Join(";", on);
            if (off.Count > 0)
                fields[ArchiveEventFields.Off] = string.Join(";", off);
            yield return new ModuleEvent(ArchiveEventKind.StepsChanged, "steps:" + key,
                $"{label}: {string.Join(". ", steps)}{note}.", fields);
        }

        // Raised alarms are yielded before cleared ones, whatever their order in changes.Alarms.
        foreach (var change in changes.Alarms.Where(change => change.Raised))
        {
            var fields = Fields(serial);
            fields[ArchiveEventFields.Code] = change.Alarm.DisplayCode;
            yield return new ModuleEvent(ArchiveEventKind.AlarmRaised,
                "alarm:" + key + ":" + change.Alarm.DisplayCode,
                $"{label}: авария {change.Alarm.DisplayCode} — {change.Alarm.Text.TrimEnd('.')}{note}.", fields);
        }
        foreach (var change in changes.Alarms.Where(change => !change.Raised))
        {
            var fields = Fields(serial);
            fields[ArchiveEventFields.Code] = change.Alarm.DisplayCode;
            yield return new ModuleEvent(ArchiveEventKind.AlarmCleared,
                "alarm:" + key + ":" + change.Alarm.DisplayCode,
                $"{label}: снята авария {change.Alarm.DisplayCode} — {change.Alarm.Text.TrimEnd('.')}{note}.", fields);
        }
    }

    /// <summary>Забывает запомненные состояния аппаратуры и уставок АВТО.</summary>
    public void Reset()
    {
        // After a reset, the next Detect or Prime only seeds states, so no apparatus or AUTO event
        // appears until a second snapshot differs.
        apparatusStates.Clear();
        autoActive.Clear();
    }

    /// <summary>Запоминает состояния среза без записей — точка отсчёта для <see cref="Detect"/>.</summary>
    public void Prime(DeviceTypeModel type, DeviceData now)
    {
        // Uses the same skip rules as Detect, so the stored baseline holds exactly the values
        // Detect would have stored.
        for (var index = 0; index < Math.Min(now.Apparatus.Count, type.Apparatus.Count); index++)
        {
            var model = type.Apparatus[index];
            if (model.Events == ApparatusEvents.None)
                continue;
            var data = now.Apparatus[index];
            var byPosition = model.Events == ApparatusEvents.Position;
            if (byPosition && data.Position is not (ApparatusPosition.Off or ApparatusPosition.On))
                continue;
            apparatusStates[model.Id] = byPosition ? (int)data.Position : data.Code;
        }

        for (var index = 0; index < Math.Min(now.Inputs.Count, type.Inputs.Count); index++)
        {
            var input = type.Inputs[index];
            if (input.Auto?.Active is null)
                continue;
            if (now.Inputs[index].Auto?.ActiveNumber is { } current)
                autoActive[input.Id] = current;
        }
    }

    /// <summary>
    /// Аварии, активные на момент подключения, — записи состояния модуля, с
    /// которого начинается запись.
    /// </summary>
    public static IEnumerable<ModuleEvent> Continuing(string serial, string label, DeviceData now)
    {
        // Stateless: each active alarm becomes an Active event, keyed like alarm events and
        // without the continued field.
        var key = ArchiveIds.SerialKey(serial);
        foreach (var alarm in now.ActiveAlarms)
        {
            var fields = Fields(serial);
            fields[ArchiveEventFields.Code] = alarm.DisplayCode;
            yield return new ModuleEvent(ArchiveEventKind.Active,
                "alarm:" + key + ":" + alarm.DisplayCode,
                $"{label}: авария {alarm.DisplayCode} — {alarm.Text.TrimEnd('.')}.", fields);
        }
    }

    /// <summary>Открывает ли запись по событию настройка архива.</summary>
    public static bool OpensWindow(ArchiveEventKind reason, ArchiveSettings settings) => reason switch
    {
        ArchiveEventKind.StepsChanged => settings.TriggerOnStepsChanged,
        ArchiveEventKind.AlarmRaised => settings.TriggerOnAlarmRaised,
        ArchiveEventKind.AlarmCleared => settings.TriggerOnAlarmCleared,
        ArchiveEventKind.ApparatusChanged => settings.TriggerOnApparatusChanged,
        ArchiveEventKind.ConnectionLost => settings.TriggerOnConnectionLost,
        ArchiveEventKind.ConnectionRestored => settings.TriggerOnConnectionRestored,
        ArchiveEventKind.MeterStale or ArchiveEventKind.MeterRefreshed => settings.TriggerOnMeterStale,
        _ => false,
    };

    /// <summary>
    /// Returns a new dictionary on each call, with ordinal keys and the module field set to the
    /// serial.
    /// </summary>
    public static Dictionary<string, string> Fields(string serial) => new(StringComparer.Ordinal)
    {
        [ArchiveEventFields.Module] = serial,
    };

    /// <summary>Имя оборудования в журнале: «КСО-2», «вентилятор «Л1»», «автомат QF26»</summary>
    private static string EventName(ApparatusModel apparatus) => apparatus.View switch
    {
        ApparatusView.Kso => apparatus.DisplayName,
        ApparatusView.Fan => $"вентилятор «{apparatus.Name}»",
        _ => $"автомат {apparatus.Name}",
    };

    /// <summary>
    /// Lowercases only the first character using invariant rules; an empty string is returned
    /// unchanged.
    /// </summary>
    private static string LowerFirst(string text) => text.Length == 0 ? text
        : char.ToLowerInvariant(text[0]) + text[1..];

}
