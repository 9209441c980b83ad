/*
 * Holds a bindable name together with its own power correction editor instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

public sealed partial class CorrectionItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public Name property that raises change notifications.
    /// </summary>
    [ObservableProperty] private string name = string.Empty;
    public PowerCorrectionEditor Editor { get; } = new();
}
