/*
 * Lists the chart quantities the group context allows, captioned for direct or alternating
 * current, preselects the tile's current quantity and writes the choice back on apply.
 */
namespace MivoNia.App.ViewModels.Groups.Tiles;

using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Presentation.Tiles;

/// <summary>
/// Настройки плитки графика: величина, которая пишется за последние
/// четверть минуты. Список величин берётся из возможностей группы.
/// </summary>
public sealed partial class ChartSettingsViewModel : TileSettingsViewModel
{
    private readonly ChartTileViewModel tile;

    public ChartSettingsViewModel(ChartTileViewModel tile)
    {
        this.tile = tile;
        Quantities = TileRules.ChartQuantities(tile.Owner.Context)
            .Select(key => new TileChoice(key, TileQuantities.PowerCaption(key, tile.Owner.Context.IsDirectCurrent)))
            .ToArray();
        // Falls back to the first quantity when the stored one is no longer offered. The indexer
        // needs at least one quantity in the list.
        selectedQuantity = Quantities.FirstOrDefault(choice => choice.Key == tile.Quantity) ?? Quantities[0];
    }

    public override string Title => "График 15 с";

    public IReadOnlyList<TileChoice> Quantities { get; }

    [ObservableProperty]
    private TileChoice? selectedQuantity;

    public override bool TryApply()
    {
        // With nothing selected, the tile gets "p".
        tile.Quantity = SelectedQuantity?.Key ?? "p";
        tile.Refresh();
        return true;
    }
}
