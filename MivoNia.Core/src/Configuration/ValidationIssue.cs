/*
 * Defines a validation message with its severity, path and text, and a one-line readable form.
 */
namespace MivoNia.Core.Configuration;

public enum IssueSeverity
{
    Error,
    Warning,
}

/// <summary>Сообщение проверки. Путь — точка с индексами, например massiv[3].anabuf3max.</summary>
public sealed record ValidationIssue(IssueSeverity Severity, string Path, string Message)
{
    public bool IsError => Severity == IssueSeverity.Error;

    /// <summary>
    /// An empty Path drops the path and its colon, e.g. "Ошибка: Файл профиля пуст."
    /// </summary>
    public override string ToString() =>
        (IsError ? "Ошибка" : "Предупреждение") + ": " + (Path.Length > 0 ? Path + ": " : string.Empty) + Message;
}
