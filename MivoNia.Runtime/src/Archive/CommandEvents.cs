/*
 * Turns a recorded write command or a phone action into an archive event: a one-line text plus a
 * details dictionary with ordinal keys. Both methods set "who", and add "target" only when the
 * command has a non-blank one.
 */
using System.Globalization;
using MivoNia.Runtime.Devices;

namespace MivoNia.Runtime.Archive;

public static class CommandEvents
{
    /// <summary>
    /// Текст и реквизиты события команды записи. Если команда не выполнена, к тексту дописывается её причина.
    /// </summary>
    public static (string Text, Dictionary<string, string> Details) Command(CommandRecord record, string who)
    {
        var command = record.Command;
        // The reason is appended only for outcomes other than Done. Trailing dots are trimmed so
        // the closing "." is not doubled, e.g. "timeout." becomes ": timeout".
        var note = record.Outcome != CommandOutcome.Done && !string.IsNullOrEmpty(record.Reason)
            ? ": " + record.Reason!.Trim().TrimEnd('.')
            : string.Empty;
        // Source or outcome values not listed fall back to "group" or "notSent". Words become
        // space-separated four-digit uppercase hex, e.g. 10 and 255 give "000A 00FF".
        var details = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = command.Source switch
            {
                CommandSource.Operator => "operator",
                CommandSource.Compensation => "compensation",
                CommandSource.Trial => "trial",
                CommandSource.Phone => "phone",
                _ => "group",
            },
            ["outcome"] = record.Outcome switch
            {
                CommandOutcome.Done => "done",
                CommandOutcome.Rejected => "rejected",
                CommandOutcome.Unknown => "unknown",
                _ => "notSent",
            },
            ["address"] = command.Address.ToString(CultureInfo.InvariantCulture),
            ["words"] = string.Join(' ', command.Words.Select(word => word.ToString("X4", CultureInfo.InvariantCulture))),
            ["who"] = who,
        };
        if (!string.IsNullOrWhiteSpace(command.Target))
        {
            details["target"] = command.Target;
        }

        // Mirrors the source mapping in the details, with the same fallback.
        var source = command.Source switch
        {
            CommandSource.Operator => "Оператор",
            CommandSource.Compensation => "Компенсация",
            CommandSource.Trial => "Испытание",
            CommandSource.Phone => "Телефон",
            _ => "Группа",
        };
        return ($"{source}: {command.Action} — {CommandOutcomes.Text(record.Outcome)}{note}.", details);
    }

    /// <summary>Событие действия с телефона: текст <see cref="DeviceCommand.DoneText"/> или действие команды, реквизиты команды и источник.</summary>
    public static (string Text, Dictionary<string, string> Details) PhoneAction(DeviceCommand command)
    {
        var details = new Dictionary<string, string>(StringComparer.Ordinal);
        // The fields are copied first, so "who" and "target", written afterwards, overwrite any
        // fields with the same name.
        if (command.Fields is not null)
        {
            foreach (var (key, value) in command.Fields)
            {
                details[key] = value;
            }
        }

        details["who"] = "Телефон (Wi-Fi модема)";
        if (!string.IsNullOrWhiteSpace(command.Target))
        {
            details["target"] = command.Target;
        }

        // Without DoneText, a default sentence built from the action is passed to
        // PhoneTexts.Action.
        return (PhoneTexts.Action(command.DoneText ?? $"Оператор: {command.Action}."), details);
    }
}
