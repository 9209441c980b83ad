/*
 * Edits a quick-setpoint tile. One row object per button holds P and Q as text plus the load
 * character, and the panel holds the press mode and the button count. Rows read the group's
 * capabilities from the panel and ask it to fill them from the installed setpoint. TryApply checks
 * every row against the group's maximum setpoints and only then stores the press mode and the
 * signed values on the tile.
 */
namespace MivoNia.App.ViewModels.Groups.Tiles;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Presentation.Tiles;

/// <summary>
/// Одна кнопка быстрой уставки: номер и пара величин. «С ЩУ» подставляет
/// текущее установленное задание.
/// </summary>
public sealed partial class QuickRowViewModel : ObservableObject
{
    private readonly QuickSettingsViewModel owner;

    public QuickRowViewModel(QuickSettingsViewModel owner, int number, QuickSetpointValue value)
    {
        this.owner = owner;
        Number = number;
        kwText = Fmt.Number(value.Kw, "0.###");
        // Q is shown as a magnitude and its sign becomes the character instead. For example, Kvar
        // -40 shows as 40 and is marked capacitive.
        kvarText = Fmt.Number(Math.Abs(value.Kvar), "0.###");
        // Zero Q carries no sign, so it counts as capacitive only when the group has no inductive
        // load.
        isCapacitive = value.Kvar < 0 || (value.Kvar == 0 && !owner.HasInductive);
    }

    public int Number { get; }

    [ObservableProperty]
    private string kwText;

    [ObservableProperty]
    private string kvarText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInductive), nameof(Unit))]
    private bool isCapacitive;

    /// <summary>«Ёмк.» и «Инд.» — как в редакторе уставки по напряжению.</summary>
    public bool IsInductive
    {
        // Only true is written, and it clears IsCapacitive. False is ignored because the
        // capacitive option sets itself.
        get => !IsCapacitive;
        set
        {
            if (value)
            {
                IsCapacitive = false;
            }
        }
    }

    /// <summary>Отметка характера в заголовке столбца Q, как в уставке по напряжению.</summary>
    public string Unit => LoadKinds.UnitWithMark(IsCapacitive ? LoadKind.Capacitive : LoadKind.Inductive);

    [RelayCommand]
    private void TakeCurrent() => owner.FillFromCurrent(this);
}

/// <summary>
/// Настройки плитки быстрых уставок: способ нажатия и число кнопок с их
/// величинами. Перед сохранением величины проверяются по максимальным
/// уставкам группы.
/// </summary>
public sealed partial class QuickSettingsViewModel : TileSettingsViewModel
{
    private readonly QuickTileViewModel tile;

    /// <summary>
    /// The keys are what the tile stores as Press. The hold caption shows HoldDuration in whole
    /// seconds.
    /// </summary>
    public IReadOnlyList<TileChoice> Presses { get; } =
    [
        new TileChoice("tap", "С одного касания"),
        new TileChoice("hold", $"С удержанием {TileRules.HoldDuration.TotalSeconds:0} с"),
        new TileChoice("confirm", "С подтверждением"),
    ];

    public ObservableCollection<QuickRowViewModel> Rows { get; } = [];

    /// <summary>
    /// Offers 1 to 10 buttons, the same range that OnCountChanged clamps to.
    /// </summary>
    public IReadOnlyList<int> Counts { get; } = Enumerable.Range(1, 10).ToArray();

    public QuickSettingsViewModel(QuickTileViewModel tile)
    {
        this.tile = tile;
        var context = tile.Owner.Context;
        // The capability flags must be set before the rows are built, because each row's
        // constructor reads HasInductive.
        HasActive = context.HasActive;
        HasInductive = context.HasInductive;
        HasCapacitive = context.HasCapacitive;
        for (var index = 0; index < tile.Values.Count; index++)
        {
            Rows.Add(new QuickRowViewModel(this, index + 1, tile.Values[index]));
        }
        // Writing the field directly skips OnCountChanged, so the rows just built are neither
        // added to nor trimmed.
        count = Rows.Count;
        selectedPress = Presses.FirstOrDefault(choice => choice.Key == tile.Press) ?? Presses[0];
    }

    public override string Title => "Быстрые уставки";

    /// <summary>Управляемость величины выбирает группа — по ней же строятся строки.</summary>
    public bool HasActive { get; }

    public bool HasInductive { get; }

    public bool HasCapacitive { get; }

    public bool HasReactive => HasInductive || HasCapacitive;

    /// <summary>Колонка «Характер» — когда группа умеет и индуктивную, и ёмкостную нагрузку.</summary>
    public bool ShowCharacter => HasInductive && HasCapacitive;

    public string Hint => HasReactive
        ? "Кнопка передаёт пару P и Q; надпись на кнопке — в режиме переключателя задания (P + Q, P + cos φ, S + cos φ)."
        : "Кнопка передаёт уставку P; под значением — доля максимальной уставки группы.";

    /// <summary>
    /// «С ЩУ»: в строку подставляются величины установленного задания группы.
    /// </summary>
    internal void FillFromCurrent(QuickRowViewModel row)
    {
        var installed = tile.Owner.Group.State.Installed;
        // Installed values are in W and var and are divided by 1000, so 12500 W shows as 12.5 kW.
        row.KwText = Fmt.Number(installed.ActiveW / 1000d, "0.###");
        row.KvarText = Fmt.Number(Math.Abs(installed.ReactiveVar) / 1000d, "0.###");
        // The character is copied only when the row shows it; otherwise the row keeps its own.
        if (installed.Character is { } installedCharacter && ShowCharacter)
        {
            row.IsCapacitive = installedCharacter == LoadKind.Capacitive;
        }
    }

    public override bool TryApply()
    {
        var limits = tile.Owner.Group.Settings;
        var values = new List<QuickSetpointValue>();
        foreach (var row in Rows)
        {
            // Without active control, P is not parsed and stays 0.
            var kw = 0.0;
            if (HasActive && !Fmt.TryParseNumber(row.KwText, out kw))
            {
                Error = $"Кнопка {row.Number}: P — число, кВт.";
                return false;
            }
            // The 1e-9 margin lets through values that differ from the maximum only by rounding.
            if (kw < 0 || (HasActive && kw > limits.MaxSetpointKw + 1e-9))
            {
                Error = $"Кнопка {row.Number}: P от 0 до {Fmt.Kw(limits.MaxSetpointKw)} кВт (максимальная уставка группы).";
                return false;
            }
            var kvar = 0.0;
            if (HasReactive)
            {
                if (!Fmt.TryParseNumber(row.KvarText, out kvar) || kvar < 0)
                {
                    Error = $"Кнопка {row.Number}: Q — неотрицательное число, квар.";
                    return false;
                }
                var kind = row.IsCapacitive ? LoadKind.Capacitive : LoadKind.Inductive;
                // Inductive and capacitive Q have separate maximums, chosen by the row's
                // character.
                var maxKvar = limits.MaxReactiveKvar(kind);
                if (kvar > maxKvar + 1e-9)
                {
                    Error = $"Кнопка {row.Number}: Q от 0 до {Fmt.Kw(maxKvar)} {LoadKinds.UnitWithMark(kind)} (максимальная уставка группы).";
                    return false;
                }
                // The checked magnitude is stored signed, using LoadKinds.Sign for the character.
                kvar *= LoadKinds.Sign(kind);
            }
            values.Add(new QuickSetpointValue { Kw = kw, Kvar = kvar });
        }
        // Reached only when every row has passed. The first bad row returns with its message, and
        // the tile is not changed.
        Error = string.Empty;
        tile.Press = SelectedPress.Key;
        tile.SetValues(values);
        return true;
    }

    partial void OnCountChanged(int value)
    {
        // The clamp acts on the local copy only, so Count keeps the value that was set. Growing
        // from 3 to 5 adds empty buttons 4 and 5, and shrinking drops rows from the end together
        // with their values.
        value = Math.Clamp(value, 1, 10);
        while (Rows.Count < value)
        {
            Rows.Add(new QuickRowViewModel(this, Rows.Count + 1, new QuickSetpointValue()));
        }
        while (Rows.Count > value)
        {
            Rows.RemoveAt(Rows.Count - 1);
        }
    }

    [ObservableProperty]
    private int count;

    [ObservableProperty]
    private TileChoice selectedPress;
}
