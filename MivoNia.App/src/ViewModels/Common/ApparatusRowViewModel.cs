using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Control;

namespace MivoNia.App.ViewModels.Common;

/// <summary>
///     Mot dong cua bang apparatus.
///     Cot trang thai theo bang: dong cat / tu ve / bo ICT dung cot
///     Control; dao cach ly nguon co Stt giu cot trang thai cu kem icon
///     + mo QT cach ly; dao cach ly Vi hai giu cot trang thai cu.
/// </summary>
public sealed partial class ApparatusRowViewModel : ObservableObject
{
    private readonly ApparatusController apparatus;

    public ApparatusRowViewModel(ApparatusController apparatus, DialogService dialogs, ApparatusColumns columns)
    {
        this.apparatus = apparatus;
        Control = new ApparatusViewModel(apparatus, dialogs);
        Columns = columns;
    }

    public ApparatusViewModel Control { get; }

    /// <summary> Cac cot hien thi, mo ta trong apparatus '&lt;kind&gt;__&lt;vi&gt;'. </summary>
    public ApparatusColumns Columns { get; }

    public string Name => apparatus.Apparatus.Name;

    public string PlaceText => ApparatusLooks.TablePlace(apparatus.Apparatus);

    /// <summary>
    ///     Them thieu giu cac cot trang thai: khoi luu, van hanh nham,
    ///     vi pham qua dong.
    /// </summary>
    public IReadOnlyList<string> ActiveAlarms { get; private set; } = Array.Empty<string>();

    public void Refresh()
    {
        // Runs first because every cell below reads from Control.
        Control.Refresh();
        // This local hides the field, so this.apparatus below still means the controller.
        ApparatusModel apparatus = this.apparatus.Apparatus;
        // KSO cells (isolators) keep the older state cell: StateText and Tone, with Control's opacity. All
        // other views use the Status texts at full opacity.
        if (apparatus.View != ApparatusView.Kso)
        {
            (StateCellText, StateCellTone, StateCellToolTip, StateCellOpacity) =
                (Control.StatusText, Control.StatusTone, Control.StatusToolTip, 1.0);
        }
        else
        {
            (StateCellText, StateCellTone, StateCellToolTip, StateCellOpacity) =
                (Control.StateText, Control.Tone, Control.StatusToolTip, Control.Opacity);
        }

        var look = ApparatusLooks.Row(this.apparatus);
        // Without earthing, the cells are never written and keep "—" with the default tone.
        if (apparatus.Earthing is not null)
        {
            (EarthingText, EarthingTone) = (look.EarthingText, look.EarthingTone);
        }

        VoltageText = Control.HasVoltage ? Control.VoltageText : "—";
        CurrentText = look.CurrentText;
        StartCurrentText = look.StartCurrentText;
        RemainText = look.RemainText;
        Details = look.Details;
        // This is a plain property that raises no change notice. The table reads it after calling
        // Refresh.
        ActiveAlarms = look.ActiveAlarms;
    }

    [ObservableProperty] private Tone stateCellTone;

    [ObservableProperty] private string details = string.Empty;

    [ObservableProperty] private string stateCellText = "—";

    [ObservableProperty] private string stateCellToolTip = string.Empty;

    [ObservableProperty] private double stateCellOpacity = 1.0;

    [ObservableProperty] private string earthingText = "—";

    [ObservableProperty] private Tone earthingTone;

    [ObservableProperty] private string voltageText = "—";

    [ObservableProperty] private string currentText = "—";

    [ObservableProperty] private string startCurrentText = "—";

    [ObservableProperty] private string remainText = "—";
}
