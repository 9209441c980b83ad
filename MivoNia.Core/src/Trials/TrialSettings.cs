using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>
/// Постоянные настройки для оформления документов испытаний: реквизиты организации, исполнитель, питание вентилятора, логотип.
/// </summary>
public sealed class TrialSettings
{
  public const string FormatName = "mivonia-trial-settings";

  /// <summary>Реквизиты заданы: указано название организации.</summary>
  [JsonIgnore]
  public bool HasRequisites => !string.IsNullOrWhiteSpace(Organization);

  public TrialSettings Clone()
  {
    // MemberwiseClone is shallow, so Tester is cloned to keep the copy from sharing it.
    var result = (TrialSettings)MemberwiseClone();
    result.Tester = Tester?.Clone();
    return result;
  }

  public TrialSettings Normalized()
  {
    var result = Clone();
    // This always stamps the current format, whatever was read.
    result.Format = FormatName;
    result.FormatVersion = 1;
    // Null text becomes empty, so readers of these three fields never see null.
    result.Organization = result.Organization?.Trim() ?? string.Empty;
    result.Address = result.Address?.Trim() ?? string.Empty;
    result.Details = result.Details?.Trim() ?? string.Empty;
    // A blank path becomes null, the same as having no logo file.
    if (string.IsNullOrWhiteSpace(result.LogoFile)) result.LogoFile = null;
    // A tester without a name is dropped and does not act as a default tester.
    if (result.Tester is { } tester && string.IsNullOrWhiteSpace(tester.Name)) result.Tester = null;
    return result;
  }

  public string Format { get; set; } = FormatName;
  public int FormatVersion { get; set; } = 1;

  public string Organization { get; set; } = string.Empty;
  /// <summary>Почтовый адрес для шапки.</summary>
  public string Address { get; set; } = string.Empty;
  /// <summary>Телефон, сайт и т.п. под реквизитами.</summary>
  public string Details { get; set; } = string.Empty;

  /// <summary>Исполнитель испытаний по умолчанию.</summary>
  public TrialPerson? Tester { get; set; }
  /// <summary>Печатать методику в протоколе.</summary>
  public bool ProtocolMethodology { get; set; }

  /// <summary>Питание вентилятора установки.</summary>
  public FanSupply? FanSupply { get; set; }

  /// <summary>Файл логотипа.</summary>
  public string? LogoFile { get; set; }
}
