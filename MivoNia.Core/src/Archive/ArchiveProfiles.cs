using System.Collections.Concurrent;
using System.Text.Json;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;

namespace MivoNia.Core.Archive;
/// <summary>
/// Профили устройств из заголовков архивных потоков: скомпилированный тип устройства и словарь регистров,
/// закэшированные по тексту профиля.
/// </summary>
public static class ArchiveProfiles {
    /// <summary>
    /// Keyed by the raw profile JSON text. A null result is cached too, so a profile that fails is
    /// not rebuilt for every header.
    /// </summary>
    static readonly ConcurrentDictionary<string, DeviceTypeModel?> Types = new(StringComparer.Ordinal);
    static readonly ConcurrentDictionary<string, List<ArchiveRegister>> RegisterLists = new(StringComparer.Ordinal);
    /// <summary>
    /// Device profiles compiled from a stream header, or null.
    /// </summary>
    /// <remarks>
    /// A format above the native version or a profile that no longer compiles is rejected:
    /// the file keeps its value streams readable even without a resolved type.
    /// </remarks>
    public static DeviceTypeModel? DeviceType(ArchiveHeader header) {
        // Only device streams carry a profile that compiles to a device type.
        if (header.Kind is not (ArchiveStreamKind.DeviceDetail or ArchiveStreamKind.DeviceSummary) ||
            header.Profile is not { } profile) return null;
        // A missing format number is accepted. Only revisions above 2 are refused.
        if (header.ProfileFormat is { } revision && revision > 2) return null;
        string json = profile.GetRawText();
        return Types.GetOrAdd(json, Build);
    }
    /// <summary>
    /// Completes a detail stream header with its register dictionary.
    /// </summary>
    /// <remarks>
    /// Register samples store only <c>a{deviceId}</c> and resolve address, unit and scale from this list.
    /// An older header, or a profile that no longer compiles, keeps its values readable with no register names.
    /// </remarks>
    public static void CompleteRegisters(ArchiveHeader header) {
        // Headers that already carry a non-empty list are kept. An empty list is filled in again.
        if (header.Kind != ArchiveStreamKind.DeviceDetail ||
            header.Registers is { Count: > 0 } ||
            header.Profile is not { } profile) return;
        DeviceTypeModel? type = DeviceType(header);
        if (type == null) return;
        // Headers with identical profile text receive the same list instance, so a change made
        // through one is seen by all.
        header.Registers = RegisterLists.GetOrAdd(profile.GetRawText(), _ => ArchiveLayout.Registers(type));
    }
    /// <summary>
    /// Parses <paramref name="profile"/> into an immutable element for the stream header,
    /// or returns null when it has no content or is not valid JSON.
    /// </summary>
    public static JsonElement? ForHeader(ModuleProfile profile) {
        if (profile.Content is not { } content) return null;
        try {
            // Comments and trailing commas in profile content are accepted.
            using var document = JsonDocument.Parse(content, new JsonDocumentOptions {
                CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
            });
            // Clone is required because the document, and the memory behind RootElement, is
            // disposed on return.
            return document.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Unknown members are skipped, so a profile carrying fields this model lacks still
    /// deserializes.
    /// </summary>
    static readonly JsonSerializerOptions TolerantOptions = new(ConfigJson.ReadOptions) {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip
    };
    static DeviceTypeModel? Build(string json) {
        try {
            var dto = JsonSerializer.Deserialize<ProfileContentDto>(json, TolerantOptions);
            return dto == null ? null : ConfigCompiler.Compile(dto);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { return null; }
    }
}
