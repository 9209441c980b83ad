using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace MivoNia.Core.Configuration;

/// <summary>
/// Параметры чтения и записи файлов конфигурации.
///
/// Ключи файла сопоставляются с учётом регистра, комментарии допускаются,
/// неизвестные ключи считаются ошибкой —
/// иначе опечатка в имени поля молча теряется.
/// </summary>
public static partial class ConfigJson
{
    /// <summary>
    /// Strict number handling rejects numbers written as strings. Disallow turns an unknown key
    /// into a JsonException whose message Describe recognises.
    /// </summary>
    public static JsonSerializerOptions ReadOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
    };

    /// <summary>
    /// Null members are omitted, so an unset optional field is written as an absent key, which the
    /// read options accept back.
    /// </summary>
    public static JsonSerializerOptions WriteOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        // Кириллица пишется как есть, без экранирования.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Параметры писателя JSON-документов.</summary>
    public static JsonWriterOptions WriterOptions { get; } = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Переводит ошибку разбора JSON в понятное сообщение о строке файла и,
    /// где возможно, об имени неизвестного поля. <paramref name="lineOffset"/> —
    /// число строк перед началом разбираемого блока.
    /// </summary>
    public static string Describe(JsonException exception, int lineOffset = 0)
    {
        var position = exception.LineNumber is { } line
            ? $"строка {line + 1 + lineOffset}, позиция {(exception.BytePositionInLine ?? 0) + 1}"
            : "позиция не определена";

        var path = string.IsNullOrEmpty(exception.Path) ? string.Empty : $", путь {exception.Path}";
        var message = exception.Message;

        // These checks match the English message text of System.Text.Json. The unknown-property
        // check runs first because it recovers the field name, and the broad "expected" check
        // comes last.
        var unknown = UnknownPropertyRegex().Match(message);
        if (unknown.Success)
            return $"Ошибка в файле ({position}{path}): неизвестное свойство «{unknown.Groups[1].Value}». " +
                   "Проверьте написание имени.";

        if (message.Contains("could not be converted", StringComparison.Ordinal))
            return $"Ошибка в файле ({position}{path}): значение имеет неверный тип " +
                   "(например, строка вместо числа или дробное число вместо целого).";

        if (message.Contains("is an invalid start of a value", StringComparison.Ordinal) ||
            message.Contains("expected", StringComparison.OrdinalIgnoreCase))
            return $"Ошибка в файле ({position}{path}): нарушен синтаксис JSON.";

        return $"Ошибка в файле ({position}{path}): не удалось разобрать JSON.";
    }

    /// <summary>
    /// Group 1 captures the key between the single quotes.
    /// </summary>
    [GeneratedRegex("The JSON property '([^']*)' could not be mapped", RegexOptions.CultureInvariant)]
    private static partial Regex UnknownPropertyRegex();
}
