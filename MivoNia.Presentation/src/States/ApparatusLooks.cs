/*
 * Turns an apparatus controller's model and live data into the texts, tones and command state the
 * screens show for cells, breakers and fans. Of is the main builder: it fills an ApparatusLook in
 * three passes (live data, voltage, command), drawing on the ApparatusTexts, FanTexts and KsoTexts
 * helpers. Row, Title, the table headers and the confirmation builders share the wording helpers.
 * Those helpers switch on the view and on whether the apparatus has its view's default kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Runtime.Control;

namespace MivoNia.Presentation.States;

public static class ApparatusLooks
{
    public const string NoData = "Нет данных";

    // Shown instead of an On command for an apparatus whose command can only switch it off.
    public const string ManualOnText = "Вкл. вручную";

    /// <summary>
    /// `sending` is a command of any apparatus being sent: it disables commands and hides the block
    /// text. The diagnostic `hasMessage` banner hides the block text too. The apparatus's own
    /// CommandBlock (the input blocking of the configuration) is reported separately.
    /// </summary>
    public static ApparatusLook Of(
        ApparatusController apparatus, bool sending = false, bool hasMessage = false)
    {
        var model = apparatus.Apparatus;
        var data = apparatus.Data;
        var hasCommand = model.Command != null;
        var look = new ApparatusLook();
        // Without data the look keeps its defaults, with HasData false, but the voltage and
        // command passes below still run.
        if (data != null)
        {
            var position = data.Position;
            var (status, tone) = ApparatusTexts.Status(data);

            // The tooltip starts with the state and its code, followed by one line per active
            // alarm.
            var tips = new List<string> { $"{data.StateText} (код {data.Code})" };
            tips.AddRange(data.ActiveAlarms.Select(bit => $"{bit.DisplayCode} — {bit.Text}"));
            // The no-alarms line is added only when the model defines alarms at all. A model
            // without alarms gets no such line.
            if (model.Alarms.Count > 0 && data.ActiveAlarms.Count == 0)
            {
                tips.Add(NoAlarmsText(model));
            }
            // Earthed is nullable, and null adds no earthing line.
            if (data.Earthed is { } earthed)
            {
                tips.Add(earthed ? "Заземление включено: линия заземлена" : "Заземление отключено");
            }
            var remain = FanTexts.Remain(data);
            var current = data.ValueOf("current");
            var details = new List<string>();
            if (remain is { } left)
            {
                details.Add($"{left:0} с");
            }

            // The pattern is false for both null and zero, so a zero current never appears in
            // Details or ShortText.
            if (current is > 0)
            {
                details.Add($"{current:0.0} А");
            }

            // ShortText prefers the countdown, then a positive current, then the bare state. A
            // remain of 12.4 gives the state followed by "12 с", because the "0" format rounds.
            look = look with
            {
                HasData = true,
                PositionText = data.PositionText,
                PositionTone = ApparatusTexts.PositionTone(position),
                Position = position,
                Earthed = data.Earthed,
                Switching = position is ApparatusPosition.SwitchingOn or ApparatusPosition.SwitchingOff,
                StateText = data.StateText,
                Tone = FanTexts.ToneOf(data),
                StatusText = status,
                StatusTone = tone,
                StatusToolTip = string.Join(Environment.NewLine, tips),
                Details = string.Join(" · ", details),
                ShortText = remain is { } seconds ? $"{data.StateText} {seconds:0} с"
                    : current is { } value && value > 0 ? $"{data.StateText} · {value:0.0} А"
                    : data.StateText,
            };
        }

        // The voltage pass depends only on the model defining a "voltage" value. Without data it
        // still runs and yields "— кВ" and the no-data tooltip.
        if (model.Value("voltage") != null)
        {
            look = look with
            {
                VoltageText = KsoTexts.Voltage(model, data),
            };
            // VoltageCode is non-null only for a code-type voltage that the data reports. A plain
            // numeric voltage falls to the no-data wording.
            var code = KsoTexts.VoltageCode(model, data);
            look = look with
            {
                VoltageToolTip = code is { } nominal
                    ? $"Номинальное напряжение: {KsoTexts.VoltageName(model, data)} (код {nominal})"
                    : "Номинальное напряжение: нет данных",
            };
        }

        // Without an available command the position decides: on or rising offers Off.
        var command = apparatus.AvailableCommand
                      ?? (data?.Position is ApparatusPosition.On or ApparatusPosition.SwitchingOn
                          ? ApparatusCommand.Off : ApparatusCommand.On);
        // A non-null CommandBlock text means the configured command is blocked. That text becomes
        // both the tooltip and the block text.
        var text = apparatus.CommandBlock;
        // A block text only counts when a command is configured, so an apparatus without one is
        // never locked.
        var blocked = hasCommand && text != null;
        // CommandText uses the fallback command, but CanCommand also requires a real
        // AvailableCommand, so a button can carry text and stay disabled. While sending or showing
        // a message, BlockText is emptied but IsLocked is not.
        return look with
        {
            CommandText = command == ApparatusCommand.On && model.Command?.IsOffOnly == true
                ? ManualOnText
                : ApparatusViews.CommandText(model.View, command),
            CanCommand = hasCommand && !sending && text == null && apparatus.AvailableCommand != null,
            CommandToolTip = hasCommand
                ? text ?? CommandHint(model, apparatus.AvailableCommand ?? command)
                : $"Команда управления {Genitive(model)} не задана в конфигурации",
            BlockText = hasCommand && !sending && !hasMessage ? text ?? string.Empty : string.Empty,
            IsLocked = blocked,
            ShowCommand = hasCommand && !blocked,
        };
    }

    /// <summary>
    /// Only a breaker of the default kind gets the "Автомат" prefix. A fan shows the controller
    /// title alone, and every other apparatus shows its name followed by the title.
    /// </summary>
    public static string Title(ApparatusController apparatus)
    {
        var model = apparatus.Apparatus;
        return model.View switch
        {
            ApparatusView.Breaker when IsStandardKind(model) => "Автомат " + model.Name + " — " + apparatus.Title,
            ApparatusView.Fan => apparatus.Title,
            _ => model.Name + " — " + apparatus.Title,
        };
    }

    /// <summary>
    /// Fans get their own title and verbs. Other views reuse the view's command text, lower-cased
    /// for the question and kept as is for the button. The last argument is false here and true in
    /// ConfirmUnderLoad.
    /// </summary>
    public static Confirmation Confirm(ApparatusController apparatus, ApparatusCommand command)
    {
        var model = apparatus.Apparatus;
        var subject = Subject(apparatus);
        if (model.View == ApparatusView.Fan)
        {
            var stop = command == ApparatusCommand.Off;
            var verb = stop ? "остановить" : "запустить";
            return new Confirmation("Вентилятор «" + model.Name + "»",
                $"Отправить команду: {verb} {subject}?", stop ? "Остановить" : "Запустить", false);
        }

        var name = ApparatusViews.CommandText(model.View, command);
        return new Confirmation(Capitalize(subject),
            $"Отправить команду: {name.ToLowerInvariant()} {subject} ({apparatus.Title})?",
            name, false);
    }

    /// <summary>
    /// Subject is computed twice, once capitalized for the title and once as is inside the
    /// sentence.
    /// </summary>
    public static Confirmation ConfirmUnderLoad(ApparatusController apparatus, string load) =>
        new(Capitalize(Subject(apparatus)) + " под нагрузкой",
            $"{apparatus.Title}: {load}.{Environment.NewLine}Отключить {Subject(apparatus)}? Нагрузка за ним будет снята, уставка группы " +
            "уменьшится на неё — на другие ступени она не переносится.",
            "Отключить под нагрузкой", true);

    /// <summary>
    /// Builds the multi-line description: title, state register, earthing bit, each value register
    /// and the command. It also builds the table cells for earthing, current, pickup current,
    /// countdown and alarms.
    /// </summary>
    public static ApparatusRowLook Row(ApparatusController apparatus)
    {
        var model = apparatus.Apparatus;
        var data = apparatus.Data;
        var universal = new List<string>
        {
            Title(apparatus),
            data == null
                ? $"Состояние — регистр {model.StateAddress}: нет данных."
                : $"Состояние — регистр {model.StateAddress}: {data.StateText}, код {data.Code}.",
        };
        // Without an earthing definition the cell stays a neutral dash. With one but no data, the
        // switch's default arm gives the same dash.
        var earthing = "—";
        var earthingTone = Tone.Neutral;
        if (model.Earthing is not null)
        {
            (earthing, earthingTone) = data?.Earthed switch
            {
                true => ("заземлена", Tone.Info),
                false => ("отключено", Tone.None),
                _ => ("—", Tone.Neutral),
            };
            universal.Add($"Заземление — бит {model.Earthing.Bit.DisplayCode}.");
        }

        // Data values are read by the model value's index. The data must therefore list its values
        // in the model's order, with at least as many entries.
        for (var i = 0; i < model.Values.Count; i++)
        {
            var value = model.Values[i];
            var raw = data?.Values[i];
            // Code-type values also append the rounded raw number. A raw 2.6 appends "код 3".
            universal.Add(raw is not { } number
                ? $"{value.Name} — регистр {value.Address}: нет данных."
                : $"{value.Name} — регистр {value.Address}: {value.Format(number)}" +
                  $"{(value.IsCode ? $", код {Math.Round(number):0}" : string.Empty)}.");
        }

        universal.Add(model.Command is { } action
            ? $"Команда: {action.Text}."
            : "Команда не задана: только показ состояния.");

        // Each missing reading shows as a dash. The countdown comes through FanTexts.Remain, so it
        // appears only for a starting fan.
        var current = data?.ValueOf("current") is { } a ? $"{a:0.0} А" : "—";
        var pickup = data?.ValueOf("startCurrent") is { } s ? $"{s:0.0} А" : "—";
        var remain = FanTexts.Remain(data) is { } left ? $"{left:0} с" : "—";
        // Alarms are prefixed with the apparatus name so they can be mixed with other apparatus in
        // one list. Without data the list is empty.
        var alarms = data?.ActiveAlarms.Select(
            bit => $"{model.Name}: {bit.DisplayCode} — {bit.Text}").ToArray()
                     ?? Array.Empty<string>();
        return new ApparatusRowLook(
            string.Join(Environment.NewLine, universal),
            earthing, earthingTone, current, pickup, remain, alarms);
    }

    // A standard breaker of one place is marked as incoming or sectional; a fan shows what it serves.
    public static string TablePlace(ApparatusModel model) => model.View switch
    {
        ApparatusView.Breaker when IsStandardKind(model) && model.Places.Count == 1
            => model.Section == null ? "вводной · " + model.PlaceText : "секционный · " + model.PlaceText,
        ApparatusView.Fan => model.ServedText,
        _ => model.PlaceText,
    };

    /// <summary>
    /// Upper-cases with TextFormat.Culture rather than the current culture.
    /// </summary>
    public static string TableTitle(string kind) => kind.ToUpper(TextFormat.Culture);

    /// <summary>
    /// A kind other than the view's default kind, compared case-insensitively, gets the generic
    /// "АППАРАТ" header.
    /// </summary>
    public static string NameHeader(ApparatusView view, string kind) =>
        !string.Equals(kind, ApparatusViews.DefaultKind(view), StringComparison.OrdinalIgnoreCase)
            ? "АППАРАТ"
            : view switch
            {
                ApparatusView.Kso => "ЯЧЕЙКА",
                ApparatusView.Fan => "ВЕНТИЛЯТОР",
                _ => "АВТОМАТ",
            };

    /// <summary>
    /// Breakers and any other view fall back to "МЕСТО".
    /// </summary>
    public static string PlaceHeader(ApparatusView view) => view switch
    {
        ApparatusView.Kso => "ПИТАЕТ",
        ApparatusView.Fan => "ОБСЛУЖИВАЕТ",
        _ => "МЕСТО",
    };

    // The control parameter's applicability: the parameter covers the apparatus.
    public static string AppliesTo(ParameterModel parameter, IReadOnlyList<ApparatusModel> models, string kind)
    {
        // Names are listed when there is at most one model or when some listed model is not
        // covered. The names come from the parameter, not from the models passed in.
        if (models.Count <= 1 || !models.All(model => parameter.Apparatus.Contains(model)))
        {
            return string.Join(", ", parameter.Apparatus.Select(item => item.Name));
        }

        // A parameter covering every listed apparatus reads as "все" and the kind.
        return "все " + (kind.Length == 0 ? kind
            : char.ToLower(kind[0], TextFormat.Culture) + kind[1..]);
    }

    // The wording "автомат" / "вентилятор" applies only to the default kind of the view:
    // an apparatus of another kind is named by its own name.
    private static bool IsStandardKind(ApparatusModel model) =>
        string.Equals(model.Kind, ApparatusViews.DefaultKind(model.View), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Forms the apparatus phrase used inside confirmation sentences. Capitalize turns it into a
    /// dialog title.
    /// </summary>
    private static string Subject(ApparatusController apparatus)
    {
        var model = apparatus.Apparatus;
        return model.View switch
        {
            ApparatusView.Kso => model.DisplayName,
            ApparatusView.Fan when IsStandardKind(model) => "вентилятор «" + apparatus.Title + "»",
            ApparatusView.Breaker when IsStandardKind(model) => "автомат " + model.Name,
            _ => "«" + model.Name + "»",
        };
    }

    /// <summary>
    /// Line shown in Of's tooltip when the model has alarms but none is active.
    /// </summary>
    private static string NoAlarmsText(ApparatusModel model) => model.View switch
    {
        ApparatusView.Kso => "Аварий КСО нет",
        ApparatusView.Fan => "Аварий вентилятора нет",
        _ => IsStandardKind(model) ? "Аварий автомата нет" : "Аварий нет",
    };

    /// <summary>
    /// Completes the "command not configured" tooltip in Of.
    /// </summary>
    private static string Genitive(ApparatusModel model) => model.View switch
    {
        ApparatusView.Kso => "КСО",
        ApparatusView.Fan => "вентилятором",
        _ => IsStandardKind(model) ? "автоматом" : "«" + model.Name + "»",
    };

    /// <summary>
    /// Default tooltip when no block text is present. Of passes the available command, or its
    /// position-based fallback.
    /// </summary>
    private static string CommandHint(ApparatusModel model, ApparatusCommand command) => model.View switch
    {
        ApparatusView.Kso => ApparatusViews.CommandText(model.View, command) + " " + model.DisplayName,
        ApparatusView.Fan => command == ApparatusCommand.Off ? "Остановить вентилятор" : "Запустить вентилятор",
        _ => IsStandardKind(model)
            ? ApparatusViews.CommandText(model.View, command) + " автомат"
            : ApparatusViews.CommandText(model.View, command) + " «" + model.Name + "»",
    };

    /// <summary>
    /// Returns an empty string unchanged instead of indexing it.
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0 ? text
        : char.ToUpperInvariant(text[0]) + text[1..];
}

/// <summary>
/// Maps a position and status to tones and orders views for sorting.
/// </summary>
public static class ApparatusTexts
{
    // The position's colour: off, on, switching in between, or unknown.
    public static Tone PositionTone(ApparatusPosition position) => position switch
    {
        ApparatusPosition.On => Tone.Danger,
        ApparatusPosition.Off => Tone.Success,
        ApparatusPosition.SwitchingOn or ApparatusPosition.SwitchingOff => Tone.Warning,
        _ => Tone.Neutral,
    };

    /// <summary>
    /// The text passes through unchanged, and only the tone is derived here.
    /// </summary>
    public static (string Text, Tone Tone) Status(ApparatusData data)
    {
        var text = data.StatusText;
        // Only alarm, locked and info colour the status. Every other status reads as
        // normal.
        var tone = data.Status switch
        {
            ApparatusStatus.Alarm => Tone.Danger,
            ApparatusStatus.Locked => Tone.Info,
            ApparatusStatus.Info => Tone.Warning,
            _ => Tone.None,
        };
        return (text, tone);
    }

    // Sort order: the cells, then the breakers, then fans.
    public static int Rank(ApparatusView view) => view switch
    {
        ApparatusView.Kso => 0,
        ApparatusView.Breaker => 1,
        _ => 2,
    };
}

/// <summary>
/// Fan-specific tone and countdown. Of uses both for every view, so a non-fan in Info status with
/// position On also shows a countdown.
/// </summary>
public static class FanTexts
{
    // A fan's colour follows its status first; in normal status a running or coasting fan is good,
    // a stopped one is normal, anything else is an alarm.
    public static Tone ToneOf(ApparatusData? data) => data is null ? Tone.Neutral : data.Status switch
    {
        ApparatusStatus.Info => Tone.Warning,
        ApparatusStatus.Locked => Tone.Info,
        ApparatusStatus.Normal when data.Position is ApparatusPosition.On
            or ApparatusPosition.SwitchingOff => Tone.Success,
        ApparatusStatus.Normal when data.Position is ApparatusPosition.Off => Tone.None,
        _ => Tone.Danger,
    };

    // The countdown shown while a switched-on fan is starting.
    public static double? Remain(ApparatusData? data) =>
        data is { Status: ApparatusStatus.Info, Position: ApparatusPosition.On }
            ? data.ValueOf("remain")
            : null;
}

/// <summary>
/// Voltage wording for apparatus whose model defines a "voltage" value.
/// </summary>
public static class KsoTexts
{
    /// <summary>
    /// The rounded raw value is clamped to the ushort range, so -3 becomes 0 and 70000 becomes
    /// 65535 instead of overflowing the cast.
    /// </summary>
    public static ushort? VoltageCode(ApparatusModel kso, ApparatusData? data) =>
        kso.Value("voltage") is { IsCode: true } && data?.ValueOf("voltage") is { } raw
            ? (ushort?)Math.Clamp(Math.Round(raw), 0, 65535)
            : null;

    // The published name of the reported voltage; null when there is no data about it.
    public static string? VoltageName(ApparatusModel kso, ApparatusData? data) =>
        kso.Value("voltage") is { } value && data?.ValueOf("voltage") is { } raw
            ? value.Format(raw)
            : null;

    // A usable voltage reports a name of its kind (kV); otherwise the value is shown as a question
    // mark. No data → a dash.
    public static string Voltage(ApparatusModel kso, ApparatusData? data)
    {
        // Any missing piece (data, model value or reading) gives the dash form.
        if (data == null || kso.Value("voltage") is not { } value
            || data.ValueOf("voltage") is not { } raw)
        {
            return "— кВ";
        }

        // A code that the value's enumeration does not contain reads as unknown. Values without an
        // enumeration skip this check.
        var code = (ushort)Math.Clamp(Math.Round(raw), 0, 65535);
        if (value.Enum != null && value.Enum.Find(code) == null)
        {
            return "? кВ";
        }

        var name = value.Format(raw);
        // A formatted name with no digit is treated as unusable and shown as "? кВ".
        return name.Any(char.IsDigit) ? name : "? кВ";
    }
}
