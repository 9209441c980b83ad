using System.IO;
using System.Text.Json.Serialization;
using MivoNia.Core.Site;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Одна выдача протокола: когда и с отсылкой ли к методике.</summary>
public sealed record TrialProtocolIssue(DateTimeOffset Issued, bool Methodology);

/// <summary>
/// Записи выдачи протокола испытания (PR6) — файл «‹файл испытания›.protocol.json» рядом с
/// файлом испытания: первая выдача даёт дату первоначального документа, последняя — методику.
/// </summary>
public sealed class TrialProtocolIssues
{
    public const string Extension = ".protocol.json";

    public List<TrialProtocolIssue> Issues { get; set; } = [];

    [JsonIgnore]
    public int Count => Issues.Count;

    [JsonIgnore]
    public DateTimeOffset FirstIssued => Issues.Min(issue => issue.Issued);

    [JsonIgnore]
    public DateTimeOffset LastIssued => Issues.Max(issue => issue.Issued);

    /// <summary>Методика последней выдачи; <c>null</c> — выдач не было.</summary>
    [JsonIgnore]
    public bool? Methodology => Issues.Count == 0 ? null : Issues.MaxBy(issue => issue.Issued)!.Methodology;

    public static string PathFor(string trialPath) => trialPath + Extension;

    /// <summary>Записи выдачи; <c>null</c> — протокол не выдавался или запись повреждена.</summary>
    public static TrialProtocolIssues? Read(string trialPath)
    {
        try
        {
            return JsonStore.Read<TrialProtocolIssues>(PathFor(trialPath));
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Самая ранняя выдача до <paramref name="issued"/>; <c>null</c> — выдача первая.</summary>
    public static DateTimeOffset? FirstIssuedBefore(TrialProtocolIssues? issues, DateTimeOffset issued) =>
        issues?.Issues.Where(issue => issue.Issued < issued).Select(issue => (DateTimeOffset?)issue.Issued).Min();

    /// <summary>Добавляет выдачу к записям файла испытания.</summary>
    public static void Record(string trialPath, DateTimeOffset issued, bool methodology)
    {
        var issues = Read(trialPath) ?? new TrialProtocolIssues();
        issues.Issues.Add(new TrialProtocolIssue(issued, methodology));
        JsonStore.Write(PathFor(trialPath), issues);
    }
}
