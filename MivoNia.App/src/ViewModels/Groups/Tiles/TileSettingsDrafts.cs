using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Presentation-only selection row for virtual tile settings.</summary>
/// <param name="Key">Stable tile quantity/source key.</param>
/// <param name="Caption">Operator-facing selector caption.</param>
public sealed record TileChoice(string Key, string Caption);

/// <summary>Draft base for one-tile settings in the right dock.</summary>
public abstract partial class TileSettingsViewModel : ObservableObject
{
    /// <summary>Dock page title.</summary>
    public abstract string Title { get; }

    /// <summary>Whether the last validation failed.</summary>
    public bool HasError => Error.Length > 0;

    /// <summary>Current operator-facing validation error.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string error = string.Empty;

    /// <summary>Validates and applies this draft to its virtual tile.</summary>
    public abstract bool TryApply();
}

/// <summary>Bar tile settings draft.</summary>
public sealed partial class BarSettingsViewModel : TileSettingsViewModel
{
    private readonly BarTileViewModel tile;

    /// <summary>Creates a settings draft for one bar.</summary>
    /// <param name="tile">Backing virtual tile.</param>
    public BarSettingsViewModel(BarTileViewModel tile)
    {
        this.tile = tile;
        Quantities = TileRules.BarQuantities(tile.Owner.Context)
            .Select(key => new TileChoice(key, TileQuantities.PowerCaption(key, tile.Owner.Context.IsDirectCurrent)))
            .ToArray();
        // The rules must return at least one quantity. A stored quantity that is no longer offered
        // falls back to the first one.
        selectedQuantity = Quantities.FirstOrDefault(choice => choice.Key == tile.Quantity) ?? Quantities[0];
        isVertical = tile.IsVertical;
    }

    /// <inheritdoc />
    public override string Title => "Столбик";
    /// <summary>Bar quantity selector.</summary>
    public IReadOnlyList<TileChoice> Quantities { get; }
    /// <summary>Whether the quantity selector is meaningful.</summary>
    public bool ShowQuantities => Quantities.Count > 1;
    /// <summary>Selected bar quantity draft.</summary>
    [ObservableProperty] private TileChoice? selectedQuantity;
    /// <summary>Selected bar orientation draft.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsHorizontal))] private bool isVertical;

    /// <summary>Horizontal orientation radio companion.</summary>
    public bool IsHorizontal
    {
        get => !IsVertical;
        // Setting false is ignored, so the deselect from the radio pair does not undo the
        // IsVertical change made by the other button.
        set { if (value) IsVertical = false; }
    }

    /// <inheritdoc />
    public override bool TryApply()
    {
        // "p" is the default when nothing is selected.
        tile.Quantity = SelectedQuantity?.Key ?? "p";
        // Orientation goes through the owner, and only when it actually changed.
        if (tile.IsVertical != IsVertical) tile.Owner.ChangeOrientation(tile, IsVertical);
        tile.Refresh();
        return true;
    }
}

/// <summary>Single-value tile settings draft.</summary>
public sealed partial class ValueSettingsViewModel : TileSettingsViewModel
{
    private readonly ValueTileViewModel tile;

    /// <summary>Creates a settings draft for one value tile.</summary>
    /// <param name="tile">Backing virtual tile.</param>
    public ValueSettingsViewModel(ValueTileViewModel tile)
    {
        this.tile = tile;
        Quantities = TileRules.ValueQuantities(tile.Owner.Context)
            .Select(key => new TileChoice(key, TileQuantities.Caption(key, tile.Owner.Context.IsDirectCurrent)))
            .ToArray();
        var meters = tile.Owner.Group.Measurement.Meters;
        // "sum" is always the first entry. With one meter or none, no per-meter entries follow, so
        // Sources has one item and ShowSources is false.
        var sources = new List<TileChoice>
        {
            new("sum", meters.Count > 1 ? "Сумма по группе" : "Измерения группы")
        };
        sources.AddRange(meters.Count <= 1
            ? []
            : meters.Select(meter => new TileChoice(meter.Key, meter.Title)));
        Sources = sources;
        Parameters = tile.Owner.Parameters
            .Select(item => new TileChoice(item.Key, tile.Owner.ParameterCaption(item)))
            .ToArray();
        selectedQuantity = Quantities.FirstOrDefault(choice => choice.Key == tile.Quantity) ?? Quantities[0];
        // Keys are matched case-insensitively. An unknown source falls back to the "sum" entry.
        selectedSource = Sources.FirstOrDefault(choice => choice.Key.Equals(tile.Source, StringComparison.OrdinalIgnoreCase)) ?? Sources[0];
        // Source doubles as the parameter key, so the same value is matched against parameters.
        // Otherwise the first parameter is used, or null when there are none.
        selectedParameter = Parameters.FirstOrDefault(choice => choice.Key.Equals(tile.Source, StringComparison.OrdinalIgnoreCase))
            ?? Parameters.FirstOrDefault();
        isThousands = tile.IsScaled;
        // The tile stores the norm in the base unit, so it is shown divided by 1000 when scaled; a
        // stored 25000 appears as 25.
        normText = tile.Norm is { } norm ? Fmt.Number(isThousands ? norm / 1000d : norm, "0.######") : string.Empty;
    }

    /// <inheritdoc />
    public override string Title => "Величина";
    /// <summary>Value quantity selector.</summary>
    public IReadOnlyList<TileChoice> Quantities { get; }
    /// <summary>Meter/group source selector.</summary>
    public IReadOnlyList<TileChoice> Sources { get; }
    /// <summary>Parameter selector.</summary>
    public IReadOnlyList<TileChoice> Parameters { get; }
    /// <summary>Whether the selector is in catalog-parameter mode.</summary>
    public bool IsParameter => SelectedQuantity?.Key == "param";
    /// <summary>Whether the meter/group source selector is meaningful.</summary>
    public bool ShowSources => Sources.Count > 1 && !IsParameter;
    /// <summary>Whether the thousand-unit switch is allowed for this quantity.</summary>
    public bool ShowThousands => TileQuantities.SupportsThousands(SelectedQuantity?.Key);
    /// <summary>Whether the norm field is allowed; code-based parameters own a boundary instead.</summary>
    public bool ShowNorm =>
        !IsParameter || ParameterOf(SelectedParameter) is { IsCode: false };
    /// <summary>Switch help text naming the thousand-unit conversion.</summary>
    public string ThousandsHint => SelectedQuantity?.Key is { } key && ShowThousands
        ? TileQuantities.Unit(key, false) + " → " + TileQuantities.Unit(key, true) : string.Empty;
    /// <summary>Unit of the norm field, beside the input.</summary>
    public string NormUnit => IsParameter
        ? ParameterOf(SelectedParameter)?.Unit ?? string.Empty
        : TileQuantities.Unit(SelectedQuantity?.Key ?? "p", IsThousands && ShowThousands);

    private Core.Model.ParameterModel? ParameterOf(TileChoice? choice) =>
        tile.Owner.FindParameter(choice?.Key)?.Parameter;

    /// <summary>Selected quantity draft.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ShowThousands))][NotifyPropertyChangedFor(nameof(NormUnit))]
    [NotifyPropertyChangedFor(nameof(ThousandsHint))][NotifyPropertyChangedFor(nameof(IsParameter))]
    [NotifyPropertyChangedFor(nameof(ShowSources))][NotifyPropertyChangedFor(nameof(ShowNorm))]
    private TileChoice? selectedQuantity;
    /// <summary>Selected source draft.</summary>
    [ObservableProperty] private TileChoice? selectedSource;
    /// <summary>Selected parameter draft.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(NormUnit))][NotifyPropertyChangedFor(nameof(ShowNorm))]
    private TileChoice? selectedParameter;

    /// <summary>Draft thousand-unit flag; the norm is shown and typed in it.</summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(NormUnit))]
    private bool isThousands;

    /// <summary>Norm field text, shown in the tile's display unit.</summary>
    [ObservableProperty] private string normText = string.Empty;

    /// <summary>
    /// Only parsable text is converted, and only when the quantity supports scaling. Unparsable
    /// text stays as typed so TryApply can report it. For example, 2.5 becomes 2500 when the switch
    /// is turned off.
    /// </summary>
    partial void OnIsThousandsChanged(bool value)
    {
        // Re-show the same physical norm in the other unit when the operator flips the switch.
        if (ShowThousands && Fmt.TryParseNumber(NormText, out var norm)) NormText = Fmt.Number(value ? norm / 1000d : norm * 1000d, "0.######");
    }

    /// <inheritdoc />
    public override bool TryApply()
    {
        // Parameters may be empty, leaving SelectedParameter null. Failing here keeps the
        // null-forgiving access below valid.
        if (IsParameter && SelectedParameter is null)
        {
            Error = "Выберите параметр.";
            return false;
        }

        double? norm = null;
        // Empty text means no norm. When the norm field is hidden, as for code-based parameters,
        // the norm stays null and clears any stored one.
        if (ShowNorm && !string.IsNullOrWhiteSpace(NormText))
        {
            // Parsed non-finite values are rejected too, so NaN or infinity never becomes a norm.
            if (!Fmt.TryParseNumber(NormText, out var value) || !double.IsFinite(value))
            {
                Error = NormUnit.Length > 0 ? $"Норма — число, {NormUnit}; пусто — без нормы." : "Норма — число; пусто — без нормы.";
                return false;
            }
            // With the switch on, a typed 2.5 is stored as 2500. A switch left on for a quantity
            // without scaling has no effect.
            norm = IsThousands && ShowThousands ? value * 1000d : value;   // stored in the base unit
        }
        // The error is cleared and the tile is written only after every check passes. A failed
        // apply leaves the tile untouched.
        Error = string.Empty;
        tile.Quantity = SelectedQuantity?.Key ?? "p";
        // In parameter mode, Source holds the parameter key rather than a meter key.
        tile.Source = IsParameter ? SelectedParameter!.Key : SelectedSource?.Key ?? "sum";
        // The flag is kept only where the quantity supports scaling, so a stale switch is not
        // saved.
        tile.Thousands = IsThousands && ShowThousands;
        tile.Norm = norm;
        tile.Refresh();
        return true;
    }
}

/// <summary>Key-measurement matrix settings draft.</summary>
public sealed partial class MeasuresSettingsViewModel : TileSettingsViewModel
{
    private readonly MeasuresTileViewModel tile;

    /// <summary>Creates a settings draft for one measures matrix.</summary>
    /// <param name="tile">Backing virtual tile.</param>
    public MeasuresSettingsViewModel(MeasuresTileViewModel tile)
    {
        this.tile = tile;
        Quantities = TileRules.MeasuresQuantities(tile.Owner.Context)
            .Select(key => new TileChoice(key, TileQuantities.PowerCaption(key, tile.Owner.Context.IsDirectCurrent)))
            .ToArray();
        selectedQuantity = Quantities.FirstOrDefault(choice => choice.Key == tile.Quantity) ?? Quantities[0];
        isThousands = tile.Thousands;
    }

    /// <inheritdoc />
    public override string Title => "Ключевые измерения";
    /// <summary>Measures quantity selector.</summary>
    public IReadOnlyList<TileChoice> Quantities { get; }
    /// <summary>Whether the quantity selector is meaningful.</summary>
    public bool ShowQuantities => Quantities.Count > 1;
    /// <summary>Selected measures quantity draft.</summary>
    [ObservableProperty] private TileChoice? selectedQuantity;
    /// <summary>Selected thousand-unit draft.</summary>
    [ObservableProperty] private bool isThousands;

    /// <inheritdoc />
    public override bool TryApply()
    {
        tile.Quantity = SelectedQuantity?.Key ?? "p";
        // Unlike the value tile, the flag is stored as selected, without a per-quantity check.
        tile.Thousands = IsThousands;
        tile.Refresh();
        return true;
    }
}
