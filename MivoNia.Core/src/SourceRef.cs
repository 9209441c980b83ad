namespace MivoNia.Core;

/// <summary>
/// Константное описание источника архивируемого тега. Позиция не объединяется
/// в строку ни парсингом, ни конкатенацией: устройство/группа/вход задаются
/// отдельными полями, так что идентификатор с любыми разделителями
/// (<c>input:A:B/1</c>, <c>input:A/B/1</c>) остаётся корректным и воспроизводимым.
/// Текст «тип:id» возникает только для журнала и устойчивого именования тегов
/// историка; разбор его не заменяет конструктором.
/// </summary>
public readonly record struct SourceRef(
    SourceKind Kind,
    string Id = "",
    string Part = "")
{
    public static SourceRef Alarms { get; } = new(SourceKind.Alarms);

    public static SourceRef Device(string deviceId) => new(SourceKind.Device, deviceId, "");

    public static SourceRef Input(string deviceId, string inputId) => new(SourceKind.Input, deviceId, inputId);

    public static SourceRef Group(string groupId) => new(SourceKind.Group, groupId, "");

    public static SourceRef Scheme(string groupId) => new(SourceKind.Scheme, groupId, "");

    public static SourceRef Health(string deviceId) => new(SourceKind.Health, deviceId, "");

    public static SourceRef Meter(string deviceId, string meterId) => new(SourceKind.Meter, deviceId, meterId);

    /// <summary>Устройство-владелец для источников, привязанных к подключенному устройству.</summary>
    public string? DeviceId => Kind is SourceKind.Device or SourceKind.Input or SourceKind.Health or SourceKind.Meter ? Id : null;

    /// <summary>Группа-владелец для групп и их управляющих схем.</summary>
    public string? GroupId => Kind is SourceKind.Group or SourceKind.Scheme ? Id : null;

    /// <summary>Неизменяемый ключ входа для журнала фаз и сопоставления архива.</summary>
    public string? InputKey => Kind == SourceKind.Input ? Id + "/" + Part : null;

    /// <summary>
    /// Any kind not listed above, not only Meter, prints in the meter form.
    /// </summary>
    public override string ToString() => Kind switch
    {
        SourceKind.Alarms => "alarms",
        SourceKind.Device => "device:" + Id,
        SourceKind.Input => "input:" + Id + "/" + Part,
        SourceKind.Group => "group:" + Id,
        SourceKind.Scheme => "scheme:" + Id,
        SourceKind.Health => "health:" + Id,
        _ => "device:" + Id + "/meter:" + Part,
    };

    /// <summary>Null значит, что текст не обозначает ни один известный источник.</summary>
    public static SourceRef? Parse(string? text)
    {
        return TryParse(text, out SourceRef value) ? value : null;
    }

    /// <summary>
    /// Разбирает имена, пригодные для экспортного каталога историка, где
    /// разделитель вложения заменён безопасным двоеточием.
    /// </summary>
    public static bool TryParse(string? text, out SourceRef value)
    {
        // Every failure leaves default, whose Id and Part are null, since the parameter defaults
        // apply only to constructor calls.
        value = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        if (text == "alarms")
        {
            value = Alarms;
            return true;
        }

        int separator = text.IndexOf(':');
        // Rejects an empty kind (":x") and an empty remainder ("group:").
        if (separator <= 0 || separator == text.Length - 1)
        {
            return false;
        }

        string kind = text[..separator];
        string rest = text[(separator + 1)..];
        // Kinds match case-insensitively, though ToString writes them in lowercase; "alarms" above
        // matches only exactly.
        if (kind.Equals("device", StringComparison.OrdinalIgnoreCase))
        {
            // The first "/" ends the device id. The tail counts only as "meter:" plus a non-empty
            // id; any other tail is dropped and a plain device results.
            int meter = rest.IndexOf('/');
            if (meter < 0)
            {
                value = Device(rest);
                return true;
            }

            string part = rest[(meter + 1)..];
            value = part.StartsWith("meter:", StringComparison.OrdinalIgnoreCase)
                && part.Length > "meter:".Length
                    ? Meter(rest[..meter], part["meter:".Length..])
                    : Device(rest[..meter]);
            // Rejects an empty device id, such as "device:/meter:m".
            return Valid(ref value);
        }

        if (kind.Equals("input", StringComparison.OrdinalIgnoreCase))
        {
            // Needs exactly one "/" with text on both sides, so "input:A/B/1" fails.
            string[] parts = rest.Split('/');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                return false;
            }

            value = Input(parts[0], parts[1]);
            return true;
        }

        // An unknown kind gives default, whose null Id makes Valid fail.
        value = kind.ToLowerInvariant() switch
        {
            "group" => Group(rest),
            "scheme" => Scheme(rest),
            "health" => Health(rest),
            _ => default,
        };
        return Valid(ref value);
    }

    private static bool Valid(ref SourceRef value)
    {
        if (!string.IsNullOrEmpty(value.Id))
        {
            return true;
        }

        value = default;
        return false;
    }
}
