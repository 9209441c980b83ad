/*
 * Holds a navigation section's bindable state: fixed identity and icon, plus changeable tones,
 * badge, count and optional progress. The derived HasCount, HasProgress and ProgressValue values
 * are re-announced whenever the property they depend on changes. ShowLoad swaps the outline for a
 * gauge drawn at the given load.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;

namespace MivoNia.App.ViewModels.Shell;

public sealed partial class SectionItem(string key, string title, NavIcon icon, string hotkey, bool isAvailable, string hint) : ObservableObject
{
    public string Key { get; } = key;
    public string Title { get; } = title;
    public NavIcon Icon { get; } = icon;
    public string Hotkey { get; } = hotkey;
    public bool IsAvailable { get; } = isAvailable;
    public string Hint { get; } = hint;
    public double ProgressValue => Progress ?? 0;
    public bool HasProgress => Progress is not null;
    public bool HasCount => Count > 0;

    [ObservableProperty]
    public partial Geometry Outline { get; set; } = icon.Outline;

    [ObservableProperty]
    public partial Tone IconTone { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCount))]
    public partial int Count { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProgress))]
    [NotifyPropertyChangedFor(nameof(ProgressValue))]
    public partial double? Progress { get; set; }

    [ObservableProperty]
    public partial string Badge { get; set; } = string.Empty;

    [ObservableProperty]
    public partial Tone BadgeTone { get; set; } = Tone.Neutral;

    [ObservableProperty]
    public partial Tone Dot { get; set; }

    [ObservableProperty]
    public partial Tone Lamp { get; set; }

    public void ShowLoad(double? fraction)
    {
        // A null or non-finite fraction counts as zero, and other values are clamped to 0..1.
        var next = double.IsFinite(fraction ?? 0) ? Math.Clamp(fraction ?? 0, 0, 1) : 0;
        // Skips changes under half a percent so small jitter does not rebuild the geometry. Since
        // shownLoad starts at -1, the first call always redraws.
        if (Math.Abs(next - shownLoad) < 0.005) return;
        shownLoad = next;
        Outline = NavIcons.Gauge(next);
    }

    double shownLoad = -1;
}
