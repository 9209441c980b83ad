/*
 * Maps apparatus views and event modes to and from short text keys, and supplies per-view defaults
 * and Russian display text. It then defines records for an apparatus's measured values, hardware
 * interlocks, register commands and load input points. Parsing trims the key and falls back to
 * Breaker or None on failure. The key, kind, owner and caption switches treat any view they do not
 * match as a breaker. Value models turn raw register readings into display strings, and command
 * models hand out the register words to write for an on or off command.
 */
using System.Text.Json.Serialization;
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;
using static System.Linq.Enumerable;

namespace MivoNia.Core.Model;

/// <summary>Ключи видов аппаратов и событий и их подписи.</summary>
public static class ApparatusViews
{
    /// <summary>
    /// Role strings are compared against model Role fields; EarthingRole is used by
    /// InterlockModel.IsEarthing and is not included in ValueRoles.
    /// </summary>
    public const string RemainRole = "remain";
    public const string CurrentRole = "current";
    public const string StartCurrentRole = "startCurrent";
    public const string VoltageRole = "voltage";
    public const string EarthingRole = "earthing";

    /// <summary>
    /// These are the same strings that TryParse accepts and ToKey produces, so all three must
    /// change together when a view is added.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } = ["kso", "breaker", "fan"];
    public static IReadOnlyList<string> EventKeys { get; } = ["none", "position", "state"];
    public static IReadOnlyList<string> ValueRoles { get; } = [RemainRole, CurrentRole, StartCurrentRole, VoltageRole];

    public static bool TryParse(string? key, out ApparatusView view)
    {
        // Surrounding whitespace is ignored but case is not: " kso " parses, while "KSO" fails and
        // leaves view set to Breaker.
        switch (key?.Trim())
        {
            case "kso": view = ApparatusView.Kso; return true;
            case "breaker": view = ApparatusView.Breaker; return true;
            case "fan": view = ApparatusView.Fan; return true;
            default: view = ApparatusView.Breaker; return false;
        }
    }

    public static string ToKey(this ApparatusView view) => view switch
    {
        ApparatusView.Kso => "kso",
        ApparatusView.Fan => "fan",
        _ => "breaker"
    };

    public static string DefaultKind(this ApparatusView view) => view switch
    {
        ApparatusView.Kso => "Ячейки КСО",
        ApparatusView.Fan => "Вентиляторы",
        _ => "Автоматы"
    };

    public static string Owner(this ApparatusView view, string name) => view switch
    {
        ApparatusView.Kso => $"КСО «{name}»",
        ApparatusView.Fan => $"Вентилятор «{name}»",
        _ => $"Автомат «{name}»"
    };

    public static string Caption(this ApparatusView view) => view switch
    {
        ApparatusView.Kso => "Ячейка КСО",
        ApparatusView.Fan => "Вентилятор",
        _ => "Автомат"
    };

    public static bool TryParseEvents(string? key, out ApparatusEvents events)
    {
        // Matches keys the same way as TryParse; any unknown key yields None and false.
        switch (key?.Trim())
        {
            case "none": events = ApparatusEvents.None; return true;
            case "position": events = ApparatusEvents.Position; return true;
            case "state": events = ApparatusEvents.State; return true;
            default: events = ApparatusEvents.None; return false;
        }
    }

    public static string ToKey(this ApparatusEvents events) => events switch
    {
        ApparatusEvents.Position => "position",
        ApparatusEvents.State => "state",
        _ => "none"
    };

    /// <summary>
    /// Fan is the only view that is not a switch, the only one blocked when loaded by default, and
    /// the only one that does not confirm under load by default.
    /// </summary>
    public static bool IsSwitch(this ApparatusView view) => view != ApparatusView.Fan;
    public static bool DefaultBlockWhenLoaded(this ApparatusView view) => view == ApparatusView.Fan;
    public static bool DefaultConfirmUnderLoad(this ApparatusView view) => view != ApparatusView.Fan;

    /// <summary>
    /// Fan, and any value not listed, gets no events.
    /// </summary>
    public static ApparatusEvents DefaultEvents(this ApparatusView view) => view switch
    {
        ApparatusView.Kso => ApparatusEvents.State,
        ApparatusView.Breaker => ApparatusEvents.Position,
        _ => ApparatusEvents.None
    };

    /// <summary>Префикс имён сигналов по умолчанию.</summary>
    public static string? DefaultPrefix(this ApparatusView view) => view switch
    {
        ApparatusView.Kso => "КСО",
        ApparatusView.Breaker => "QFZ",
        _ => null
    };

    /// <summary>
    /// Every non-fan view gets on/off switching verbs, and the fan gets start/stop verbs instead.
    /// </summary>
    public static string CommandText(this ApparatusView view, ApparatusCommand command) => view != ApparatusView.Fan
        ? (command == ApparatusCommand.On ? "Включить" : "Отключить")
        : (command == ApparatusCommand.On ? "Пуск" : "Стоп");

    public static string CommandNoun(this ApparatusView view, ApparatusCommand command) => view != ApparatusView.Fan
        ? (command == ApparatusCommand.On ? "включение" : "отключение")
        : (command == ApparatusCommand.On ? "пуск" : "останов");

    /// <summary>
    /// Arms are tried in order, so Kso gets feminine forms for Unknown, On and Off, but Kso with
    /// SwitchingOn falls to the generic arm. Any pair not matched, such as Breaker with Unknown,
    /// yields "Не определено".
    /// </summary>
    public static string PositionText(this ApparatusView view, ApparatusPosition position) => (view, position) switch
    {
        (ApparatusView.Kso, ApparatusPosition.Unknown) => "Положение неизвестно",
        (ApparatusView.Kso, ApparatusPosition.On) => "Включена",
        (ApparatusView.Kso, ApparatusPosition.Off) => "Отключена",
        (_, ApparatusPosition.On) => "Включён",
        (_, ApparatusPosition.Off) => "Отключён",
        (_, ApparatusPosition.SwitchingOn) => "Включается…",
        (_, ApparatusPosition.SwitchingOff) => "Отключается…",
        _ => "Не определено"
    };
}

/// <summary>Один замер/уставка: адрес регистра, масштаб, единица и при необходимости таблица кодов.</summary>
public sealed record ApparatusValueModel(string Name, string Role, int Address, RegisterType Type, double Scale, string Unit, EnumTypeModel? Enum = null)
{
    /// <summary>
    /// True exactly when Format takes the code-table branch.
    /// </summary>
    public bool IsCode => Enum is not null;

    /// <summary>Из значения регистра — в отображаемый вид: текст кода, «код 25» или «12.5 А».</summary>
    public string Format(double? value)
    {
        // A missing reading is shown as a dash.
        if (value is not double raw) return "—";
        if (Enum is not null)
        {
            // Rounds to the nearest integer with ties to even, then clamps to 0..65535 before the
            // cast, so 2.5 gives code 2, -3.2 gives 0 and 70000.4 gives 65535.
            var code = (ushort)Math.Clamp(Math.Round(raw), 0, ushort.MaxValue);
            // A code with no text in the table is shown by number instead.
            return Enum.TextOf(code) ?? $"код {code}";
        }
        // Magnitudes of 100 or more drop the decimal, so 123.4 shows as "123" and -150.6 as
        // "-151", while 12.34 shows as "12.3". The separator comes from TextFormat.Culture.
        var n = raw.ToString(Math.Abs(raw) >= 100 ? "0" : "0.0", TextFormat.Culture);
        // An empty Unit leaves the number with no trailing space.
        return Unit.Length > 0 ? $"{n} {Unit}" : n;
    }
}

/// <summary>Аппаратный запрет команды по биту аварии.</summary>
public sealed record InterlockModel(AlarmBitModel Bit, ApparatusCommand Forbids, string? Text = null, string? Role = null)
{
    /// <summary>Запрет от заземлителя.</summary>
    public bool IsEarthing => string.Equals(Role, ApparatusViews.EarthingRole, StringComparison.Ordinal);
}

/// <summary>Команды владельца: запись слов регистра по включению/отключению.</summary>
public sealed record ApparatusCommandModel(int Address, IReadOnlyList<ushort>? On, IReadOnlyList<ushort> Off)
{
    /// <summary>
    /// A null On list marks an apparatus that can be switched off remotely but only switched on by
    /// hand.
    /// </summary>
    public bool IsOffOnly => On is null;
    /// <summary>
    /// Counts only the Off words.
    /// </summary>
    public int Length => Off.Count;

    /// <summary>
    /// Off is always available; On only when an On word list exists.
    /// </summary>
    public bool Has(ApparatusCommand command) => command == ApparatusCommand.Off || On is not null;

    /// <summary>
    /// Callers should check Has first: asking for On words when On is null throws
    /// InvalidOperationException.
    /// </summary>
    public IReadOnlyList<ushort> Words(ApparatusCommand command) => command == ApparatusCommand.Off
        ? Off
        : On ?? throw new InvalidOperationException("Команды включения нет: включение только вручную.");

    /// <summary>
    /// For example, Address 40 with On [1] and Off [0] gives "регистр 40, включение — 1, отключение
    /// — 0".
    /// </summary>
    public string Text => On is null
        ? $"регистр {Address}, отключение — {string.Join<ushort>(", ", Off)}; включение — только вручную"
        : $"регистр {Address}, включение — {string.Join<ushort>(", ", On)}, отключение — {string.Join<ushort>(", ", Off)}";
}

/// <summary>Одна точка прибавки: ввод и выбранная ступень,
/// иначе — все ступени ввода.</summary>
public sealed record InputPlace(LoadInputModel Input, StepSectionModel? Section)
{
    /// <summary>Идентификатор для сборки имён сигналов: <c>input</c> или <c>input/section</c>.</summary>
    public string Reference => Section is null ? Input.Id : $"{Input.Id}/{Section.Id}";

    /// <summary>Подпись для отчёта: заголовок ступени, иначе имя ввода.</summary>
    public string Text => Section?.Title ?? Input.Name;

    /// <summary>Ступени этой точки прибавки: выбранная, иначе все ступени ввода.</summary>
    public IReadOnlyList<StepSectionModel> Sections => Section is null ? Input.Sections : [Section];
}
