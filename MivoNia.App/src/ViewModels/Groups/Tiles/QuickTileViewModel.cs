using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Steps;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>
/// Плитка быстрых уставок: кнопки с заранее заданными значениями кВт/квар.
/// Применение идёт через прибор группы, поэтому, когда управление группой
/// недоступно, кнопки не активны и появляется подсказка о причине.
/// </summary>
public sealed partial class QuickTileViewModel : TileViewModel
{
    /// <summary>
    /// The constructor, SetValues and Save each copy the button values, so this list never shares
    /// objects with the layout or the settings window.
    /// </summary>
    private List<QuickSetpointValue> values;
    private SetpointMode? shownMode;

    [ObservableProperty]
    private bool canUse;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HoldDuration))]
    private string press;

    [ObservableProperty]
    private string hint = string.Empty;

    /// <summary>Кнопки быстрых уставок.</summary>
    public ObservableCollection<QuickButtonViewModel> Buttons { get; } = [];

    public QuickTileViewModel(TileDashboardViewModel owner, TileLayout layout)
        : base(owner, TileKind.Quick, layout)
    {
        // Свои копии: настройки правят эти значения, ни плитка, ни
        // раскладка не зависят друг от друга.
        values = (layout.Buttons ?? TileRules.DefaultButtonsFor(owner.Context))
            .Select(button => new QuickSetpointValue { Kw = button.Kw, Kvar = button.Kvar }).ToList();
        press = TileRules.Press(layout.Press);
        Rebuild();
    }

    /// <summary>Текущие внутренние значения кнопок (для окна настроек).</summary>
    public IReadOnlyList<QuickSetpointValue> Values => values;

    public override bool HasSettings => true;

    /// <summary>Установленная нагрузка — реактивная (отдельный прибор РНА).</summary>
    private bool Reactive => Owner.Context.HasReactive;

    /// <summary>
    /// Длительность нажатия: для вида «hold» — заданное время удержания,
    /// иначе ноль (обычный щелчок).
    /// </summary>
    public TimeSpan HoldDuration => Press == "hold" ? TileRules.HoldDuration : TimeSpan.Zero;

    /// <summary>Обновляет кнопки из окна настроек (без смены типа).</summary>
    public void SetValues(IEnumerable<QuickSetpointValue> newValues)
    {
        values = newValues.Select(value => new QuickSetpointValue { Kw = value.Kw, Kvar = value.Kvar }).ToList();
        Rebuild();
        Refresh();
    }

    private void Rebuild()
    {
        Buttons.Clear();
        foreach (QuickSetpointValue value in values)
            Buttons.Add(new QuickButtonViewModel(value));
        // The rebuilt buttons have no captions yet, so the remembered mode is cleared for Refresh
        // to compare against.
        shownMode = null;
    }

    public override void Refresh()
    {
        LoadPanelViewModel load = Owner.Load;

        // Заголовки кнопок меняются только при смене режима подписей — иначе
        // таймер перерисовывал бы их без нужды.
        if (shownMode != load.Mode || !Reactive)
        {
            // Without reactive load, captions and tooltips are rewritten on every call, not only
            // when the mode changes.
            shownMode = load.Mode;
            foreach (QuickButtonViewModel button in Buttons)
            {
                (button.First, button.Second) =
                    QuickSetpointText.Format(button.Value, load.Mode, Reactive,
                        Owner.Group.Settings.MaxSetpointKw);
                button.ToolTip = "Задать " + QuickSetpointText.Describe(button.Value, Reactive);
            }
        }

        // ApplyAsync checks this again, so a command invoked while the tile is disabled does
        // nothing.
        CanUse = load.CanControl && !load.IsAutoMode;

        GroupState state = Owner.Group.State;
        // Auto mode takes priority, then the group's block reason. With control available, only
        // the hold press kind shows a hint.
        Hint = load.IsAutoMode
            ? "Режим АВТО: быстрые уставки недоступны."
            : state.CanControl
                ? Press == "hold"
                    ? $"Удерживайте кнопку {TileRules.HoldDuration.TotalSeconds:0} с — уставка передаётся по окончании."
                    : string.Empty
                : state.BlockReason ?? "Управление группой сейчас недоступно.";

        // Подсвечивается кнопка, совпадающая с текущей уставкой группы.
        LoadTarget installed = Owner.Group.State.Installed;
        // No button is highlighted in auto mode, even if its values match the installed setpoint.
        foreach (QuickButtonViewModel button in Buttons)
            button.IsCurrent = !load.IsAutoMode
                               && QuickSetpointText.Matches(button.Value, installed, Reactive);
    }

    [RelayCommand]
    private async Task ApplyAsync(QuickButtonViewModel? button)
    {
        if (button is null || !CanUse)
            return;

        // Вид «confirm» перед применением спрашивает подтверждение.
        if (Press == "confirm")
        {
            // The installed target is in W and var. Dividing by 1000 matches the buttons' kW and
            // kvar, e.g. 250000 W becomes 250 kW.
            LoadTarget installed = Owner.Group.State.Installed;
            var current = new QuickSetpointValue
            {
                Kw = installed.ActiveW / 1000.0,
                Kvar = installed.ReactiveVar / 1000.0
            };
            bool confirmed = await Owner.Dialogs.ConfirmAsync(
                "Быстрая уставка",
                $"Группа «{Owner.Group.Name}»: задать {QuickSetpointText.Describe(button.Value, Reactive)}? " +
                $"Сейчас включено {QuickSetpointText.Describe(current, Reactive)}.",
                "Задать");
            // Declining leaves the group's setpoint untouched.
            if (!confirmed)
                return;
        }

        await Owner.Load.ApplyQuickAsync(button.Value);
    }

    public override TileSettingsViewModel CreateSettings() => new QuickSettingsViewModel(this);

    protected override void Save(TileLayout layout)
    {
        layout.Buttons = values
            .Select(value => new QuickSetpointValue { Kw = value.Kw, Kvar = value.Kvar }).ToList();
        // The tap kind is saved as null. Any other kind is saved by its name.
        layout.Press = Press == "tap" ? null : Press;
    }
}
