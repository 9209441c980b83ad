/*
 * Reads and writes profile files: a JSON object holding format, formatVersion, an optional
 * signature and a content object whose exact text is kept as bytes. ParseEnvelope walks only the
 * top level with a Utf8JsonReader and cuts content out as raw bytes, sending problems to a
 * ValidationReport instead of throwing. DeserializeContent then turns those bytes into a
 * ProfileContentDto. Write and WriteRaw build the file in the same property order; WriteRaw keeps
 * content text unchanged and re-parses its own output to check it. SignedMessage and Fingerprint
 * both pass content through Canonicalize first, so content that differs only in whitespace or line
 * endings gives the same bytes.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MivoNia.Core.Configuration;

/// <summary>
/// Файл профиля.
/// Подпись покрывает <c>content</c> в его каноническом виде.
/// </summary>
public static class ProfileFile
{
    /// <summary>
    /// Written as the "format" value by both writers and used, together with CurrentFormatVersion,
    /// to build SignedPrefix.
    /// </summary>
    public const string FormatName = "mivonia-profile";
    /// <summary>
    /// Changing this changes SignedPrefix, so SignedMessage gives different bytes for the same
    /// content.
    /// </summary>
    public const int CurrentFormatVersion = 2;
    public const string FileExtension = ".lqprofile";

    /// <summary>
    /// Binds each signature to the format name and version. The prefix is "mivonia-profile/2" plus a
    /// line feed, 17 bytes, so a signature made under another version does not match.
    /// </summary>
    private static readonly byte[] SignedPrefix =
        Encoding.ASCII.GetBytes($"{FormatName}/{CurrentFormatVersion}\n");

    /// <summary>
    /// The UTF-8 byte order mark, removed from the front of the input by ParseEnvelope.
    /// </summary>
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>
    /// ParseEnvelope leaves the version null when formatVersion is absent or is not a 32-bit
    /// integer, and null gets the missing-version text; 1 gets its own text; every other value,
    /// CurrentFormatVersion included, gets the generic unsupported text.
    /// </summary>
    public static string VersionMessage(int? version) => version switch
    {
        null => $"Не задана версия формата профиля. Поддерживается версия {CurrentFormatVersion}.",
        1 => "Профиль формата 1 не поддерживается: программа читает профили формата 2 " +
             "(«свободный конфигуратор» — перечисления с ролями и аппараты). Запросите у производителя профиль новой версии.",
        _ => $"Версия формата {version} не поддерживается. Поддерживается версия {CurrentFormatVersion}.",
    };

    /// <summary>
    /// Разбор оболочки без разбора содержимого: format, formatVersion, байты content,
    /// подпись. Комментарии вне content допускаются.
    /// </summary>
    public static ProfileEnvelope? ParseEnvelope(ReadOnlySpan<byte> fileBytes, ValidationReport report)
    {
        // Only one leading BOM is removed. The emptiness check comes after it, so a file holding
        // nothing but a BOM is also reported as empty.
        if (fileBytes.StartsWith(Utf8Bom)) fileBytes = fileBytes[Utf8Bom.Length..];
        if (fileBytes.IsEmpty)
        {
            report.Error(string.Empty, "Файл профиля пуст.");
            return null;
        }

        // The envelope skips comments and accepts trailing commas; content gets its own stricter
        // comment check further down.
        var reader = new Utf8JsonReader(fileBytes, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        // Properties that are missing stay null, and contentLine stays 0. An envelope is still
        // returned, so callers decide which gap is fatal; DeserializeContent, for example, rejects
        // a missing content.
        string? format = null;
        int? version = null;
        byte[]? contentBytes = null;
        SignatureDto? signature = null;
        int contentLine = 0;

        try
        {
            // The root must be an object; a top-level array or a bare value is rejected here.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            {
                report.Error(string.Empty, "Файл профиля должен содержать объект JSON.");
                return null;
            }

            // The loop ends at the first token that is not a property name, normally the root's
            // closing brace. Each case must leave the reader on the last token of its value, so
            // that the next Read lands on the next name.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                var name = reader.GetString()!;
                reader.Read();
                switch (name)
                {
                    case "format":
                        // A value that is not a string leaves format null. Skip steps over an
                        // object or array value and does nothing on a scalar.
                        format = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
                        if (reader.TokenType != JsonTokenType.String) reader.Skip();
                        break;
                    case "formatVersion":
                        // For example, 2 gives 2, while "2", 2.5 or 3000000000 give null.
                        version = reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var v)
                            ? v : null;
                        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                            reader.Skip();
                        break;
                    case "content":
                        if (reader.TokenType != JsonTokenType.StartObject)
                        {
                            report.Error("content", "Раздел content должен быть объектом.");
                            reader.Skip();
                            break;
                        }
                        // TokenStartIndex points at the opening brace. After Skip the reader sits
                        // on the matching closing brace and BytesConsumed is just past it, so the
                        // slice is the object's exact text with its inner whitespace.
                        var start = (int)reader.TokenStartIndex;
                        // Counts the LF bytes before the brace, which gives content's zero-based
                        // starting line: content that begins on the third line gives 2.
                        // DeserializeContent passes this value to ConfigJson.Describe.
                        contentLine = CountLines(fileBytes[..start]);
                        reader.Skip();
                        var end = (int)reader.BytesConsumed;
                        // ToArray copies the slice, so the envelope does not refer to the caller's
                        // span.
                        contentBytes = fileBytes[start..end].ToArray();
                        if (HasComments(contentBytes))
                            // Комментарий внутри content попал бы в его текст и изменил
                            // подписываемые байты.
                            report.Error("content", "В разделе content комментарии недопустимы: " +
                                "его подпись не различает переводов строк.");
                        break;
                    case "signature":
                        // A JSON null leaves signature null. Any other value is deserialized in
                        // place, which moves the reader past it.
                        if (reader.TokenType != JsonTokenType.Null)
                            signature = JsonSerializer.Deserialize<SignatureDto>(ref reader, ConfigJson.ReadOptions);
                        break;
                    default:
                        // An unknown name is reported but parsing goes on, so several can be
                        // listed in one pass.
                        report.Error(string.Empty, $"Неизвестное свойство верхнего уровня «{name}».");
                        reader.Skip();
                        break;
                }
            }
        }
        catch (JsonException ex)
        {
            // Malformed JSON anywhere in the file, inside skipped values too, or a signature that
            // cannot be deserialized ends parsing with one error and no envelope.
            report.Error(string.Empty, ConfigJson.Describe(ex, 0));
            return null;
        }

        return new ProfileEnvelope
        {
            Format = format,
            FormatVersion = version,
            ContentBytes = contentBytes,
            Signature = signature,
            ContentLine = contentLine,
        };
    }

    /// <summary>
    /// Чтение раздела content из разобранной оболочки.
    /// </summary>
    public static ProfileContentDto? DeserializeContent(ProfileEnvelope envelope,
        ValidationReport report)
    {
        // A missing content is reported here rather than by ParseEnvelope.
        if (envelope.ContentBytes is null)
        {
            report.Error("content", "В файле отсутствует раздел content.");
            return null;
        }

        try
        {
            // A null result is turned into a JsonException, so it is reported the same way as
            // malformed content.
            return JsonSerializer.Deserialize<ProfileContentDto>(envelope.ContentBytes,
                       ConfigJson.ReadOptions)
                   ?? throw new JsonException("Пустой content.");
        }
        catch (JsonException ex)
        {
            report.Error("content", ConfigJson.Describe(ex, envelope.ContentLine));
            return null;
        }
    }

    /// <summary>
    /// Байты раздела content в том виде, в каком их записывает <see cref="Write"/>.
    /// </summary>
    public static byte[] SerializeContent(ProfileContentDto content)
    {
        // Content is written before the signature, so cutting it back out of an unsigned file
        // gives the same bytes that any Write of this content carries, signed or not.
        var file = Write(content, null);
        // The report is thrown away; a failed parse shows up only as the exception below.
        var report = new ValidationReport();
        return ParseEnvelope(file, report)?.ContentBytes
               ?? throw new InvalidOperationException("Не удалось выделить content из сформированного файла.");
    }

    public static byte[] Write(ProfileContentDto content, SignatureDto? signature)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The using block ends before WrittenSpan is read, so the writer has flushed all its
        // output into buffer by then.
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, ConfigJson.WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("format", FormatName);
            writer.WriteNumber("formatVersion", CurrentFormatVersion);
            writer.WritePropertyName("content");
            // Content is serialized straight into the same writer, so its layout follows
            // ConfigJson.WriterOptions.
            JsonSerializer.Serialize(writer, content, ConfigJson.WriteOptions);
            if (signature is not null)
            {
                writer.WritePropertyName("signature");
                JsonSerializer.Serialize(writer, signature, ConfigJson.WriteOptions);
            }
            writer.WriteEndObject();
        }
        // Appends Environment.NewLine (LF or CRLF, depending on platform) after the root object,
        // outside content.
        return AppendNewLine(buffer.WrittenSpan);
    }

    /// <summary>Запись с содержимым, оставленным как текст.</summary>
    public static byte[] WriteRaw(ReadOnlySpan<byte> contentBytes, SignatureDto? signature)
    {
        // Uses the same layout as Write, except that content goes through WriteRawValue unchanged.
        // By default WriteRawValue checks that it is one valid JSON value and throws otherwise.
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, ConfigJson.WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("format", FormatName);
            writer.WriteNumber("formatVersion", CurrentFormatVersion);
            writer.WritePropertyName("content");
            writer.WriteRawValue(contentBytes);
            if (signature is not null)
            {
                writer.WritePropertyName("signature");
                JsonSerializer.Serialize(writer, signature, ConfigJson.WriteOptions);
            }
            writer.WriteEndObject();
        }
        var result = AppendNewLine(buffer.WrittenSpan);

        // Самопроверка: записанный content должен читаться вновь и иметь ту же каноническую форму.
        var verify = new ValidationReport();
        // Canonical forms are compared rather than raw bytes, so whitespace changes are tolerated.
        // Any other change, or content that cannot be found again, throws.
        var envelope = ParseEnvelope(result, verify);
        if (envelope?.ContentBytes is null
            || !Canonicalize(envelope.ContentBytes).AsSpan().SequenceEqual(Canonicalize(contentBytes)))
            throw new InvalidOperationException("Содержимое файла изменилось при записи.");

        return result;
    }

    /// <summary>
    /// Байты, которые покрывает подпись: служебная строка версии формата
    /// и каноническая форма раздела <c>content</c>.
    /// </summary>
    public static byte[] SignedMessage(ReadOnlySpan<byte> contentBytes)
    {
        // For example, content { "a" : 1 } becomes {"a":1}, and the message is SignedPrefix
        // followed by those 7 bytes.
        var canonical = Canonicalize(contentBytes);
        var result = new byte[SignedPrefix.Length + canonical.Length];
        SignedPrefix.CopyTo(result, 0);
        canonical.CopyTo(result, SignedPrefix.Length);
        return result;
    }

    /// <summary>
    /// Печатный отпечаток байтов: первые 8 шестнадцатеричных знаков SHA-256
    /// от канонической формы.
    /// </summary>
    public static string Fingerprint(ReadOnlySpan<byte> contentBytes)
        => Convert.ToHexStringLower(SHA256.HashData(Canonicalize(contentBytes)))[..8];

    /// <summary>
    /// Каноническая форма JSON для подписи: без пробелов и переводов строк между
    /// значениями. Строковые значения и имена подписываются как есть.
    /// </summary>
    public static byte[] Canonicalize(ReadOnlySpan<byte> json)
    {
        // Bytes are only ever dropped, never added, so json.Length is an upper bound and the array
        // is trimmed to length at the end.
        var output = new byte[json.Length];
        var length = 0;
        var inString = false;
        var escaped = false;

        foreach (var b in json)
        {
            // Inside a string every byte is copied. escaped marks the byte after a backslash, so
            // \" does not close the string, while in \\" the quote does close it.
            if (inString)
            {
                output[length++] = b;
                if (escaped)
                    escaped = false;
                else if (b == (byte)'\\')
                    escaped = true;
                else if (b == (byte)'"')
                    inString = false;
                continue;
            }

            // Пробельные символы вне строк смысла не несут.
            if (b is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ')
                continue;

            // A quote outside a string opens one. UTF-8 multi-byte sequences use only bytes of
            // 0x80 and above, so they never match these ASCII checks. For example, { "a b" :
            // "x\"y" } becomes {"a b":"x\"y"}.
            output[length++] = b;
            if (b == (byte)'"') inString = true;
        }

        return output.AsSpan(0, length).ToArray();
    }

    /// <summary>
    /// Есть ли в тексте комментарии JSON.
    /// </summary>
    private static bool HasComments(byte[] content)
    {
        // With Allow the reader returns comments as Comment tokens instead of skipping them.
        var reader = new Utf8JsonReader(content, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Allow,
            AllowTrailingCommas = true,
        });
        // Stops at the first comment found.
        while (reader.Read())
            if (reader.TokenType == JsonTokenType.Comment)
                return true;
        return false;
    }

    /// <summary>
    /// Only LF is counted, so CRLF counts once and a lone CR not at all.
    /// </summary>
    private static int CountLines(ReadOnlySpan<byte> bytes)
    {
        var count = 0;
        foreach (var b in bytes)
            if (b == (byte)'\n') count++;
        return count;
    }

    private static byte[] AppendNewLine(ReadOnlySpan<byte> json)
    {
        // Matches the line ending of the platform the writer runs on.
        var eol = Encoding.UTF8.GetBytes(Environment.NewLine);
        var result = new byte[json.Length + eol.Length];
        json.CopyTo(result);
        eol.CopyTo(result.AsSpan(json.Length));
        return result;
    }
}
