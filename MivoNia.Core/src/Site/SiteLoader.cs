using System.Security.Cryptography;
using System.Text;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Signing;

namespace MivoNia.Core.Site;

/// <summary>Модуль состава, который не вошёл в модель объекта, и почему.</summary>
public sealed record ModuleProblem(string ModuleId, string Text);

/// <summary>
/// Файл папки профилей: результат загрузки и причина отказа; без причины профиль принят.
/// </summary>
public sealed record ProfileFileInfo(string File, ProfileLoadResult Result, string? Problem)
{
    public bool Accepted => Problem is null;
}

/// <summary>Загруженный объект: состав, модель, файлы профилей и найденные проблемы.</summary>
public sealed record SiteLoadResult
{
    public required SiteDocument Site { get; init; }

    public required SystemModel Model { get; init; }

    /// <summary>Заметки о файле состава: не найден, не прочитан, исправлен.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>Модули состава, не вошедшие в модель.</summary>
    public IReadOnlyList<ModuleProblem> Problems { get; init; } = [];

    /// <summary>Файлы папки профилей — принятые и отклонённые.</summary>
    public IReadOnlyList<ProfileFileInfo> Profiles { get; init; } = [];

    /// <summary>В модели есть модуль, чей профиль не подписан доверенным ключом.</summary>
    public bool HasUnsigned => Model.Devices.Any(device => !device.Profile.Signature.IsValid);

    /// <summary>Файлы профилей, по которым собрана модель, в порядке модулей.</summary>
    public IReadOnlyList<string> UsedProfileFiles =>
        Model.Devices.Select(device => device.Profile.File).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Отпечаток набора профилей модели: первые 8 шестнадцатеричных знаков SHA-256 от отпечатков
    /// профилей; без модулей — null.
    /// </summary>
    public string? Fingerprint => Model.Devices.Count == 0
        ? null
        : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            Model.Devices.Select(device => device.Profile.Fingerprint).Distinct().Order(StringComparer.Ordinal)))))[..8];
}

/// <summary>
/// Загрузка объекта: файл состава <c>Settings/site.json</c> и подписанные профили папки
/// <c>Profiles</c> становятся моделью объекта. Профиль без доверенной подписи принимается только
/// с разрешением <c>allowUnsigned</c>.
/// </summary>
public static class SiteLoader
{
    /// <summary>Читает состав и профили и собирает модель.</summary>
    public static SiteLoadResult Load(string siteFile, string profilesDirectory, IEnumerable<TrustedKey> trustedKeys, bool allowUnsigned)
    {
        var notes = new List<string>();
        var site = ReadSite(siteFile, notes);
        return Build(site, ReadProfiles(profilesDirectory, trustedKeys, allowUnsigned)) with { Notes = notes };
    }

    /// <summary>Загружает файлы профилей папки (*.lqprofile) по имени; папки нет — пустой список.</summary>
    public static IReadOnlyList<ProfileFileInfo> ReadProfiles(string directory, IEnumerable<TrustedKey> trustedKeys, bool allowUnsigned)
    {
        if (!Directory.Exists(directory)) return [];
        var keys = trustedKeys.ToArray();
        return Directory.EnumerateFiles(directory, "*" + ProfileFile.FileExtension)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(file =>
            {
                var result = ProfileLoader.LoadFile(file, keys);
                return new ProfileFileInfo(file, result, result.IsLoaded
                    ? SignatureProblem(result.Signature, allowUnsigned)
                    : LoadProblem(result.Report));
            })
            .ToArray();
    }

    /// <summary>
    /// Собирает модель объекта из состава и принятых профилей. Модуль без принятого профиля или
    /// с ошибкой в записи в модель не входит — о нём есть запись в <see cref="SiteLoadResult.Problems"/>.
    /// </summary>
    public static SiteLoadResult Build(SiteDocument site, IReadOnlyList<ProfileFileInfo> profiles)
    {
        // Each project keeps one profile, the one with the latest release; a profile without a
        // date loses to any dated one.
        var accepted = profiles.Where(item => item.Accepted && item.Result.Profile is not null)
            .Select(item => item.Result.Profile!)
            .GroupBy(profile => profile.Ide)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(profile => profile.IssuedOrder).First());

        var devices = new List<DeviceModel>();
        var problems = new List<ModuleProblem>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var module in site.Modules)
        {
            var id = module.Id;
            var name = string.IsNullOrWhiteSpace(module.Name) ? id : module.Name.Trim();
            string? problem = null;
            ModuleProfile? profile = null;
            if (string.IsNullOrWhiteSpace(id))
                problem = $"Модуль «{name}»: не задан идентификатор (id).";
            // SystemModel indexes devices by id ignoring case, so a repeat would not fit it.
            else if (!ids.Add(id))
                problem = $"Модуль «{name}»: идентификатор «{id}» уже есть в составе.";
            else if (!ModuleIdentity.TryParseIde(module.Profile, out var ide))
                problem = $"Модуль «{name}»: проект ПЛК «{module.Profile}» записан неверно — ожидается «0x» и шестнадцатеричные цифры.";
            else if (!accepted.TryGetValue(ide, out profile))
                problem = $"Модуль «{name}»: нет принятого профиля проекта {ModuleIdentity.FormatIde(ide)} — добавьте файл профиля в «Составе объекта».";

            if (problem is not null)
                problems.Add(new ModuleProblem(id, problem));
            else
                devices.Add(new DeviceModel(devices.Count, id, name, module.Serial.Trim(), profile!));
        }

        return new SiteLoadResult
        {
            Site = site,
            Model = new SystemModel(site.Title, devices),
            Problems = problems,
            Profiles = profiles,
        };
    }

    /// <summary>
    /// Почему профиль с этой подписью не принимается; null — принимается. Без доверенной подписи
    /// (подписи нет или ключ не из списка) профиль принимается только при
    /// <paramref name="allowUnsigned"/>; неверная или повреждённая подпись не принимается никогда.
    /// </summary>
    public static string? SignatureProblem(SignatureStatus status, bool allowUnsigned) => status.State switch
    {
        SignatureState.Valid => null,
        SignatureState.Missing or SignatureState.UnknownKey when allowUnsigned => null,
        // Callers put the text after a colon and end the sentence themselves.
        _ => LowerFirst(status.Message.TrimEnd('.')),
    };

    private static SiteDocument ReadSite(string path, List<string> notes)
    {
        try
        {
            var site = JsonStore.Read<SiteDocument>(path, out var defaulted, out var warning);
            if (warning is not null) notes.Add(warning);
            if (defaulted.Count > 0)
                notes.Add("Файл состава: пустые значения (null) исправлены — " + string.Join(", ", defaulted) + ".");
            if (site is null)
                notes.Add($"Файл состава объекта «{path}» не найден — модулей в составе нет.");
            else if (site is { Format: SiteDocument.FormatName, FormatVersion: SiteDocument.CurrentFormatVersion })
                return site;
            else
                notes.Add($"Файл «{path}» — не состав объекта ({SiteDocument.FormatName}, версия {SiteDocument.CurrentFormatVersion}) — модулей в составе нет. Копия сохранена: {JsonStore.Backup(path)}.");
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // A damaged file is copied aside, since the next save of the composition replaces it.
            notes.Add($"Файл состава объекта «{path}» не прочитан: {exception.Message} Модулей в составе нет."
                + (exception is InvalidDataException ? $" Копия сохранена: {JsonStore.Backup(path)}." : string.Empty));
        }
        return new SiteDocument();
    }

    /// <summary>The first error of a failed load, with the count of the others.</summary>
    private static string LoadProblem(ValidationReport report)
    {
        var errors = report.Issues.Where(issue => issue.IsError).ToArray();
        if (errors.Length == 0) return "профиль не собран";
        var first = errors[0].Path.Length == 0 ? errors[0].Message : errors[0].Path + " — " + errors[0].Message;
        return "ошибка в файле: " + first.TrimEnd('.') + (errors.Length > 1 ? $" (и ещё {errors.Length - 1})" : string.Empty);
    }

    private static string LowerFirst(string text)
        => text.Length > 1 && char.IsUpper(text[0]) && !char.IsUpper(text[1]) ? char.ToLower(text[0], TextFormat.Culture) + text[1..] : text;
}
