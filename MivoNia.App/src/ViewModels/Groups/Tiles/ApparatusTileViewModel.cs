/*
 * Shows one apparatus on a dashboard tile, chosen by the Source key. Bind looks up the controller
 * for that key through the owner dashboard, then sets the apparatus view model, view key, title
 * and place text. Changing Source runs Bind again and refreshes the size variant. Changing
 * IsCompact only refreshes the variant. Save writes the key and the view mode back into the
 * layout.
 */
using MivoNia.App.ViewModels.Common;
using MivoNia.Core.Model;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Control;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Groups.Tiles;

public sealed partial class ApparatusTileViewModel : TileViewModel
{
    [ObservableProperty]
    private string source;

    /// <summary>Аппаратура.</summary>
    [ObservableProperty]
    private ApparatusViewModel? control;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMnemonic))]
    private bool isCompact;

    [ObservableProperty]
    private string placeText = string.Empty;

    [ObservableProperty]
    private string viewKey = string.Empty;

    public ApparatusTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Apparatus, layout)
    {
        // If the layout has no Source, the first apparatus key in the context is used, or an empty
        // string when there is none. The backing field is set directly, so OnSourceChanged does
        // not run, and the constructor has to call Bind itself.
        source = layout.Source ?? owner.Context.Apparatus.FirstOrDefault()?.Key ?? string.Empty;
        // Any layout view other than "compact", including null, means the mnemonic view.
        isCompact = layout.View == "compact";
        Bind();
    }

    /// <summary>Развёрнутое представление (всё прочее).</summary>
    public bool IsMnemonic => !IsCompact;

    /// <summary>Только у КСО есть компактное представление и мнемосхема; прочая аппаратура на плитке — одна.</summary>
    public bool IsKso => Control?.View == ApparatusView.Kso;

    /// <summary>
    /// Settings are offered when there is another apparatus to switch to, or when a KSO can switch
    /// between compact and mnemonic.
    /// </summary>
    public override bool HasSettings => Owner.Context.Apparatus.Count > 1 || IsKso;

    /// <summary>
    /// This is null when the owner has no view for the current Source.
    /// </summary>
    protected override string? Variant => Owner.Context.ViewOf(Source) is { } view
        ? TileRules.ApparatusVariant(view, IsCompact)
        : null;

    internal string? SizeVariant => Variant;

    private void Bind()
    {
        ApparatusController? controller = Owner.FindApparatus(Source);
        Control = controller is null ? null : new ApparatusViewModel(controller, Owner.Dialogs);
        ViewKey = (controller is null ? null : ApparatusViews.ToKey(controller.Apparatus.View)) ?? string.Empty;
        // With no controller the title is a fixed placeholder. A breaker whose Kind matches the
        // default breaker kind (ignoring case) gets the "Автомат " prefix before its name. Any
        // other apparatus shows just its name.
        Title = controller is null
            ? "Аппарат"
            : controller.Apparatus.View == ApparatusView.Breaker && string.Equals(controller.Apparatus.Kind, ApparatusViews.DefaultKind(ApparatusView.Breaker), StringComparison.OrdinalIgnoreCase)
                ? "Автомат " + controller.Apparatus.Name
                : controller.Apparatus.Name;

        PlaceText = controller is null ? "Аппарат не найден" : Owner.ApparatusPlace(controller);

        // IsKso and HasSettings are computed from Control, so they must be raised by hand after
        // rebinding.
        OnPropertyChanged(nameof(IsKso));
        OnPropertyChanged(nameof(HasSettings));
    }

    public override void Refresh()
    {
        Control?.Refresh();
    }

    public override TileSettingsViewModel CreateSettings()
    {
        return new ApparatusSettingsViewModel(this);
    }

    protected override void Save(TileLayout layout)
    {
        layout.Source = Source;
        // Only a KSO stores a view mode; for any other apparatus it is written as null.
        layout.View = IsKso ? IsCompact ? "compact" : "mnemonic" : null;
    }

    partial void OnSourceChanged(string value)
    {
        // Rebinding comes before the variant notice because Variant is read through Source.
        Bind();
        OnVariantChanged();
    }

    partial void OnIsCompactChanged(bool value)
    {
        OnVariantChanged();
    }
}
