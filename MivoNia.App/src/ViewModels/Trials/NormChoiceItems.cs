using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// One standard the card asks about, as a checkbox.
/// </summary>
public sealed partial class NormChoice : ObservableObject
{
    public NormChoice(string id, string title, bool selected)
    {
        Id = id;
        Title = title;
        // Sets the field, not IsSelected, so building the checkbox raises no change notice.
        isSelected = selected;
    }

    public string Id { get; }

    public string Title { get; }

    [ObservableProperty]
    private bool isSelected;
}
