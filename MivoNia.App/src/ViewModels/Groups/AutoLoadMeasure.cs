using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>
/// Одно измерение источника в окошке АВТО. Значение показывается в единицах, выбранных для
/// страницы группы.
/// </summary>
public sealed partial class AutoLoadMeasure : ObservableObject
{
    private readonly ParameterModel _source;
    [ObservableProperty]
    public partial string Unit { get; set; }

    public AutoLoadMeasure(ParameterModel source)
    {
        _source = source;
        Unit = source.Unit;
        Number = new StableNumber();
    }

    /// <summary>Имя параметра.</summary>
    public string Caption => _source.Name;

    public StableNumber Number { get; }

    /// <summary>
    /// Значение в единице режима пульта.
    /// </summary>
    public void Show(double? value, GroupUnits units)
    {
        // Only В, А, кВА and кВт follow the group units; any other unit is shown as given and
        // unscaled.
        var key = UnitKey(_source.Unit);

        Unit = key is null ? _source.Unit : units.Unit(key);
        // A null value stays null. With Factor 1000, 12500 would show as 12.5.
        Number.Show(key is null ? value : value / units.Factor);
    }

    /// <summary>Раздел единиц режима для параметра по его исходной единице, null у прочих.</summary>
    internal static string? UnitKey(string unit) => unit switch
    {
        "В" => "u",
        "А" => "i",
        "кВА" => "s",
        "кВт" => "p",
        _ => null,
    };
}
