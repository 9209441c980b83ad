using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivoNia.Cloud.Client;

/// The one JSON dialect of the upload wire: camelCase member names, enum values as camelCase
/// words, nulls left out.
public static class CloudJson
{
    /// <summary>
    /// Web defaults bring camelCase names and case-insensitive reading. Relaxed escaping writes
    /// characters such as &lt;, &amp; and non-ASCII unescaped. Numeric enum values are still
    /// accepted.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };
}
