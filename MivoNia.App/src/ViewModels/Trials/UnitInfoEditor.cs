using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// The three free-text fields of <see cref="UnitInfo"/> (manufacturer, model, serial) as bindable
/// properties, with a <see cref="Title"/> for the card that shows them.
/// </summary>
public sealed partial class UnitInfoEditor : ObservableObject {
    public UnitInfoEditor(string title) => Title = title;
    public string Title { get; }

    [ObservableProperty] private string manufacturer = string.Empty;
    [ObservableProperty] private string model = string.Empty;
    [ObservableProperty] private string serialNumber = string.Empty;

    /// <summary>
    /// Seeds the fields from an existing (possibly <see langword="null"/>)
    /// <see cref="UnitInfo"/>.
    /// </summary>
    public void Load(UnitInfo? info) {
        // A null info or null field becomes an empty string, so bound fields never hold null.
        Manufacturer = info?.Manufacturer ?? string.Empty;
        Model = info?.Model ?? string.Empty;
        SerialNumber = info?.SerialNumber ?? string.Empty;
    }

    /// <summary>Descriptive fields are optional — any or all may be blank.</summary>
    public UnitInfo? ToInfo() {
        // Surrounding spaces are trimmed and whitespace-only fields stored as null, e.g. "  ACME "
        // becomes "ACME".
        var info = new UnitInfo { Manufacturer = Trim(Manufacturer), Model = Trim(Model), SerialNumber = Trim(SerialNumber) };
        // An all-blank editor yields null instead of an empty UnitInfo.
        return info.IsEmpty ? null : info;
    }

    internal static string? Trim(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
