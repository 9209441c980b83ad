namespace MivoNia.Runtime.Archive;

/// <summary>Where the archive lives and which settings file is copied (module 22 §8).</summary>
/// <param name="Directory">The archive directory (created); its file name <c>ARCHIVE</c> is added by the store.</param>
/// <param name="SettingsFile">The on-disk <c>loadeqp</c> to copy; it must exist — copying an unsaved project is refused.</param>
/// <param name="Application">Who created the archive; the app's name and version when omitted.</param>
public sealed record ArchiveOptions(string Directory, string SettingsFile, string? Application = null);
