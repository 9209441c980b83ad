/*
 * Builds the settings panel for an apparatus tile. The constructor lists every apparatus in the
 * owner's context as a choice, preselects the tile's current source and copies its compact flag.
 * TryApply hands the chosen key and the view flag to the owner and then refreshes the tile.
 * ShowView and IsMnemonic follow the selection and IsCompact through change notifications.
 */
namespace MivoNia.App.ViewModels.Groups.Tiles;

using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Model;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Control;

/// <summary>
/// Настройки плитки аппарата. Строка списка — «название — место», чтобы
/// однотипные аппараты можно было отличить друг от друга.
/// </summary>
public sealed partial class ApparatusSettingsViewModel : TileSettingsViewModel
{
    private readonly ApparatusTileViewModel tile;

    public ApparatusSettingsViewModel(ApparatusTileViewModel tile)
    {
        this.tile = tile;
        var owner = tile.Owner;
        // An apparatus the owner cannot find still gets a row, labelled by its bare key, so the
        // list keeps one entry per key in the context.
        Items = owner.Context.Apparatus
            .Select(item =>
            {
                var found = owner.FindApparatus(item.Key);
                return found is null
                    ? new TileChoice(item.Key, item.Key)
                    : new TileChoice(item.Key, Caption(found) + " — " + owner.ApparatusPlace(found));
            })
            .ToArray();
        // Keys compare case-insensitively. With no match the first entry is taken, and with an
        // empty list the selection stays null, which TryApply refuses.
        selectedApparatus = Items.FirstOrDefault(
            choice => choice.Key.Equals(tile.Source, StringComparison.OrdinalIgnoreCase))
            ?? Items.FirstOrDefault();
        isCompact = tile.IsCompact;
    }

    public override string Title => "Аппарат";

    public IReadOnlyList<TileChoice> Items { get; }

    /// <summary>При одном аппарате его переключать не из чего — строку выбора убираем.</summary>
    public bool ShowItems => Items.Count > 1;

    /// <summary>Выбор вида показа есть только у контакторов.</summary>
    public bool ShowView => tile.Owner.Context.ViewOf(SelectedApparatus?.Key) is ApparatusView.Kso;

    /// <summary>
    /// Only true is written, and it clears IsCompact. False is ignored because the compact option
    /// sets itself.
    /// </summary>
    public bool IsMnemonic
    {
        get => !IsCompact;
        set
        {
            if (value)
            {
                IsCompact = false;
            }
        }
    }

    /// <summary>У автомата обычного вида добавляем слово «Автомат».</summary>
    private static string Caption(ApparatusController item) =>
        item.Apparatus.View == ApparatusView.Breaker
            && string.Equals(item.Apparatus.Kind, ApparatusViews.DefaultKind(ApparatusView.Breaker), StringComparison.OrdinalIgnoreCase)
            ? "Автомат " + item.Apparatus.Name
            : item.Apparatus.Name;

    /// <summary>
    /// ShowView depends on the selected key, so it is re-announced whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowView))]
    private TileChoice? selectedApparatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMnemonic))]
    private bool isCompact;

    public override bool TryApply()
    {
        if (SelectedApparatus is null)
        {
            Error = "Выберите аппарат.";
            return false;
        }
        // The compact flag is passed only when the view choice is shown, so an apparatus without
        // that choice always gets false.
        tile.Owner.ChangeApparatus(tile, SelectedApparatus.Key, ShowView && IsCompact);
        tile.Refresh();
        return true;
    }
}
