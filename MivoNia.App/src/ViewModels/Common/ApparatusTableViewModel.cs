using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Devices;
using MivoNia.Runtime.Control;
using System;
using System.Collections.Generic;
using System.Linq;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Presentation.States;

namespace MivoNia.App.ViewModels.Common;

/// <summary>
///     Bang dieu khien cua mot nhom thiet bi trung gian: mot tung Vi hoac
///     cac apparatus dung chan, vd 87UX__X-&gt;87U3__X GD1.
///     Cac dong dung tab <see cref="ApparatusRowViewModel" />; giong
///     <see cref="RelayTableViewModel" />, day la giao dien cua chinh
///     <see cref="ApparatusController" />, khong them countdown rieng.
/// </summary>
public sealed partial class ApparatusTableViewModel : ObservableObject
{
    /// <summary>
    /// May be null; then the table has no setting rows and no settings notice.
    /// </summary>
    private readonly ParameterController parameters;

    public ApparatusTableViewModel(
        string kind,
        ApparatusView view,
        IReadOnlyList<ApparatusController> items,
        DialogService dialogs,
        ParameterController parameters)
    {
        this.parameters = parameters;
        Kind = kind;
        View = view;
        // Built once from every model in the table and shared by all rows.
        Columns = ApparatusColumns.Of(view, items.Select(item => item.Apparatus).ToArray());
        // Rows keep the order of items.
        Rows = items.Select(item => new ApparatusRowViewModel(item, dialogs, Columns)).ToArray();
        ApparatusModel[] models = items.Select(item => item.Apparatus).ToArray();
        // Distinct leaves one row for a setting used by several apparatus. AppliesTo records which
        // of the models it covers.
        Settings = parameters is null
            ? Array.Empty<ParameterRowViewModel>()
            : models.SelectMany(model => model.Settings).Distinct()
                .Select(parameter => new ParameterRowViewModel(
                    parameters, parameter,
                    ApparatusLooks.AppliesTo(parameter, models, kind), dialogs))
                .ToArray();
    }

    /// <summary> Ten kind dung ke bang. </summary>
    public string Kind { get; }

    /// <summary> Vi cua bang, quyet dinh tieu de va thuat ngu cot. </summary>
    public ApparatusView View { get; }

    /// <summary> Cac cot hien thi, mo ta trong apparatus '&lt;kind&gt;__&lt;vi&gt;'. </summary>
    public ApparatusColumns Columns { get; }

    /// <summary> Cac dong, mot dong cho mot apparatus. </summary>
    public IReadOnlyList<ApparatusRowViewModel> Rows { get; }

    /// <summary>
    ///     Thanh so chung cua bang nhu RMS0.85, cung dang voi ng cua VSnd;
    ///     <see cref="ApparatusRowViewModel.StartCurrentText" /> o tung dong
    ///     la op cua Snd. Tham so relay tach <see cref="RelayTableViewModel" />.
    /// </summary>
    public IReadOnlyList<ParameterRowViewModel> Settings { get; }

    /// <summary> Co thanh so chung khong; false thi bang thu hep chieu cao. </summary>
    public bool HasSettings => Settings.Count > 0;

    /// <summary> Ke apparatus, vd "3. (87U3) GD1" hoac "GD1". </summary>
    public string Title => ApparatusLooks.TableTitle(Kind);

    /// <summary> Tieu de hai cot ten ben trai. </summary>
    public string NameHeader => ApparatusLooks.NameHeader(View, Kind);

    /// <summary> Tieu de cot vi tri, vd "NG", hoac rong. </summary>
    public string PlaceHeader => ApparatusLooks.PlaceHeader(View);

    /// <summary>
    ///     Thanh tho bang: canh bao thao tac dang mo, vd misoperation.
    /// </summary>
    [ObservableProperty] private string notice = string.Empty;

    /// <summary> Gom ngay canh bao cua moi dong. </summary>
    [ObservableProperty] private string alarms = string.Empty;

    /// <summary> Ngay vi pham cua cac op thiet bi trung gian. </summary>
    [ObservableProperty] private string settingsNotice = string.Empty;

    public void Refresh()
    {
        // Rows and settings must refresh before the summaries below. Those read BlockText,
        // ActiveAlarms and WriteBlock, which are only current after Refresh.
        foreach (ApparatusRowViewModel row in Rows)
        {
            row.Refresh();
        }

        foreach (ParameterRowViewModel setting in Settings)
        {
            setting.Refresh();
        }

        Notice = DeviceViewModel.Reasons(Rows.Select(row => row.Control.BlockText));
        Alarms = DeviceViewModel.Lines(Rows.SelectMany(row => row.ActiveAlarms));
        // A setting with no write block adds an empty string to the settings notice.
        SettingsNotice = parameters is null ? string.Empty
            : DeviceViewModel.Lines(Settings.Select(setting => setting.WriteBlock ?? string.Empty));
    }

    /// <summary>
    /// Grouping and ordering match ApparatusColumnViewModel.Of: by view rank, then by the lowest
    /// Index in each group. Each table gets its items in Index order. Empty input gives no tables.
    /// </summary>
    public static IReadOnlyList<ApparatusTableViewModel> Of(
        IEnumerable<ApparatusController> apparatus,
        DialogService dialogs,
        ParameterController parameters) =>
        apparatus.OrderBy(item => item.Apparatus.Index)
            .GroupBy(item => new { item.Apparatus.View, item.Apparatus.Kind })
            .OrderBy(group => ApparatusTexts.Rank(group.Key.View)).ThenBy(group => group.First().Apparatus.Index)
            .Select(group => new ApparatusTableViewModel(group.Key.Kind, group.Key.View,
                group.ToArray(), dialogs, parameters))
            .ToArray();
}
