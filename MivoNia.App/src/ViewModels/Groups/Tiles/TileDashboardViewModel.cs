/*
 * Builds the tile dashboard for one group and runs its edit mode. The constructor orders the
 * group's apparatus, collects the read-only parameters of the group's devices, and extends a
 * TileContext with both lists. It then narrows the tile catalog and shows the group's saved
 * layout, or the default one. Edit snapshots the layout and fills the copy sources, Done saves it,
 * and Cancel restores the snapshot; both then call Finish. Show is the one path that rebuilds
 * every tile from layouts, and every placement change is checked by CanPlace against the other
 * tiles before Replan re-queries each tile's PlaceCommand.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Layout;
using MivoNia.Core.Model;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Archive;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;
using MivoNia.Presentation.States;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// Дашборд страницы «Нагрузка» как у Untitled UI.
///
/// Источники записаны именами классов, а не возможностями моделей: так
/// раскладка остаётся обычным текстом и открывается в любой версии без
/// миграций. «Какие приборы есть у тебя» — проекция группы, как и остальное
/// в этом проекте; дашборд берёт уже отфильтрованные по группе списки и
/// ничего про устройства не знает.
/// </summary>
public sealed partial class TileDashboardViewModel : ObservableObject
{
    private readonly AppearanceSettings appearance;
    /// <summary>
    /// Called again on every Edit, so the copy list follows groups added or removed since the
    /// dashboard was built.
    /// </summary>
    private readonly Func<IEnumerable<GroupChoice>> groups;

    /// <summary>Раскладка до входа в режим правки — на «Отмена».</summary>
    private List<TileLayout>? snapshot;

    public TileDashboardViewModel(LoadPanelViewModel load, GroupController group,
        AppearanceSettings appearance, Func<IEnumerable<GroupChoice>> groups,
        IReadOnlyList<ApparatusController> apparatus, DialogService dialogs,
        ArchiveService? archive = null, IReadOnlyList<ParameterController>? parameters = null)
    {
        Load = load;
        Group = group;
        this.appearance = appearance;
        this.groups = groups;

        // Порядок — из справочника ApparatusCatalog (rank), при равенстве — Index.
        Apparatus = apparatus
            .OrderBy(item => ApparatusTexts.Rank(item.Apparatus.View)).ThenBy(item => item.Apparatus.Index).ToArray();
        // Distinct keeps first-appearance order, so members on devices A, B, A give [A, B]; the
        // array both filters the parameter controllers and orders them.
        var devices = group.Members.Select(member => member.Device).Distinct().ToArray();
        // A null list gives no sources; only non-writable parameters of controllers whose device
        // is in the group become sources, and all of device A's come before device B's.
        Parameters = (parameters ?? Array.Empty<ParameterController>())
            .Where(controller => devices.Contains(controller.Device))
            .OrderBy(controller => Array.IndexOf(devices, controller.Device))
            .SelectMany(controller => controller.Parameters
                .Where(parameter => !parameter.Writable)
                .Select(parameter => new TileParameterSource(
                    TileParameter.KeyOf(controller.Device.Device.Id, parameter),
                    controller, parameter)))
            .ToArray();
        Dialogs = dialogs;
        Archive = archive;
        // The apparatus and parameter items follow the order of Apparatus and Parameters, so
        // defaults and normalization see the same sequence the dashboard lists.
        Context = TileContext.From(group) with
        {
            ApparatusItems = Apparatus.Select(item =>
                new TileApparatus(ApparatusKey(item), item.Apparatus.View)).ToArray(),
            ParameterItems = Parameters.Select(item =>
                new TileParameter(item.Key, item.Parameter.IsCode)).ToArray()
        };
        // Setpoint is never offered for adding, yet Create still builds it from a stored layout;
        // Apparatus is offered only when the context holds at least one apparatus.
        Catalog = TileKinds.All.Where(info => info.Kind switch
        {
            TileKind.Setpoint => false,
            TileKind.Apparatus => Context.Apparatus.Count > 0,
            // Параметры есть почти всегда: каталог из регистров, он в любой
            // группе с прибором; открывать палитру из-за этого значения нет.
            _ => true
        }).ToArray();
        // A null from the settings means nothing is stored for this group, so the default layout
        // built from Context is shown instead.
        Show(appearance.Tiles(group.Id) ?? TileRules.Default(Context));
    }

    public LoadPanelViewModel Load { get; }
    public GroupController Group { get; }
    public TileContext Context { get; }
    public IReadOnlyList<ApparatusController> Apparatus { get; }
    public DialogService Dialogs { get; }
    public ArchiveService? Archive { get; }

    /// <summary>Стабильный ключ плитки: сериализуется в раскладку, нельзя менять.</summary>
    public static string ApparatusKey(ApparatusController item) => item.Device.Device.Id + "/" + item.Apparatus.Id;

    /// <summary>
    /// The comparison ignores case; null comes back when the key names an apparatus no longer in
    /// the group.
    /// </summary>
    public ApparatusController? FindApparatus(string key) => Apparatus.FirstOrDefault(item =>
        ApparatusKey(item).Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Где стоит аппарат: при нескольких приборах перед местом стоит имя прибора.</summary>
    public string ApparatusPlace(ApparatusController item) => Place(item.Device, item.Apparatus.PlaceText);

    /// <summary>
    /// The device name is added only when the group spans several devices, so a single-device group
    /// shows the bare place.
    /// </summary>
    private string Place(IDeviceLink device, string place) =>
        !HasSeveralDevices ? place : $"{device.Device.Name} · {place}";

    /// <summary>
    /// Recomputed from the members on each read rather than cached.
    /// </summary>
    public bool HasSeveralDevices => Group.Members.Select(member => member.Device).Distinct().Count() > 1;

    /// <summary>Сохраняемые параметры группы по всем её приборам.</summary>
    public IReadOnlyList<TileParameterSource> Parameters { get; }

    public TileParameterSource? FindParameter(string key) => Parameters.FirstOrDefault(item =>
        item.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>«Группа · Имя» в списке выбора и заголовке плитки; при нескольких
    /// приборах впереди стоит имя прибора.</summary>
    public string ParameterCaption(TileParameterSource item)
    {
        // A parameter "Temp" in set "Main" gives "Main · Temp"; with two devices it becomes "Dev1
        // · Main · Temp".
        string inner = item.Parameter.Group is { } set ? $"{set.Name} · {item.Parameter.Name}" : item.Parameter.Name;
        return !HasSeveralDevices ? inner : $"{item.Controller.Device.Device.Name} · {inner}";
    }

    public IReadOnlyList<TileKindInfo> Catalog { get; }

    public bool HasCopySources => CopySources.Count > 0;

    public bool HasSettings => Settings is not null;

    /// <summary>Другие группы для «Взять раскладку из…». Заполняется при входе
    /// в правку, потому что список групп может меняться.</summary>
    public ObservableCollection<GroupChoice> CopySources { get; } = new();

    public ObservableCollection<TileViewModel> Tiles { get; } = new();

    [ObservableProperty] private bool isEditing;
    [ObservableProperty] private bool isCatalogOpen;
    [ObservableProperty] private bool isCopyOpen;

    [NotifyPropertyChangedFor(nameof(HasSettings))]
    [ObservableProperty] private TileSettingsViewModel? settings;

    /// <summary>Плитки в одну колонку: правка недоступна.</summary>
    [NotifyCanExecuteChangedFor(nameof(EditCommand))]
    [ObservableProperty] private bool isStacked;

    /// <summary>
    /// With digits false, tiles marked IsDigital are skipped and all others refresh.
    /// </summary>
    public void Refresh(bool digits = true)
    {
        foreach (var tile in Tiles)
            if (digits || !tile.IsDigital) tile.Refresh();
    }

    /// <summary>
    /// A kind string that does not parse, or parses to an unlisted kind, throws
    /// InvalidOperationException.
    /// </summary>
    private TileViewModel Create(TileLayout layout) => TileKinds.TryParse(layout.Kind, out var kind) ? kind switch
    {
        TileKind.Setpoint => new SetpointTileViewModel(this, layout),
        TileKind.Quick => new QuickTileViewModel(this, layout),
        TileKind.Bar => new BarTileViewModel(this, layout),
        TileKind.Value => new ValueTileViewModel(this, layout),
        TileKind.Steps => new StepsTileViewModel(this, layout),
        TileKind.Chart => new ChartTileViewModel(this, layout),
        TileKind.Measures => new MeasuresTileViewModel(this, layout),
        TileKind.Apparatus => new ApparatusTileViewModel(this, layout),
        TileKind.Record => new RecordTileViewModel(this, layout),
        _ => throw new InvalidOperationException($"род {layout.Kind}")
    } : throw new InvalidOperationException($"род {layout.Kind}");

    /// <summary>
    /// The minimum width is capped at 12, so a tile with MinColumns 14 still fits at width 12; the
    /// overlap check leaves out the tile itself.
    /// </summary>
    public bool CanPlace(TileViewModel tile, TilePlacement placement) =>
        placement.Width >= Math.Min(tile.MinColumns, 12) && placement.Height >= tile.MinRows &&
        TileRules.CanPlace(Tiles.Where(other => other != tile).Select(other => other.Placement), placement);

    public void Place(TileViewModel tile, TilePlacement placement)
    {
        // A placement that fails CanPlace is dropped silently and the tile keeps its old place.
        if (CanPlace(tile, placement)) tile.Placement = placement;
    }

    /// <summary>Куда плитке можно встать, зависит от остальных: после любой перестановки
    /// каждая PlaceCommand заново спрашивает CanExecute.</summary>
    internal void Replan()
    {
        foreach (var tile in Tiles) tile.PlaceCommand.NotifyCanExecuteChanged();
    }

    public void Remove(TileViewModel tile)
    {
        // Tiles that refuse removal are left in place and no other state changes.
        if (!tile.CanRemove) return;
        if (Settings is not null) Settings = null; // не висеть над исчезнувшей плиткой
        Tiles.Remove(tile);
        // Removal frees cells, so other tiles may now be able to move there.
        Replan();
    }

    public void OpenSettings(TileViewModel tile) => Settings = tile.CreateSettings();

    public void SaveLayout()
    {
        // Ignored while editing, so edits in progress reach the settings only through Done.
        if (!IsEditing) appearance.SetTiles(Group.Id, Current());
    }

    private bool CanEdit() => !IsStacked;

    /// <summary>
    /// Blocked while tiles are stacked in one column; changing IsStacked notifies EditCommand.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void Edit()
    {
        // Taken first, before any edit, so Cancel can return to exactly this layout.
        snapshot = Current();
        CopySources.Clear();
        // The current group is left out by a case-insensitive id comparison.
        foreach (var group in groups().Where(choice => !choice.Id.Equals(Group.Id, StringComparison.OrdinalIgnoreCase)))
            CopySources.Add(group);
        // HasCopySources is computed, so its change must be raised by hand.
        OnPropertyChanged(nameof(HasCopySources));
        IsEditing = true;
    }

    [RelayCommand]
    private void Done()
    {
        appearance.SetTiles(Group.Id, Current());
        Finish();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Without a snapshot (Edit never ran) nothing is restored, but the edit state is still
        // cleared.
        if (snapshot is not null) Show(snapshot);
        Finish();
    }

    /// <summary>
    /// Only replaces the tiles; nothing is stored until Done.
    /// </summary>
    [RelayCommand]
    private void Reset() => Show(TileRules.Default(Context));

    [RelayCommand]
    private void OpenCatalog() => IsCatalogOpen = true;

    /// <summary>
    /// Stays closed when there are no other groups to copy from.
    /// </summary>
    [RelayCommand]
    private void OpenCopy() => IsCopyOpen = HasCopySources;

    [RelayCommand]
    private void Add(TileKind kind)
    {
        IsCatalogOpen = false;
        // Ключи аппаратов, уже стоящих на дашборде: новая плитка берёт ещё не занятый.
        var taken = Tiles.OfType<ApparatusTileViewModel>().Select(tile => tile.Source);
        var layout = TileRules.Create(kind, Context, Tiles.Select(tile => tile.Placement).ToArray(), taken);
        var tile = Create(layout);
        Tiles.Add(tile);
        Replan();
        // Only the new tile needs data; the existing ones are already current.
        tile.Refresh();
    }

    [RelayCommand]
    private void CopyFrom(GroupChoice? choice)
    {
        IsCopyOpen = false;
        if (choice is null) return;
        // When the other group has nothing stored, this group's own default is used; Show then
        // normalizes the layout against this group's context.
        Show(appearance.Tiles(choice.Id) ?? TileRules.Default(Context));
        Load.Message.Show($"Раскладка скопирована из группы «{choice.Name}». Сохранится после «Готово».", Tone.Success, 10);
    }

    [RelayCommand]
    private void ApplySettings()
    {
        // A failed TryApply keeps the settings panel open.
        if (Settings is not null && Settings.TryApply()) Settings = null;
    }

    [RelayCommand]
    private void CloseSettings() => Settings = null;

    /// <summary>Смена ориентации полоски подгоняет её размер под новое начертание.</summary>
    public void ChangeOrientation(BarTileViewModel tile, bool vertical)
    {
        tile.IsVertical = vertical;
        Fit(tile, TileKind.Bar, vertical ? "vertical" : "horizontal");
    }

    public void ChangeApparatus(ApparatusTileViewModel tile, string source, bool compact)
    {
        // A refit happens only when the source changes (ignoring case) or the compactness flips,
        // and only when the tile reports a size variant.
        bool variant = !string.Equals(tile.Source, source, StringComparison.OrdinalIgnoreCase)
            || tile.IsCompact != compact;
        tile.Source = source;
        tile.IsCompact = compact;
        if (variant && tile.SizeVariant is { } size) Fit(tile, TileKind.Apparatus, size);
    }

    /// <summary>Подбирает плитке на её месте наибольший размер между минимальным
    /// и размером по умолчанию; если ни один не встаёт, ищет свободное место.</summary>
    private void Fit(TileViewModel tile, TileKind kind, string variant)
    {
        // With a default of 4x3 and a minimum of 2x2, the candidates run 4x3, 3x3, 4x2, 2x3, 3x2,
        // 2x2; 2x3 comes before 3x2 because it is taller. Each candidate keeps the tile's current
        // position. Math.Max keeps the range count from going negative when the default is smaller
        // than the minimum.
        var (width, height) = TileRules.DefaultSize(kind, Context, variant);
        var (minWidth, minHeight) = TileRules.MinimumSize(kind, Context, variant);

        // По убыванию площади, у равных — сначала более высокие.
        var placement = Enumerable.Range(minWidth, Math.Max(0, width - minWidth + 1))
            .SelectMany(w => Enumerable.Range(minHeight, Math.Max(0, height - minHeight + 1)), (w, h) => new { w, h })
            .OrderByDescending(a => a.w * a.h).ThenByDescending(a => a.h)
            .Select(a => tile.Placement with { Width = a.w, Height = a.h })
            .FirstOrDefault(placement => CanPlace(tile, placement));
        if (placement.Width > 0) { tile.Placement = placement; return; }

        // When no size fits at the current spot, FindFree chooses a place of default size among
        // the other tiles.
        tile.Placement = TileRules.FindFree(
            Tiles.Where(other => other != tile).Select(other => other.Placement).ToArray(), width, height);
    }

    private void Finish()
    {
        // Closing the settings and both popups before leaving edit mode leaves no panel open over
        // a non-editing dashboard.
        snapshot = null;
        Settings = null;
        IsCatalogOpen = IsCopyOpen = false;
        IsEditing = false;
    }

    private List<TileLayout> Current() => Tiles.Select(tile => tile.ToLayout()).ToList();

    private void Show(IEnumerable<TileLayout> layouts)
    {
        // The open settings belong to a tile that is about to be discarded.
        Settings = null;
        Tiles.Clear();
        // Layouts are normalized against this group's context before tiles are created, which
        // matters for copied and stored layouts.
        foreach (var layout in TileRules.Normalize(layouts, Context)) Tiles.Add(Create(layout));
        Replan();
        // Digital tiles are included because every tile here is new.
        Refresh(true);
    }
}
