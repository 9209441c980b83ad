namespace MivoNia.Wpf.Diagnostics;

/// <summary>Куда и с чем <see cref="CrashReporter"/> пишет отчёты о сбоях.</summary>
/// <param name="product">Program name for the report header.</param>
/// <param name="filePrefix">Start of the report and session-marker file names.</param>
/// <param name="directory">Folder of the reports; also where the program's logs are looked for.</param>
public sealed class CrashReporterOptions(string product, string filePrefix, string directory)
{
    public string Product { get; } = product;
    public string FilePrefix { get; } = filePrefix;
    public string Directory { get; } = directory;
    /// <summary>File pattern of the program's logs in <see cref="Directory"/>; the end of the newest goes into a report.</summary>
    public string? LogPattern { get; init; }
    /// <summary>Extra sections of a report (for example the runtime state), asked for while it is written.</summary>
    public Func<IReadOnlyList<string>>? Details { get; init; }
}
