/*
 * Base view model for the trial screens. It holds the bindable text, tones, chart series, marks,
 * envelopes and the step, result and event collections, plus labels and column headers that switch
 * on the init-only flags Aerodrome, Battery, Direct and BatteryPower. Each property checks these
 * flags in its own fixed order, so when several are set, the first one checked wins. Derived
 * classes push data in through SetCharts, SetEnvelopes, SetMarks, SetResults and SetSteps, which
 * pass samples through TrialMath and TrialPresenter and then assign the generated properties so
 * bindings refresh. IsLive is the shared follow state: a user pan clears it, while GoLive or a new
 * chart option sets it and calls ChartOptionChanged, and SetCharts moves the view window only
 * while it is set.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Graphs;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;
using MivoNia.Wpf.Controls;

namespace MivoNia.App.ViewModels.Trials;

public abstract partial class TrialViewBase : ObservableObject
{
    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string subtitle = string.Empty;

    [ObservableProperty]
    private string normsText = string.Empty;

    /// <summary>Итог проверки, крупной строкой.</summary>
    [ObservableProperty]
    private string outcomeText = string.Empty;

    [ObservableProperty]
    private Tone outcomeTone = Tone.Neutral;

    [ObservableProperty]
    private string chartCaption = string.Empty;

    [ObservableProperty]
    private string normNote = string.Empty;

    [ObservableProperty]
    private string nowPowerDeviation = string.Empty;

    [ObservableProperty]
    private Tone nowPowerTone = Tone.Neutral;

    /// <summary>
    /// Setting either envelope also raises a change for HasEnvelopes, so panels bound to it show or
    /// hide with the data.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEnvelopes))]
    private EnvelopeView? voltageEnvelope;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEnvelopes))]
    private EnvelopeView? frequencyEnvelope;

    [ObservableProperty]
    private IReadOnlyList<ChartSeries> voltageSeries = [];

    [ObservableProperty]
    private IReadOnlyList<ChartSeries> frequencySeries = [];

    [ObservableProperty]
    private IReadOnlyList<ChartSeries> powerSeries = [];

    [ObservableProperty]
    private IReadOnlyList<ChartMark> voltageMarks = [];

    [ObservableProperty]
    private IReadOnlyList<ChartMark> frequencyMarks = [];

    /// <summary>
    /// Transient count the current marks were built from. It starts at -1 so the first SetMarks
    /// call builds marks even when there are zero transients.
    /// </summary>
    private int marksFor = -1;

    /// <summary>
    /// Until SetCharts runs, the window covers the minute before construction; SetCharts overwrites
    /// it only while IsLive is set.
    /// </summary>
    [ObservableProperty]
    private DateTime viewStart = DateTime.Now.AddMinutes(-1);

    [ObservableProperty]
    private DateTime viewEnd = DateTime.Now;

    [ObservableProperty]
    private DateTime? cursorTime;

    [ObservableProperty]
    private int bottomTab;

    [ObservableProperty]
    private IReadOnlyList<TrialOption> chartOptions = [];

    /// <summary>
    /// True means the chart window follows incoming data; it also drives CanResetView and IsPaused.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanResetView), nameof(IsPaused))]
    private bool isLive = true;

    [ObservableProperty]
    private TrialOption? selectedChartOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedResult))]
    private TrialResultRow? selectedResult;

    public ObservableCollection<TrialStepItem> Steps { get; } = [];

    public ObservableCollection<TrialResultRow> Results { get; } = [];

    public ObservableCollection<TrialEventLine> Events { get; } = [];

    public StatusMessage Message { get; } = new();

    /// <summary>
    /// Passed with the samples to TrialMath.ReduceToGenerator. When IsValid, the voltage wording
    /// and series title name terminals instead of the load.
    /// </summary>
    protected CableLine? Line { get; set; }
    protected TrialViewBase() { }

    /// <summary>
    /// Deviation from the target, in percent, beyond which ShowLoadDeviation switches to the
    /// warning tone.
    /// </summary>
    public const double LoadSignalPercent = 5;

    protected bool Aerodrome { get; init; }

    protected bool Direct { get; init; }

    protected bool Battery { get; init; }

    protected bool BatteryPower { get; init; }

    protected double BatteryEndVoltage { get; init; }

    public string VoltagePoint =>
        Aerodrome ? "на разъёме" :
        Battery ? (Line is { IsValid: true } ? "на выводах батареи" : "у нагрузки (Щ01П)") :
        Direct ? "у нагрузки (Щ01П)" :
        Line is { IsValid: true } ? "на выводах генератора" : "на нагрузке";

    public string NowVoltageLabel =>
        Aerodrome ? "U СРЕДНЕЕ ФАЗНОЕ" :
        Battery ? "U БАТАРЕИ" :
        Direct ? "U ПОСТОЯННОГО ТОКА" : "U СРЕДНЕЕ ЛИНЕЙНОЕ";

    public string VoltageLabel => Aerodrome ? "U фазное, В" : "U, В";
    public string SecondChartLabel => Direct ? "I, А" : "f, Гц";
    public string NowSecondLabel => Direct ? "I ТОК" : "f ЧАСТОТА";
    public string NowSecondUnit => Direct ? " А" : " Гц";
    public string NowTargetLabel => Direct && !BatteryPower ? "ЗАДАНО I" : "ЗАДАНО P";
    public string NowPowerLabel => Direct ? "P МОЩНОСТЬ" : "P АКТИВНАЯ МОЩНОСТЬ";

    /// <summary>
    /// The measured value is compared as a ratio to the target. For example, measured 10.6 against
    /// target 10 gives 6 %, which exceeds 5, so the tone is Warning; 9.8 gives -2 %, so Neutral. A
    /// non-finite measurement or a target that is zero, negative or NaN clears the text instead of
    /// dividing.
    /// </summary>
    protected void ShowLoadDeviation(double measured, double target, string what = "")
    {
        if (!double.IsFinite(measured) || !(target > 0))
        {
            NowPowerDeviation = string.Empty;
            NowPowerTone = Tone.Neutral;
            return;
        }

        var percent = ((measured / target) - 1) * 100;
        NowPowerDeviation = TrialText.Signed(percent, 1) + " % от задания" + what;
        NowPowerTone = Math.Abs(percent) > LoadSignalPercent ? Tone.Warning : Tone.Neutral;
    }
    /// <summary>
    /// Amperes only for direct current in current mode, matching NowTargetLabel; every other mode
    /// sets a power target in kW.
    /// </summary>
    public string NowTargetUnit => Direct && !BatteryPower ? " А" : " кВт";

    public string ChartLegend
    {
        get
        {
            if (Aerodrome)
                return "Синяя — U фазное (полоса — разброс фаз), зелёная — f, серая — P, оранжевая — задано; " +
                    "переходы — по огибающим ГОСТ Р 54073 ниже.";

            if (Battery)
                return "Синяя — U батареи, красная — конечное напряжение; зелёная — I, серая — P (Щ01П), " +
                    "оранжевая — задано (" + (BatteryPower ? "мощность" : "ток") + " разряда).";

            if (Direct)
                return "Синяя — U, зелёная — I, серая — P (Щ01П), оранжевая — задано (ток при напряжении уставки); " +
                    "красная — граница нормы провала или выброса.";

            return "Синяя — U (полоса — разброс линейных), зелёная — f, серая — P, оранжевая — задано; " +
                "красная — граница нормы переходного отклонения.";
        }
    }

    /// <summary>
    /// In battery mode the transient columns hold discharge figures (capacity, time, deviation), so
    /// their headers are replaced rather than hidden.
    /// </summary>
    public string TransientUHeader =>
        Aerodrome ? "U пер." :
        Battery ? "Ёмкость, %" : "δU пер., %";
    public string RecoveryUHeader => Battery ? "Отдано, А·ч" : "tU, с";

    public string TransientFHeader =>
        Battery ? "Время, мин" : Aerodrome ? "f пер." :
        Direct ? "I огр., %" : "δf пер., %";

    public string RecoveryFHeader =>
        Battery ? (BatteryPower ? "Откл. P, %" : "Откл. I, %") :
        Direct ? "tзап., с" : "tf, с";
    public string SteadyUHeader =>
        Battery ? "U мин, В" : Aerodrome ? "Uф уст., В" :
        Direct ? "U уст., В" : "δU уст., %";

    public string SteadyFHeader =>
        Battery ? "U в конце, В" : Aerodrome ? "f уст., Гц" :
        Direct ? "δU от уст., %" : "δf / β, %";

    public bool HasEnvelopes => VoltageEnvelope is not null || FrequencyEnvelope is not null;

    /// <summary>
    /// In direct-current mode the second chart plots current, so no frequency envelope applies.
    /// </summary>
    public bool ShowFrequencyEnvelope => !Direct;

    /// <summary>
    /// Does nothing but clear when the norm method has no envelopes. Otherwise it builds each
    /// envelope only if the norms define one for that quantity, from the same generator-reduced
    /// samples, so a missing definition leaves that envelope null.
    /// </summary>
    protected void SetEnvelopes(NormSet norms, IReadOnlyList<TrialSample> samples, double startS,
        IndicatorResult? voltage, IndicatorResult? frequency, string caption)
    {
        if (!HasEnvelopeMethod(norms))
        {
            ClearEnvelopes();
            return;
        }

        var generator = TrialMath.ReduceToGenerator(samples, Line);
        var vEnv = norms.Envelope(EnvelopeQuantity.Voltage);
        VoltageEnvelope = vEnv is null ? null : TrialPresenter.Envelope(vEnv, generator, startS, voltage, caption, Direct);
        var fEnv = norms.Envelope(EnvelopeQuantity.Frequency);
        FrequencyEnvelope = fEnv is null ? null : TrialPresenter.Envelope(fEnv, generator, startS, frequency, caption);
    }

    /// <summary>
    /// The ГОСТ Р 54073 method always has envelopes. The direct-current method has them only when
    /// the norms define a voltage envelope.
    /// </summary>
    protected static bool HasEnvelopeMethod(NormSet norms) =>
        norms.Method == TransientMethod.Gost54073 ||
        (norms.Method == TransientMethod.DirectCurrent && norms.Envelope(EnvelopeQuantity.Voltage) is not null);

    protected void ClearEnvelopes()
    {
        VoltageEnvelope = null;
        FrequencyEnvelope = null;
    }

    /// <summary>
    /// Picks the first transient whose start lies in the inclusive range fromS..toS and pairs it
    /// with the voltage and frequency indicators at the same position among indicators of that
    /// kind. For example, with transients at 3 s and 12 s and a range of 10..20, index 1 selects
    /// the second transient-voltage indicator. A null result or no match gives three nulls, and a
    /// missing indicator at that position gives null.
    /// </summary>
    protected static (TransientStats? Stats, IndicatorResult? Voltage, IndicatorResult? Frequency) EnvelopeTransient(
        TrialStepResult? result, double fromS, double toS)
    {
        if (result == null) return (null, null, null);
        var index = result.Transients.FindIndex(stats => stats.StartS >= fromS && stats.StartS <= toS);
        if (index < 0) return (null, null, null);
        return (result.Transients[index],
            result.Indicators.Where(item => item.Indicator == TrialIndicator.TransientVoltage).ElementAtOrDefault(index),
            result.Indicators.Where(item => item.Indicator == TrialIndicator.TransientFrequency).ElementAtOrDefault(index));
    }

    public virtual bool ResultsFirst => false;
    /// <summary>
    /// Skipped for aerodrome units. Marks are rebuilt only when the total transient count across
    /// all results differs from marksFor, so repeated calls with the same count reuse the existing
    /// marks.
    /// </summary>
    protected void SetMarks(IReadOnlyList<TrialStepResult> results, DateTime started)
    {
        if (Aerodrome) return;
        var transients = results.SelectMany(result => result.Transients).ToList();
        if (transients.Count == marksFor) return;
        marksFor = transients.Count;
        (VoltageMarks, FrequencyMarks) = TrialPresenter.Marks(transients, started);
    }

    /// <summary>
    /// Derived screens that can follow live data override this. Such a screen shows a paused state
    /// when not live; the others offer a view reset instead.
    /// </summary>
    public virtual bool CanFollow => false;
    public bool IsPaused => CanFollow && !IsLive;

    public bool CanResetView => !CanFollow && !IsLive;
    protected virtual void ChartOptionChanged()
    {
    }

    /// <summary>
    /// Going live before the hook runs lets ChartOptionChanged redraw with the window following the
    /// data.
    /// </summary>
    partial void OnSelectedChartOptionChanged(TrialOption? value)
    {
        IsLive = true;
        ChartOptionChanged();
    }

    /// <summary>Вызывается из самого графика, когда оператор двигает окно пальцем.</summary>
    [RelayCommand]
    private void UserViewChanged() => IsLive = false;

    [RelayCommand]
    private void GoLive()
    {
        IsLive = true;
        ChartOptionChanged();
    }

    public bool HasSelectedResult => SelectedResult != null;
    public bool HasOutcome => OutcomeText.Length > 0;

    partial void OnOutcomeTextChanged(string value) => OnPropertyChanged(nameof(HasOutcome));

    protected virtual void SelectedResultChanged(TrialResultRow? value)
    {
    }

    partial void OnSelectedResultChanged(TrialResultRow? value) => SelectedResultChanged(value);

    /// <summary>
    /// The selection is kept by Number across refreshes. If that number is gone, the last row is
    /// selected, and if nothing was selected before, nothing is selected after. For example, with
    /// row 3 selected and new rows 1 and 2, row 2 becomes selected; empty rows give null.
    /// </summary>
    protected void SetResults(IReadOnlyList<TrialResultRow> rows)
    {
        var selected = SelectedResult?.Number;
        Results.Clear();
        foreach (var row in rows) Results.Add(row);
        SelectedResult = Results.FirstOrDefault(row => row.Number == selected) ?? (selected == null ? null : Results.LastOrDefault());
    }

    /// <summary>
    /// Equal sequences are skipped, so a refresh with the same items does not reset the bound list
    /// and its scroll or selection.
    /// </summary>
    protected void SetSteps(IReadOnlyList<TrialStepItem> items)
    {
        if (Steps.SequenceEqual(items)) return;
        Steps.Clear();
        foreach (var item in items) Steps.Add(item);
    }

    /// <summary>
    /// Builds the voltage, second (frequency or current) and power series from the reduced samples.
    /// A norm limit line is drawn only when Near finds it close to the plotted values; otherwise it
    /// is listed in NormNote. The setpoint goes on the current chart in direct-current mode and on
    /// the power chart in all other modes.
    /// </summary>
    protected void SetCharts(IReadOnlyList<TrialSample> samples, DateTime started, DateTime start, DateTime end,
        (double? Voltage, double? Frequency) limits, IReadOnlyList<ChartPoint> setpoint, DateTime? limitsFrom = null)
    {
        var (voltagePoints, frequencyPoints, powerPoints) = TrialPresenter.Points(
            TrialMath.ReduceToGenerator(samples, Line), started, Aerodrome, Direct);

        var hidden = new List<string>();
        // Limit lines start at limitsFrom only when it falls before end; a later or missing value
        // starts them at start.
        var normsFrom = limitsFrom is { } from && from < end ? from : start;
        var voltage = new List<ChartSeries>
        {
            new()
            {
                Title = Aerodrome ? "U ф" : Line is { IsValid: true } ? "U на выводах" : "U", Unit = "В", Color = TrialPresenter.VoltageColor,
                Points = voltagePoints, MinimumValueSpan = Direct ? 2 : ChartScale.MinimumSpan("В"),
            },
        };
        if (limits.Voltage is { } uLimit)
        {
            // Direct-current voltages are shown with two decimals, the others with one.
            var digits = Direct ? 2 : 1;
            if (Near(voltagePoints, uLimit)) voltage.Add(TrialPresenter.Level(
                $"граница нормы U {TrialText.Number(uLimit, digits)} В", "В", TrialPresenter.NormColor, uLimit, normsFrom, end));
            else hidden.Add($"U {TrialText.Number(uLimit, digits)} В");
        }

        if (Battery && BatteryEndVoltage > 0)
            voltage.Add(TrialPresenter.Level($"конечное U {TrialText.Number(BatteryEndVoltage, 2)} В", "В",
                TrialPresenter.NormColor, BatteryEndVoltage, start, end));

        string seriesTitle, seriesUnit;
        if (Direct) { seriesTitle = "I"; seriesUnit = "А"; }
        else { seriesTitle = "f"; seriesUnit = "Гц"; }
        var frequency = new List<ChartSeries>();
        // In current mode the setpoint is in amperes, so it shares the current chart as a step
        // line.
        if (Direct && !BatteryPower && setpoint is { Count: > 0 })
            frequency.Add(new ChartSeries { Title = "задано", Unit = "А", Color = TrialPresenter.SetpointColor, Points = setpoint, IsStep = true });
        frequency.Add(new ChartSeries
        {
            Title = seriesTitle, Unit = seriesUnit, Color = TrialPresenter.FrequencyColor, Points = frequencyPoints,
            MinimumValueSpan = ChartScale.MinimumSpan(seriesUnit),
        });
        if (limits.Frequency is { } fLimit)
        {
            if (Near(frequencyPoints, fLimit)) frequency.Add(TrialPresenter.Level(
                $"граница нормы f {TrialText.Number(fLimit, 2)} Гц", "Гц", TrialPresenter.NormColor, fLimit, normsFrom, end));
            else hidden.Add($"f {TrialText.Number(fLimit, 2)} Гц");
        }

        var power = new List<ChartSeries>();
        // Power-controlled modes, including battery power discharge, show the setpoint in kW on
        // the power chart.
        if ((!Direct || BatteryPower) && setpoint is { Count: > 0 })
            power.Add(new ChartSeries
            {
                Title = "задано", Unit = "кВт", Color = TrialPresenter.SetpointColor, Points = setpoint,
                IsStep = true,
            });
        power.Add(new ChartSeries
        {
            Title = "P", Unit = "кВт", Color = TrialPresenter.PowerColor, Points = powerPoints,
            MinimumValueSpan = ChartScale.MinimumSpan("кВт"),
        });

        VoltageSeries = voltage;
        FrequencySeries = frequency;
        PowerSeries = power;
        NormNote = hidden.Count == 0 ? string.Empty
            : "Граница нормы далеко от значений, на графике не показана: " + string.Join(", ", hidden) + ".";
        // While paused, the user's window is left as it is and only the data changes.
        if (!IsLive) return;
        ViewStart = start;
        ViewEnd = end;
    }

    /// <summary>
    /// Treats a limit as near when it lies within two bands of the data range, where band is the
    /// range width or at least 1 % of the maximum. For example, points from 220 to 230 give band 10
    /// and accept 200..250; a flat 230 gives band 2.3 and accepts 225.4..234.6. With no finite
    /// points it returns true, so the limit is still drawn.
    /// </summary>
    private static bool Near(IReadOnlyList<ChartPoint> points, double limit)
    {
        var low = double.PositiveInfinity;
        var high = double.NegativeInfinity;
        foreach (var point in points)
        {
            if (double.IsFinite(point.Min)) low = Math.Min(low, point.Min);
            if (double.IsFinite(point.Max)) high = Math.Max(high, point.Max);
        }
        if (!double.IsFinite(low) || !double.IsFinite(high)) return true;
        var band = Math.Max(high - low, Math.Abs(high) * 0.01);
        return limit >= low - 2 * band && limit <= high + 2 * band;
    }

    /// <summary>
    /// Builds the one-line unit caption. The serial number is appended only when it is not blank.
    /// Aerodrome units with a positive power factor show apparent power, for example 60 kW / 0.8 =
    /// 75 kVA. Any other non-battery, non-DC unit shows active kW.
    /// </summary>
    protected static string DescribeUnit(TrialDescription description)
    {
        var passport = description.Passport;
        var name = string.IsNullOrWhiteSpace(passport.SerialNumber)
            ? passport.Name : passport.Name + " № " + passport.SerialNumber;
        var stats = passport.IsBattery
            ? $"{passport.CellCount} × {TrialText.Number(passport.CellVoltageV, 2)} В · " +
              $"{TrialText.CapacityCaption(passport.DischargeHours)} {TrialText.Number(passport.RatedCapacityAh, 1)} А·ч · " +
              $"конечное {TrialText.Number(passport.EndVoltageV, 2)} В"
            : passport.IsDcSource ? TrialText.Number(passport.RatedVoltageV, 2) + " В · I ном " + TrialText.Number(passport.RatedCurrentA, 1) + " А"
            : passport.IsAerodrome && passport.RatedPowerFactor > 0
                ? $"{TrialText.Number(passport.RatedPowerKw / passport.RatedPowerFactor, 1)} кВА · " +
                  $"{passport.VoltageCaption}, {TrialText.Number(passport.RatedFrequencyHz, 3)} Гц"
                : TrialText.Number(passport.RatedPowerKw, 1) + " кВт";
        return $"{name} · {stats} · группа «{description.GroupName}» · протокол № {description.ProtocolNumber}";
    }
}
