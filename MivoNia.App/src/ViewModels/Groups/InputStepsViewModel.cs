/*
 * Builds and refreshes the screen state for one load input: a tile per step, columns of apparatus
 * controls, and a grouping of tiles and controls per section. The constructor sorts each apparatus
 * controller into one or more places. For an input without sections, every controller goes into
 * Columns. For a sectioned input, controllers bound to the whole input or covering every section
 * go into Columns, and the rest go into the columns of each section they belong to. Shared lists
 * every controller except those with exactly one section. Refresh reads this input's slice of the
 * device data and pushes it down to tiles, sections and controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>
/// Состояние экрана одного ввода: включённая нагрузка, пульты и управление ступенями.
/// </summary>
public sealed partial class InputStepsViewModel : ObservableObject
{
    private readonly InputControl input;
    private readonly DialogService dialogs;

    [ObservableProperty] private string summary = string.Empty;
    [ObservableProperty] private string status = string.Empty;
    [ObservableProperty] private Tone statusTone = Tone.Neutral;
    public StatusMessage Message { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHidden))] private string hiddenText = string.Empty;

    public InputStepsViewModel(InputControl input, IReadOnlyList<ApparatusController> apparatus, DialogService dialogs)
    {
        this.input = input;
        this.dialogs = dialogs;
        var model = input.Input;
        // One tile per step index from 0 to StepCount-1. Each tile receives this view model, so
        // its actions can reach ToggleAsync and SetHiddenAsync, plus a flag telling whether that
        // step has a counter address.
        Steps = [.. Enumerable.Range(0, model.StepCount)
            .Select(index => new StepTileViewModel(this, index, model.StepNumber(index), model.NominalText(index),
                model.StepKinds[index].ToMark(), model.StepCounterAddresses[index] is not null)) ];
        // A single ApparatusViewModel is built per controller and then reused by Columns, Shared,
        // the sections and AllApparatus. A control shown in several places is still one object,
        // and it is refreshed once per Refresh.
        var controls = apparatus.ToDictionary(item => item, item => new ApparatusViewModel(item, dialogs));
        // Shared and each section's own apparatus follow this order: view rank first, then
        // apparatus index. Columns are built from the unsorted list, so they keep the caller's
        // order.
        var ordered = apparatus
            .OrderBy(item => ApparatusTexts.Rank(item.Apparatus.View))
            .ThenBy(item => item.Apparatus.Index)
            .ToArray();
        // The whole-input column filter is the exact complement of the per-section filter below. A
        // sectioned controller therefore lands either here or in its sections' columns, never
        // both.
        Columns = ApparatusColumnViewModel.Of(apparatus.Where(item => !model.HasSections
            || HasPlace(item) || model.Sections.All(section => item.Apparatus.Sections.Contains(section))), controls);
        Shared = [.. ordered.Where(item => !OwnsColumn(item)).Select(item => new SchemeApparatus(controls[item], SectionsOf(item)))];
        var ownColumn = ordered.Any(OwnsColumn);
        Sections = model.HasSections
            ? model.Sections.Select(section =>
            {
                // Tiles are a slice of Steps, so a section shares tile instances with Steps. For
                // example, FirstStep 4 with StepCount 3 yields tiles 4, 5 and 6.
                StepTileViewModel[] tiles = [.. Steps.Skip(section.FirstStep).Take(section.StepCount)];
                IReadOnlyList<ApparatusColumnViewModel> columns = ApparatusColumnViewModel.Of(
                    apparatus.Where(item => !(HasPlace(item) || model.Sections.All(other => item.Apparatus.Sections.Contains(other)))
                        && item.Apparatus.Sections.Contains(section)), controls);
                // OwnsColumn guarantees exactly one matching section, so index 0 of OwnSections is
                // that section. The check uses reference identity, not equality.
                IReadOnlyList<SchemeApparatus> ownApparatus = [.. ordered.Where(item => OwnsColumn(item) && ReferenceEquals(OwnSections(item)[0], section))
                    .Select(item => new SchemeApparatus(controls[item], string.Empty))];
                // Every section receives the same ownColumn flag, which is true if any section
                // owns a controller.
                return new SectionStepsViewModel(section, tiles, columns, ownApparatus, ownColumn);
            }).ToArray()
            : [new SectionStepsViewModel(null, Steps, [], null, false)];
        AllApparatus = [.. controls.Values];
    }

    public string Title => input.Title;

    /// <summary>Номинальные значения ввода в подзаголовок экрана.</summary>
    public string Nominal => NominalText(input.Input)
        + $" · {input.Input.StepCount} ступ." + (input.Input.HasSections ? $" · секций: {input.Input.Sections.Count}" : string.Empty);

    /// <summary>
    /// Produces one entry per load kind, joined with commas. Active load uses NominalPowerW, while
    /// other kinds use their reactive nominal with a unit mark. An input with no kinds shows "0
    /// кВт".
    /// </summary>
    internal static string NominalText(LoadInputModel model) =>
        string.Join(", ", model.Kinds.Select(kind => kind == LoadKind.Active
            ? Fmt.Kw(model.NominalPowerW) + " кВт"
            : Fmt.Kw(model.NominalReactiveVar(kind)) + " " + LoadKinds.UnitWithMark(kind)).DefaultIfEmpty("0 кВт"));

    /// <summary>Все ступени ввода по порядку.</summary>
    public IReadOnlyList<StepTileViewModel> Steps { get; }

    public IReadOnlyList<SectionStepsViewModel> Sections { get; }

    /// <summary>
    /// Колонки пультов всего ввода: при несекционном — все пульты, иначе — пульты, привязанные к вводу целиком
    /// или охватывающие все секции. Пустой список — колонок нет.
    /// </summary>
    public IReadOnlyList<ApparatusColumnViewModel> Columns { get; }

    public bool HasColumns => Columns.Count > 0;

    /// <summary>Пульты, не встроенные в колонку одной секции, с подписью их места.</summary>
    public IReadOnlyList<SchemeApparatus> Shared { get; }

    public bool HasShared => Shared.Count > 0;

    /// <summary>Все пульты ввода.</summary>
    public IReadOnlyList<ApparatusViewModel> AllApparatus { get; }

    /// <summary>Пульт привязан к вводу целиком, без секции.</summary>
    private bool HasPlace(ApparatusController item) => item.Apparatus.Places.Any(place => ReferenceEquals(place.Input, input.Input) && place.Section is null);

    /// <summary>Секции ввода, к которым относится пульт.</summary>
    private StepSectionModel[] OwnSections(ApparatusController item) =>
        [.. input.Input.Sections.Where(section => item.Apparatus.Sections.Contains(section))];

    /// <summary>Подпись места пульта: пусто без секций, «ввод», «все секции» или перечень секций.</summary>
    private string SectionsOf(ApparatusController item)
    {
        if (!input.Input.HasSections) return string.Empty;
        if (HasPlace(item)) return "ввод";
        var own = input.Input.Sections.Where(section => item.Apparatus.Sections.Contains(section)).ToArray();
        // With three sections, a controller in all three gets "все секции". A controller in only
        // two of them gets those two section names joined by ", ".
        return own.Length == input.Input.Sections.Count ? "все секции" : string.Join(", ", own.Select(section => section.Name));
    }

    /// <summary>Пульт с единственной секцией встраивается в колонку этой секции; остальные — общей колонкой.</summary>
    private bool OwnsColumn(ApparatusController item) =>
        input.Input.HasSections && !HasPlace(item)
        && input.Input.Sections.Count(section => item.Apparatus.Sections.Contains(section)) == 1;

    /// <summary>Работа ввода доступна: нет блокировки управления, ввод не занят и не включён режим АВТО.</summary>
    internal bool CanToggle { get; private set; }

    public bool HasHideMask => input.Input.HideMask is not null;

    public bool HasHidden => HiddenText.Length > 0;

    public void Refresh()
    {
        DeviceRuntimeState state = input.Device.State;
        // The device data is indexed by the model's Index. Data is null when the device has no
        // data yet, and ok then stays false.
        InputData? data = state.Data?.Inputs[input.Input.Index];
        var ok = state.CanUseData && data is not null;
        var blocked = input.ControlBlock;
        var reason = input.Lock.Reason;
        // Auto mode is only trusted when the data is usable, so stale data cannot block toggling.
        bool automatic = ok && data!.Auto?.IsOn == true;
        CanToggle = blocked is null && reason is null && !automatic;
        // The status follows a fixed priority: control block first, then auto mode, then the lock
        // reason. CanToggle already combines all three conditions.
        if (blocked is not null) { Status = blocked; StatusTone = ControlToneOf(state); }
        else if (automatic) { Status = "Включён режим АВТО — ступенями управляет ПЛК."; StatusTone = Tone.Info; }
        else if (reason is not null) { Status = "Ввод занят: " + reason + "."; StatusTone = Tone.Warning; }
        else { Status = string.Empty; StatusTone = Tone.Neutral; }

        Summary = ok
            ? (input.Input.HasReactive ? $"Включено {Fmt.Kw(data!.OnActiveW)} кВт, {Fmt.Reactive(data.OnReactiveVar / 1000d)} · доступно {Available(data)}"
                : $"Включено {Fmt.Kw(data!.OnActiveW)} кВт · доступно {Fmt.Kw(data.AvailableActiveW)} кВт")
              + (data.FaultCount > 0 ? $" · неисправных ступеней: {data.FaultCount}" : string.Empty)
            : "Нет данных";
        // Tiles receive the expected hide block text only when a hide mask exists. Otherwise they
        // get null.
        string? expected = HasHideMask ? input.HideBlock : null;
        // This loop assumes data.Steps has at least as many entries as Steps. Without usable data,
        // each tile gets null data, no pending toggle and is not hidden.
        for (var step = 0; step < Steps.Count; step++)
            Steps[step].Refresh(ok ? data!.Steps[step] : null, ok ? input.PendingToggle(step) : null, ok && input.IsHidden(step), expected);
        // Hidden steps are listed only when data is usable and a mask exists. Otherwise the text
        // is cleared and HasHidden becomes false.
        var hidden = ok && HasHideMask ? Enumerable.Range(0, Steps.Count).Where(input.IsHidden).ToArray() : [];
        HiddenText = hidden.Length == 0 ? string.Empty
            : "Скрыто оператором: " + string.Join("; ", hidden.Select(index => input.Input.StepCaption(index) + " (" + input.Input.NominalText(index) + ")"))
              + ". Вернуть — правой кнопкой мыши по ступени.";
        foreach (SectionStepsViewModel section in Sections)
            section.Refresh(ok ? data! : null);
        foreach (ApparatusViewModel item in AllApparatus)
            item.Refresh();
        // Called at the end of every refresh, so a timed message from Show can lapse without its
        // own timer.
        Message.Expire();
    }

    /// <summary>Доступный резерв по видам нагрузки через запятую.</summary>
    private string Available(InputData data) => string.Join(", ", input.Input.Kinds.Select(kind => kind == LoadKind.Active
        ? Fmt.Kw(data.AvailableActiveW) + " кВт"
        : Fmt.Kw(data.AvailableReactiveVar(kind)) + " " + LoadKinds.UnitWithMark(kind)));

    /// <summary>
    /// Any failure of the toggle is shown in Message with the Danger tone instead of propagating to
    /// the tile command.
    /// </summary>
    internal async Task ToggleAsync(StepTileViewModel tile)
    {
        try
        {
            await input.ToggleStepAsync(tile.Index);
        }
        catch (Exception exception)
        {
            Message.Show(exception.Message, Tone.Danger, 10);
        }
    }

    internal async Task SetHiddenAsync(StepTileViewModel tile, bool hidden)
    {
        try
        {
            // A confirmation is asked only when hiding a step that is currently on. Unhiding, or
            // hiding a step that is off, proceeds directly.
            if (hidden && input.Data?.Steps[tile.Index] is { IsOn: true })
            {
                var caption = input.Input.StepCaption(tile.Index);
                // The caption gets its first character upper-cased so that it can start the
                // sentence.
                var confirmed = await dialogs.ConfirmAsync("Скрыть включённую ступень",
                    char.ToUpperInvariant(caption[0]) + caption[1..] + " включена: ПЛК отключит её, программа восполнит нагрузку другими ступенями. Скрыть?", "Скрыть ступень", true, "Отмена");
                // If the user cancels, the method returns without calling SetStepHiddenAsync, so
                // nothing changes.
                if (!confirmed) return;
            }
            await input.SetStepHiddenAsync(tile.Index, hidden);
        }
        catch (Exception exception) { Message.Show(exception.Message, Tone.Danger, 10); }
    }

    /// <summary>
    /// The tone for a control block comes from ControlGuards, so it matches the device state shown
    /// elsewhere.
    /// </summary>
    private static Tone ControlToneOf(DeviceRuntimeState state) => ControlGuards.LoadControlTone(state);
}

/// <summary>Пульт на схеме ввода: общий <see cref="ApparatusViewModel"/> и подпись его места для секционного ввода.</summary>
public sealed record SchemeApparatus(ApparatusViewModel Control, string Place)
{
    /// <summary>
    /// Place is empty for inputs without sections, so the caption is hidden there.
    /// </summary>
    public bool HasPlace => Place.Length > 0;
}
