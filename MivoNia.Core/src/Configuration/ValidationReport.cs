namespace MivoNia.Core.Configuration;

/// <summary>
/// Критичность найденной проблемы конфигурации.
/// Допустимой проблемой считается только <see cref="Warning"/>.
/// </summary>
public enum IssueSeverity
{
    /// <summary>
    /// Warning is the zero value, so a default IssueSeverity, and the severity of a default
    /// ValidationIssue, counts as a warning rather than an error.
    /// </summary>
    Warning,
    Error
}

/// <summary>Одна найденная проблема конфигурации.</summary>
/// <param name="Severity">Критичность.</param>
/// <param name="Path">Путь настройки, например <c>signals/3/address</c>.</param>
/// <param name="Message">Человекочитаемое описание.</param>
public readonly record struct ValidationIssue(IssueSeverity Severity, string Path, string Message)
{
    /// <summary>Возвращает <see langword="true"/>, если проблема является ошибкой.</summary>
    public bool IsError => Severity == IssueSeverity.Error;

    /// <summary>Возвращает текстовую форму проблемы для журнала и диагностики.</summary>
    public override string ToString()
        => Path.Length == 0 ? $"{Severity}: {Message}" : $"{Severity}: {Path} — {Message}";
}

/// <summary>
/// Изменяемый результат проверки, накапливающий ошибки и предупреждения.
/// Не выбрасывает исключения: проверка проходит до конца всех разделов,
/// чтобы пользователь получил полный список проблем, а не первую.
/// </summary>
public sealed class ValidationReport
{
    /// <summary>
    /// Issues hands out this list itself, so readers see issues added later, in the order they were
    /// found.
    /// </summary>
    private readonly List<ValidationIssue> issues = new();

    /// <summary>Все найденные проблемы в порядке их обнаружения.</summary>
    public IReadOnlyList<ValidationIssue> Issues => issues;

    /// <summary>Возвращает <see langword="true"/>, если найдена хотя бы одна ошибка.</summary>
    public bool HasErrors => issues.Any(issue => issue.IsError);

    /// <summary>Количество ошибок.</summary>
    public int ErrorCount => issues.Count(issue => issue.IsError);

    /// <summary>Количество предупреждений.</summary>
    public int WarningCount => issues.Count(issue => !issue.IsError);

    /// <summary>Добавляет ошибку.</summary>
    public void Error(string path, string message)
        => issues.Add(new ValidationIssue(IssueSeverity.Error, path, message));

    /// <summary>Добавляет предупреждение.</summary>
    public void Warning(string path, string message)
        => issues.Add(new ValidationIssue(IssueSeverity.Warning, path, message));

    /// <summary>Добавляет все проблемы из другого источника.</summary>
    public void AddRange(IEnumerable<ValidationIssue> source) => issues.AddRange(source);

    /// <summary>
    /// Возвращает проблемы одним текстом, с ошибками в начале.
    /// Длинный хвост предупреждений обрезается, чтобы окно оставалось читаемым.
    /// </summary>
    public string ToText(int maxLines = 50)
    {
        // OrderBy is a stable sort: errors come before warnings, and within each group the order
        // of discovery is kept.
        var lines = issues
            .OrderBy(issue => issue.IsError ? 0 : 1)
            .Select(issue => issue.ToString())
            .ToList();

        // The cut applies after sorting, so warnings go first, but errors are cut too when there
        // are more than maxLines of them. For example, 60 issues with maxLines 50 give 50 lines
        // plus "… и ещё 10.", which is 51 lines in all.
        if (lines.Count > maxLines)
        {
            var hidden = lines.Count - maxLines;
            lines = lines.Take(maxLines).ToList();
            lines.Add($"… и ещё {hidden}.");
        }

        // The line separator depends on the platform the report is built on.
        return string.Join(Environment.NewLine, lines);
    }
}
