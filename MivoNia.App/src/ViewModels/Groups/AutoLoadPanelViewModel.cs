using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Devices;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Presentation;
using MivoNia.Runtime;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>
/// Панель режима АВТО ввода группы: выключатель режима, измерения источника, действующая
/// уставка, места уставок и остальные параметры АВТО.
/// <para>
/// Единица измерений та же, что и в остальных разделах страницы группы, отдельного переключателя единиц нет.
/// </para>
/// </summary>
public sealed partial class AutoLoadPanelViewModel : PanelViewModel
{
    private readonly GroupController _group;
    private readonly InputControl _input;
    private readonly AutoController _controller;
    private readonly ParameterController? _parameters;

    private readonly GroupUnits _units;
    private readonly DigitsClock _digits = new();
    private readonly ParameterModel[] _measureModels;
    /// <summary>Сообщение панели.</summary>
    public StatusMessage Message { get; } = new();

    /// <summary>Есть ли данные АВТО от устройства; до этого значения и команды недоступны.</summary>
    [ObservableProperty]
    public partial bool IsReady { get; set; }

    /// <summary>Почему запись АВТО сейчас закрыта, или пусто.</summary>
    [ObservableProperty]
    public partial string BlockText { get; set; } = string.Empty;

    /// <summary>Состояние режима АВТО устройства: включён или нет.</summary>
    [ObservableProperty]
    public partial string AutoText { get; set; } = string.Empty;

    /// <summary>Тон пометки состояния АВТО.</summary>
    [ObservableProperty]
    public partial Tone AutoTone { get; set; } = Tone.Neutral;

    /// <summary>Какая уставка действует сейчас; пусто, если уставка одна.</summary>
    [ObservableProperty]
    public partial string ActiveText { get; set; } = string.Empty;

    public AutoLoadPanelViewModel(GroupController group, InputControl input, MivoNiaRuntime runtime, DialogService dialogs, GroupUnits units, AutoSwitchViewModel? autoSwitch = null)
        : base($"group:{group.Id}:autoload", $"{group.Name} — АВТО")
    {
        _group = group;
        _input = input;
        _controller = input.Auto;
        // Null when no parameter controller serves this device; then there are no setpoint or
        // parameter rows and no service lock.
        _parameters = runtime.Parameters.FirstOrDefault(item => item.Device == input.Device);
        _units = units;
        AutoSwitch = autoSwitch ?? new AutoSwitchViewModel(group, input, dialogs);
        var model = _controller.Model;
        // Measures are built even without a parameter controller; their values then stay null.
        _measureModels = [.. model.Group.Parameters.Where(IsMeasure)];
        Measures = [.. _measureModels.Select(parameter => new AutoLoadMeasure(parameter))];

        // Slots are numbered from 1 in model order, the same numbering as ActiveNumber.
        Setpoints = _parameters is null ? [] : model.Setpoints
            .Select((parameter, index) => new AutoSetpointRowViewModel(index + 1, new ParameterRowViewModel(_parameters, parameter, dialogs: dialogs)))
            .ToArray();

        // Excludes the On switch, which AutoSwitch handles, the source-load measurement, and
        // anything already shown as a measure.
        Parameters = _parameters is null ? [] : model.Group.Parameters
            .Where(parameter => parameter != model.On
                && parameter.Role is not ParameterRole.SourceLoad
                && !IsMeasure(parameter))
            .Select(parameter => new ParameterRowViewModel(_parameters, parameter, dialogs: dialogs))
            .ToArray();

        Service = _parameters is null ? null : new ServiceLockViewModel(_parameters, Parameters.Select(row => row.Model));
        
        units.PropertyChanged += OnUnitsChanged;
        // Runs last, once all rows and the service lock exist.
        Refresh();
    }

    // Измерение — параметр только для чтения, не код.
    private static bool IsMeasure(ParameterModel parameter) => !parameter.Writable
        && !parameter.IsCode;

    /// <summary>Название ввода.</summary>
    public string InputTitle => _input.Title;

    /// <summary>Нет ли названия ввода в заголовке панели.</summary>
    public bool HasInputCaption => !Title.Contains(InputTitle, StringComparison.Ordinal);

    /// <summary>Можно ли включить режим АВТО в этой группе.</summary>
    public bool AllowAuto => _group.AllowAutoActivation;

    /// <summary>Почему режим АВТО недоступен, или пусто.</summary>
    public string AutoRestriction => AllowAuto ? string.Empty
        : "Режим АВТО доступен только для группы из одного ввода с АВТО. Параметры можно изменять.";

    /// <summary>Выключатель режима АВТО.</summary>
    public AutoSwitchViewModel AutoSwitch { get; }

    /// <summary>Измерения источника.</summary>
    public IReadOnlyList<AutoLoadMeasure> Measures { get; }

    /// <summary>Есть ли что показывать в «Источнике».</summary>
    public bool HasMeasures => Measures.Count > 0;

    /// <summary>Места уставок АВТО по порядку.</summary>
    public IReadOnlyList<AutoSetpointRowViewModel> Setpoints { get; }

    /// <summary>Есть ли хотя бы одно место АВТО.</summary>
    public bool HasSetpoints => Setpoints.Count > 0;

    /// <summary>Больше одной уставки: тогда действующую выбирает ПЛК.</summary>
    public bool HasSeveralSetpoints => Setpoints.Count > 1;

    /// <summary>Остальные параметры АВТО.</summary>
    public IReadOnlyList<ParameterRowViewModel> Parameters { get; }

    /// <summary>Есть ли что показывать в «Параметрах АВТО».</summary>
    public bool HasParameters => Parameters.Count > 0;

    /// <summary>Сервисный доступ к записи параметров АВТО, если у устройства есть параметры.</summary>
    public ServiceLockViewModel? Service { get; }

    /// <summary>Обновляет цифры и уставки из данных последнего опроса.</summary>
    public void Refresh()
    {
        // Data counts only while the device state allows its use; otherwise everything below
        // treats it as absent.
        var data = _input.Device.State.CanUseData ? _controller.Data : null;
        IsReady = data is not null;
        AutoSwitch.Refresh();
        ShowMeasures();

        // 0 matches no slot, so without data no setpoint is marked active.
        var active = data is null ? 0 : _controller.ActiveNumber;

        foreach (var setpoint in Setpoints)
        {
            setpoint.IsActive = setpoint.Number == active;
            setpoint.Row.Refresh();
        }

        foreach (var row in Parameters)
        {
            row.Refresh();
        }

        Service?.Refresh();

        // A problem reported by the controller replaces the usual text; with one slot nothing is
        // shown.
        ActiveText = HasSeveralSetpoints
            ? (data is null
                ? "Действующая уставка — нет данных."
                : _controller.ActiveProblem ?? $"Действует уставка {active} из {Setpoints.Count} — её выбирает ПЛК (по числу генераторов в параллели).")
            : string.Empty;

        var block = _controller.WriteBlock;
        // Until data arrives the waiting text wins over any write block.
        BlockText = IsReady ? block ?? string.Empty : "Ожидание данных АВТО от устройства.";

        // No data is shown as off.
        var isOn = data?.IsOn ?? false;
        AutoText = isOn ? "Режим АВТО включён: нагрузкой управляет ПЛК." : "Режим АВТО отключён.";
        AutoTone = isOn ? Tone.Info : Tone.Neutral;

        Message.Expire();
    }

    /// <summary>Показывает измерения в текущих единицах страницы группы.</summary>
    private void ShowMeasures(bool force = false)
    {
        // Digits are redrawn only when _digits is due; the units handler passes force.
        if (!_digits.Due(force))
        {
            return;
        }

        for (var i = 0; i < Measures.Count; i++)
        {
            // Measures and _measureModels share index order; values are read only while the device
            // data is usable.
            Measures[i].Show(_input.Device.State.CanUseData ? _parameters?.Value(_measureModels[i]) : null, _units);
        }
    }

    private void OnUnitsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of Thousands alters the scale; other unit changes are ignored here.
        if (e.PropertyName != "Thousands")
        {
            return;
        }

        foreach (var measure in Measures)
        {
            // Numbers are reset, then redrawn with force rather than on the clock.
            measure.Number.Reset();
        }

        ShowMeasures(force: true);
    }

}
