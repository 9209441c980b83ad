using System.Text.Json;

namespace MivoNia.Core.Modem;

/// <summary>Подписи страницы РЛО, которые прислал план.</summary>
public sealed record PlanTexts(
    string Label,
    string StreamId,
    string LinkKey,
    string LinkLost,
    string LinkClosed,
    string LinkRestored,
    string ClockKey,
    string ClockMark,
    string FieldsKey,
    string Stopped);

/// <summary>Шапки отчётов.</summary>
public sealed record PlanHeaders(JsonElement Detail, JsonElement Summary);
