using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>Один стиль представления всех файлов испытаний: имена полей верблюдом, null при записи опускается.</summary>
public static class TrialJson
{
  /// <summary>Неизвестные поля чтение пропускает.</summary>
  public static JsonSerializerOptions Options { get; } = new()
  {
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
  };

}
