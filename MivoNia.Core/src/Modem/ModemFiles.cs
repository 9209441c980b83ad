using System.Globalization;
using System.Text;
using System.Text.Json;
using MivoNia.Core.Archive;

namespace MivoNia.Core.Modem;

// Файлы агента модема: заголовок подробного файла и сводки суток, имена файлов
// и записи полей модуля.
public static class ModemFiles
{
    // Подстановка переменных плана: метка устройства, заводской номер и ключ из него.
    public static string Fill(string template, string label, string serial)
    {
        // Replacements run in order on the previous result, so a label containing "{serial}" or
        // "{key}" is substituted again.
        return template
            .Replace("{label}", label, StringComparison.Ordinal)
            .Replace("{serial}", serial, StringComparison.Ordinal)
            .Replace("{key}", ArchiveIds.SerialKey(serial), StringComparison.Ordinal);
    }

    // Отображаемая метка устройства в файле списка.
    public static string Label(ModulePlan plan, string serial)
    {
        // The label slot is filled with an empty string, so "{label}" inside the label template
        // itself vanishes.
        return Fill(plan.Texts.Label, string.Empty, serial);
    }

    // Заголовок файла модема: структура берётся из плана детального файла или сводки,
    // остальное — из заводского номера и источника данных.
    public static ArchiveHeader Header(ModulePlan plan, ArchiveStreamKind kind, string serial,
        DateTimeOffset created, ModemSource source)
    {
        var template = kind switch
        {
            ArchiveStreamKind.DeviceDetail => plan.Headers.Detail,
            ArchiveStreamKind.DeviceSummary => plan.Headers.Summary,
            _ => throw new ArgumentOutOfRangeException(nameof(kind),
                "Агент модема пишет только подробный файл и сводку суток модуля.")
        };
        // The template goes through JSON bytes, so each call gets a fresh header and the
        // assignments below never alter the plan.
        var bytes = Encoding.UTF8.GetBytes(template.GetRawText());
        var header = ArchiveFormat.DeserializeHeader(bytes)
            ?? throw new InvalidDataException("Шаблон заголовка плана не читается.");
        var label = Label(plan, serial);
        header.StreamId = ArchiveIds.Device(serial);
        header.Title = label;
        header.Serial = serial;
        // The time is stored in UTC with a zero offset to match the fixed "UTC" zone set next.
        header.Created = created.ToUniversalTime();
        header.TimeZone = "UTC";
        header.UtcOffsetMinutes = 0;
        header.Application = source.Application;
        header.Workplace = source.Workplace;
        header.Modem = source.Imei;
        header.Clock = source.Clock;
        header.Boot = source.Boot;
        header.ClockShift = source.ClockShift;
        return header;
    }

    // Имя файла списка: заводской номер и модуль, вид файла и момент открытия,
    // чтобы два открытия одного модуля не встречались.
    public static string FileName(ModulePlan plan, string serial, string kind, DateTimeOffset opened)
    {
        var basic = FileNames.Clean(serial + " " + plan.Model, "Модуль");
        // Only the UTC time of day to the second goes in, e.g. 14:03:07 gives "140307"; the date
        // is not part of the name.
        var stamp = opened.ToUniversalTime().ToString("HHmmss", CultureInfo.InvariantCulture);
        return $"{basic}.{kind}.{stamp}";
    }

    // Запись полей в ячейке событий: время, тип FIELDS и слова указанных блоков с меткой.
    public static byte[] FieldsRecord(ModulePlan plan, string serial, DateTimeOffset time,
        ReadOnlySpan<ushort> words, IEnumerable<PlanRange> ranges, string? mark = null)
    {
        // The event key is filled the same way as Label, with an empty label slot.
        return ArchiveFormat.EncodeEvent(time, ArchiveEventKind.FieldsChanged,
            Fill(plan.Texts.FieldsKey, string.Empty, serial), string.Empty,
            FieldEvents.Encode(words, ranges.Select(range => (range.Address, range.Count)), mark));
    }

    // Блоки полей, в которых снимок изменился.
    public static IEnumerable<PlanRange> Changed(ModulePlan plan, ReadOnlySpan<ushort> before,
        ReadOnlySpan<ushort> now)
    {
        var changed = new List<PlanRange>();
        foreach (var range in plan.Events.Fields)
        {
            // Slice throws if a range runs past the end of either snapshot, so both must cover
            // every field range of the plan.
            if (!before.Slice(range.Address, range.Count).SequenceEqual(now.Slice(range.Address, range.Count)))
                changed.Add(range);
        }
        // The result is built eagerly in plan order, so it reflects the snapshots as they were at
        // the call; no field ranges means an empty result.
        return changed;
    }
}

public sealed record ModemSource(string Imei, string Workplace, string Application,
    string Clock, int Boot, double? ClockShift = null);
