using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Archive;

public sealed class FieldEvents
{
    private readonly ArchiveHeader header;
    private readonly DeviceTypeModel type;
    private readonly string serial;
    private readonly ModuleEvents events = new();
    private readonly ushort[] map;
    private DeviceData? known;

    private FieldEvents(ArchiveHeader header, DeviceTypeModel type)
    {
        this.header = header;
        this.type = type;
        serial = header.Serial ?? ArchiveIds.SerialOf(header.StreamId) ?? string.Empty;
        map = new ushort[type.RegisterCount];
    }

    /// <summary>
    /// Returns null when the header maps to no known device type.
    /// </summary>
    public static FieldEvents? For(ArchiveHeader header)
    {
        var type = ArchiveProfiles.DeviceType(header);
        return type is null ? null : new FieldEvents(header, type);
    }

    /// <summary>
    /// Merges one or more consecutive register words into the device's register image, decodes it
    /// by the device's own rule, then reports what changed against the previous image. When a
    /// record marked as starting a file arrives before any image is known, the image becomes the
    /// baseline and only the continuing state is reported.
    /// </summary>
    public IReadOnlyList<ArchiveEventRecord> Decode(DateTimeOffset time, IReadOnlyDictionary<string, string> fields)
    {
        foreach (var (address, value) in fields)
        {
            // NumberStyles.None rejects signs and spaces, so non-numeric keys such as "mark" are
            // skipped. Words past the map end are dropped: address 10 with three words on a
            // 12-register map writes only 10 and 11.
            if (int.TryParse(address, NumberStyles.None, CultureInfo.InvariantCulture, out var first) &&
                TryWords(value, out var words))
                for (var offset = 0; offset < words.Length && first + offset < map.Length; offset++)
                    map[first + offset] = words[offset];
        }

        // Decoding gets a copy, so later merges into the map cannot alter a snapshot already
        // handed out.
        var data = type.Decode(new RegisterSnapshot((ushort[])map.Clone(), time, TimeSpan.Zero, 0, null));
        var mark = fields.TryGetValue("mark", out var flag) ? flag : null;
        IEnumerable<ModuleEvent> items;
        if (mark == "file" && known is null)
        {
            events.Prime(type, data);
            items = ModuleEvents.Continuing(serial, header.Title, data);
        }
        else
            items = events.Detect(type, serial, header.Title, mark == "first" ? null : known, data, mark == "gap").ToList();
        // Updated only after detection, so the next record is compared with this one.
        known = data;
        return items.Select(item => new ArchiveEventRecord(time, header.StreamId, header.Title, item.Reason, item.Key, item.Text, item.Fields)).ToList();
    }

    /// <summary>
    /// The fields of a FieldsChanged event, as <see cref="Decode"/> reads them: each range as its
    /// decimal start address and its words in hex, separated by spaces, and the mark if there is one.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Encode(ReadOnlySpan<ushort> words,
        IEnumerable<(int Address, int Count)> ranges, string? mark = null)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (address, count) in ranges)
        {
            var text = new System.Text.StringBuilder(count * 5);
            foreach (var word in words.Slice(address, count))
                text.Append(text.Length == 0 ? "" : " ").Append(word.ToString("X4", CultureInfo.InvariantCulture));
            fields[address.ToString(CultureInfo.InvariantCulture)] = text.ToString();
        }
        if (mark is not null) fields["mark"] = mark;
        return fields;
    }

    /// <summary>Places <c>address=Hex</c> fields on a fresh register map of the given size.</summary>
    public static ushort[] Map(int registerCount, IReadOnlyDictionary<string, string> fields)
    {
        var map = new ushort[registerCount];
        foreach (var (address, value) in fields)
            if (int.TryParse(address, NumberStyles.None, CultureInfo.InvariantCulture, out var first) && TryWords(value, out var words))
                for (var offset = 0; offset < words.Length && first + offset < map.Length; offset++)
                    map[first + offset] = words[offset];
        return map;
    }

    public static bool TryWords(string text, out ushort[] words)
    {
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        words = new ushort[tokens.Length];
        for (var index = 0; index < tokens.Length; index++)
            if (!ushort.TryParse(tokens[index], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out words[index]))
                return false;
        // Empty or blank text yields false, and so does any token that is not a 16-bit hex value.
        return tokens.Length != 0;
    }
}

public sealed record ModuleEvent(ArchiveEventKind Reason, string? Key, string Text, IReadOnlyDictionary<string, string> Fields);
