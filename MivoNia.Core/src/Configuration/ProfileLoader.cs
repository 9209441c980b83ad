using System.Buffers.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MivoNia.Core.Model;

namespace MivoNia.Core.Configuration;

/// <summary>
/// Результат загрузки файла профиля: отчёт с диагностикой, а при отсутствии
/// ошибок — готовый профиль типа прибора с метаданными.
/// </summary>
public sealed class ProfileLoadResult
{
    /// <summary>Результат проверки подписи.</summary>
    public required Signing.SignatureStatus Signature { get; init; }

    public required ValidationReport Report { get; init; }

    /// <summary>Разобранный контейнер; <c>null</c>, если файл не является контейнером.</summary>
    public ProfileEnvelope? Envelope { get; init; }

    /// <summary>Содержимое профиля; <c>null</c>, если разобрать его не удалось.</summary>
    public ProfileContentDto? Content { get; init; }

    /// <summary>
    /// Готовый профиль типа прибора; <c>null</c>, если в материалах есть ошибки
    /// или загрузка завершилась до компиляции.
    /// </summary>
    public ModuleProfile? Profile { get; init; }

    /// <summary>Удалось ли построить профиль типа прибора.</summary>
    public bool IsLoaded => Profile is not null;
}

/// <summary>
/// Загрузчик профиля типа прибора.
///
/// Цепочка загрузки:
/// разбор контейнера → проверка формата и версии формата → разбор содержимого →
/// проверка подписи → проверка предметной области → компиляция.
///
/// Подпись проверяется после разбора, но <b>до</b> компиляции.
/// </summary>
public static class ProfileLoader
{
    /// <summary>Загружает профиль из байтов контейнера.</summary>
    public static ProfileLoadResult Load(
        ReadOnlySpan<byte> fileBytes,
        IEnumerable<Signing.TrustedKey> trustedKeys,
        string? file = null)
    {
        // Every stage writes into this one report. A stage stops the chain by adding an error,
        // except signature verification, which always runs.
        var report = new ValidationReport();

        // A null envelope ends loading at once. The result then carries a default signature status
        // marked as not checked.
        var envelope = ProfileFile.ParseEnvelope(fileBytes, report);
        if (envelope is null)
            return Failed(report);

        // The version is checked only when the format name matches, so a foreign file yields a
        // single format error.
        if (envelope.Format != "mivonia-profile")
            report.Error("format", $"Неизвестный формат файла «{envelope.Format}». " +
                                   $"Ожидается профиль «{"mivonia-profile"}».");
        else if (envelope.FormatVersion != 2)
            report.Error("formatVersion", ProfileFile.VersionMessage(envelope.FormatVersion));

        // Содержимое разбирается, только если формат и версия формата распознаны.
        var content = report.HasErrors ? null : ProfileFile.DeserializeContent(envelope, report);

        // Verification runs even when format or content checks failed, so a failed result still
        // reports the actual signature status. The outcome is carried in the result and is not
        // written into the report.
        var signature = Signing.ProfileSignature.Verify(envelope, trustedKeys);

        if (content is null || report.HasErrors)
            return Failed(report, envelope, content, signature);

        ConfigValidator.Validate(content, report);
        if (report.HasErrors)
            return Failed(report, envelope, content, signature);

        var device = ConfigCompiler.TryCompile(content, report);
        if (device is null)
            return Failed(report, envelope, content, signature);

        // The fingerprint and canonical form come from the raw content bytes of the envelope, not
        // from the deserialized DTO.
        var profile = new ModuleProfile(device,
            content.Version,
            content.Issued,
            ProfileFile.Fingerprint(envelope.ContentBytes),
            signature,
            file,
            ProfileFile.Canonicalize(envelope.ContentBytes),
            content.IssuedAt);

        return new ProfileLoadResult
        {
            Report = report,
            Envelope = envelope,
            Content = content,
            Profile = profile,
            Signature = signature,
        };
    }

    /// <summary>Загружает профиль из файла.</summary>
    public static ProfileLoadResult LoadFile(string path, IEnumerable<Signing.TrustedKey> trustedKeys)
    {
        byte[] bytes;
        try
        {
            // Only I/O and access errors become a report entry. Any other exception propagates to
            // the caller.
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var report = new ValidationReport();
            // An empty path marks an error about the file as a whole rather than about a field.
            report.Error(string.Empty, $"Не удалось прочитать файл профиля «{path}»: {ex.Message}");
            return Failed(report);
        }

        return Load(bytes, trustedKeys, path);
    }

    /// <summary>
    /// This never sets Profile, so IsLoaded is false for every failed result.
    /// </summary>
    private static ProfileLoadResult Failed(
        ValidationReport report,
        ProfileEnvelope? envelope = null,
        ProfileContentDto? content = null,
        Signing.SignatureStatus? signature = null)
        => new()
        {
            Report = report,
            Envelope = envelope,
            Content = content,
            Signature = signature ?? new Signing.SignatureStatus(
                Signing.SignatureState.Missing, null, "Подпись не проверялась."),
        };
}
