using System.Globalization;
using MivoNia.Core.Signing;

namespace MivoNia.Core.Model;

/// <summary>
/// Модуль устройства: тип по IDE, версия, подпись и дата выпуска.
/// </summary>
public sealed class ModuleProfile(
    DeviceTypeModel deviceType,
    string? version,
    DateOnly? issued,
    string fingerprint,
    SignatureStatus signature,
    string? file = null,
    byte[]? content = null,
    DateTimeOffset? issuedAt = null)
{
    public byte[]? Content { get; } = content;
    public DeviceTypeModel DeviceType { get; } = deviceType;

    public uint Ide => DeviceType.Ide;
    /// <summary>
    /// Always ten characters: Ide 257 gives 0x00000101, which TryParseIde reads back. Ide 0 formats
    /// but does not parse back.
    /// </summary>
    public string IdeText => ModuleIdentity.FormatIde(Ide);

    /// <summary>
    /// Название устройства — из класса <see cref="DeviceType"/>.
    /// </summary>
    public string Name => DeviceType.Name;

    /// <summary>
    /// Пусто без версии прошивки.
    /// </summary>
    public string? Version { get; } = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
    /// <summary>
    /// Date only. IssuedOrder falls back to it only without IssuedAt, at UTC midnight, so it sorts
    /// before timed releases later that day.
    /// </summary>
    public DateOnly? Issued { get; } = issued;

    /// <summary>
    /// Момент выпуска с часами и поясом, если он известен.
    /// </summary>
    public DateTimeOffset? IssuedAt { get; } = issuedAt;

    /// <summary>
    /// Ключ упорядочивания по выпуску: момент выпуска, иначе начало дня выпуска
    /// (UTC), иначе наименьшее значение.
    /// </summary>
    public DateTimeOffset IssuedOrder =>
        IssuedAt ?? (Issued is { } date ? new DateTimeOffset(date.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                                       : DateTimeOffset.MinValue);
    public string Fingerprint { get; } = fingerprint;
    public SignatureStatus Signature { get; } = signature;
    public string? File { get; } = file;

    /// <summary>
    /// Подпись модуля для списка: «имя · 0x08000101 · 1.0.0 · выпущен
    /// 18.05.2026». Пустые части пропускаются.
    /// </summary>
    public string Caption => string.Join(" · ", new[]
    {
        Name,
        IdeText,
        Version,
        Issued is { } issued ? "выпущен " + issued.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : null
    }.Where(part => !string.IsNullOrEmpty(part)));
}
