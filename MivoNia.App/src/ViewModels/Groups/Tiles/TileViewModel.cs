namespace MivoNia.App.ViewModels.Groups.Tiles;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Layout;
using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;

/// <summary>
/// Общая часть плитки: место и размер в клетках сетки, заголовок и команды
/// плитки — переставить, открыть настройки, удалить.
/// </summary>
public abstract partial class TileViewModel : ObservableObject
{
    protected TileViewModel(TileDashboardViewModel owner, TileKind kind, TileLayout layout)
    {
        Owner = owner;
        Kind = kind;
        // Fields are set directly, so no change notifications fire while the tile is built.
        column = layout.Column;
        row = layout.Row;
        width = layout.Width;
        height = layout.Height;
        title = TileKinds.Info(kind).Title;
        // Placement is allowed only where the owner's CanPlace agrees. The command's CanExecute
        // follows it.
        PlaceCommand = new RelayCommand<TilePlacement>(
            placement => owner.Place(this, placement),
            placement => owner.CanPlace(this, placement));
        SettingsCommand = new RelayCommand(() => owner.OpenSettings(this));
        RemoveCommand = new RelayCommand(() => owner.Remove(this));
    }

    public TileDashboardViewModel Owner { get; }

    public TileKind Kind { get; }

    /// <summary>Клетки поля, занятые плиткой.</summary>
    public TilePlacement Placement
    {
        // A new value is built on each read. The setter assigns the four cells one by one, each
        // raising its own notification, so listeners can briefly see a mixed placement. Every
        // tile's PlaceCommand is then asked again, as where a tile may go depends on the others.
        get => new(Column, Row, Width, Height);
        set
        {
            Column = value.Column;
            Row = value.Row;
            Width = value.Width;
            Height = value.Height;
            Owner.Replan();
        }
    }

    /// <summary>Наименьшая ширина плитки в клетках.</summary>
    public int MinColumns => TileRules.MinimumSize(Kind, Owner.Context, Variant).Width;

    /// <summary>Наименьшая высота плитки в клетках.</summary>
    public int MinRows => TileRules.MinimumSize(Kind, Owner.Context, Variant).Height;

    /// <summary>Вариант плитки, от которого зависит её наименьший размер.</summary>
    protected virtual string? Variant => null;

    /// <summary>Вариант сменился — наименьший размер пересчитывается.</summary>
    protected void OnVariantChanged()
    {
        OnPropertyChanged(nameof(MinColumns));
        OnPropertyChanged(nameof(MinRows));
    }

    /// <summary>
    /// Only the setpoint tile cannot be removed.
    /// </summary>
    public bool CanRemove => Kind != TileKind.Setpoint;

    public virtual bool HasSettings => false;

    public virtual bool IsDigital => false;

    [ObservableProperty]
    private int column;

    [ObservableProperty]
    private int row;

    [ObservableProperty]
    private int width;

    [ObservableProperty]
    private int height;

    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string headerText = string.Empty;

    public IRelayCommand<TilePlacement> PlaceCommand { get; }

    public IRelayCommand SettingsCommand { get; }

    public IRelayCommand RemoveCommand { get; }

    public virtual void Refresh()
    {
    }

    /// <summary>Панель настроек этой плитки; у плиток без настроек — null.</summary>
    public virtual TileSettingsViewModel? CreateSettings() => null;

    /// <summary>Состояние плитки — клетки, вид и настройка; заголовок в него не входит.</summary>
    public TileLayout ToLayout()
    {
        // The title is not saved: it is rebuilt from the tile kind when constructed. Kind-specific
        // settings are added by Save overrides.
        var layout = new TileLayout { Kind = TileKinds.ToKey(Kind), Column = Column, Row = Row, Width = Width, Height = Height };
        Save(layout);
        return layout;
    }

    protected virtual void Save(TileLayout layout)
    {
    }
}

/// <summary>Плитка уставки — её удалить нельзя.</summary>
public sealed class SetpointTileViewModel : TileViewModel
{
    public SetpointTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Setpoint, layout)
    {
    }

    public LoadPanelViewModel Load => Owner.Load;

    /// <summary>
    /// The title follows the load panel's setpoint title on each refresh.
    /// </summary>
    public override void Refresh() => Title = Load.SetpointTitle;
}
