/*
 * Shows one-second measurement values for a group's meters: for alternating current either the
 * group total or one chosen meter, and for direct current per-meter cards plus group totals. The
 * constructor builds the source list, restores the saved source choice, creates one cell per shown
 * quantity and then calls Refresh. Refresh is gated by the digits clock unless forced, and it
 * fills the cells and status fields from one meter's reading or from the group's computed state. A
 * change of the thousands unit flag or of the selected source resets every cell and forces a
 * refresh, and a newly selected source is also written to the settings store under the group id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Presentation;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Groups;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>Панель «Измерения»: значения за секунду по группе или по отдельному измерителю.</summary>
public sealed partial class MeasurementsPanelViewModel : PanelViewModel
{
    /// <summary>Ключ строки суммы в списке источников.</summary>
    public const string SumKey = "sum";

    private readonly GroupController group;
    private readonly UiSettingsStore store;
    private readonly Func<double> powerScale;
    /// <summary>Решает, пора ли обновлять показания панели.</summary>
    private readonly DigitsClock digits = new();

    /// <param name="group">Группа, к которой относятся измерители.</param>
    /// <param name="powerScale">Множитель отображения мощности.</param>
    public MeasurementsPanelViewModel(GroupController group, UiSettingsStore store, GroupUnits units, Func<double> powerScale)
        : base($"group:{group.Id}:measurements", $"{group.Name} — измерения")
    {
        this.group = group;
        this.store = store;
        this.powerScale = powerScale;
        Units = units;
        units.PropertyChanged += (_, e) =>
        {
            // Only the thousands flag triggers a reset. Other unit property changes show up on the
            // next scheduled refresh.
            if (e.PropertyName == nameof(GroupUnits.Thousands)) Restart();
        };

        List<MeasurementSourceOption> sources = [];
        if (group.Measurement.Meters.Count > 0)
        {
            // Whenever at least one meter exists, the first entry is the group-level source with a
            // null meter. With a single meter it is labelled as the group's meter, because the
            // total equals that meter.
            sources.Add(new MeasurementSourceOption(SumKey,
                group.Measurement.Meters.Count > 1 ? "Сумма по группе" : "Измеритель группы", null));
        }
        // Individual entries are added only for two or more meters. For example, 3 meters give 4
        // sources (sum plus 3), 1 meter gives 1, and 0 meters give an empty list.
        sources.AddRange(group.Measurement.Meters.Count > 1
            ? group.Measurement.Meters.Select(meter => new MeasurementSourceOption(meter.Key, meter.Title, meter))
            : []);
        Sources = sources;

        // A missing saved key, or one whose meter is no longer in the list, falls back to the
        // first source. The fallback is null when there are no sources. The backing field is
        // assigned directly, so OnSelectedSourceChanged does not run here: nothing is written back
        // and Restart is not called before the cells exist.
        store.Settings.MeasurementSources.TryGetValue(group.Id, out string? saved);
        selectedSource = Sources.FirstOrDefault(source => source.Key == saved) ?? Sources.FirstOrDefault();

        Voltages = [new MeasurementCell(Quantity.Ua), new MeasurementCell(Quantity.Ub), new MeasurementCell(Quantity.Uc),
            new MeasurementCell(Quantity.Uab), new MeasurementCell(Quantity.Ubc), new MeasurementCell(Quantity.Uca)];
        Currents = [new MeasurementCell(Quantity.Ia), new MeasurementCell(Quantity.Ib), new MeasurementCell(Quantity.Ic)];
        Powers = [new MeasurementCell(Quantity.P), new MeasurementCell(Quantity.Q), new MeasurementCell(Quantity.S),
            new MeasurementCell(Quantity.F), new MeasurementCell(Quantity.PF)];
        // THD блоком: напряжения отдельно, токи отдельно
        Thd = MeterQuantities.Thd.Select(quantity => new MeasurementCell(quantity)).ToArray();
        // The voltage THD block is picked by quantity. ThdCurrents takes every remaining THD cell.
        ThdVoltages = Thd.Where(cell => cell.Quantity is Quantity.ThdUa or Quantity.ThdUb or Quantity.ThdUc).ToArray();
        ThdCurrents = Thd.Except(ThdVoltages).ToArray();

        // Cards are built only for direct current. For alternating current the list is empty, so
        // Restart's card loop does nothing.
        DcMeters = IsDirectCurrent
            ? group.Measurement.Meters.Select(meter => new DcMeterCardViewModel(meter, units)).ToArray()
            : [];
        // Restart and RefreshDirectCurrent rely on this order: index 0 is voltage, 1 is current
        // and 2 is power.
        DcTotal = [new MeasurementCell(Quantity.Udc), new MeasurementCell(Quantity.Idc), new MeasurementCell(Quantity.P)];
        Refresh();
    }

    public GroupUnits Units { get; }

    /// <summary>Источники показаний: сумма по группе и отдельные измерители.</summary>
    public IReadOnlyList<MeasurementSourceOption> Sources { get; }

    /// <summary>
    /// For direct current each meter already has its own card, so the selector is hidden even with
    /// several meters.
    /// </summary>
    public bool ShowSelector => Sources.Count > 1 && IsAlternating;
    public bool HasMeters => Sources.Count > 0;

    /// <summary>Сеть группы — постоянный ток; иначе переменный.</summary>
    public bool IsDirectCurrent => group.Measurement.IsDirectCurrent;
    public bool IsAlternating => !IsDirectCurrent;
    public bool ShowAlternating => HasMeters && IsAlternating;

    /// <summary>Карточки измерителей постоянного тока; для переменного тока — пусто.</summary>
    public IReadOnlyList<DcMeterCardViewModel> DcMeters { get; }

    /// <summary>Итоги по группе — напряжение, ток, мощность.</summary>
    public IReadOnlyList<MeasurementCell> DcTotal { get; }
    /// <summary>Итоговый блок — только при нескольких измерителях: один измеритель дублировал бы свои же показания.</summary>
    public bool ShowDcTotal => DcMeters.Count > 1;

    /// <summary>
    /// The footer describes how the sum is formed in each mode. The THD sentence is appended only
    /// when some meter reports THD.
    /// </summary>
    public string FooterText => !IsDirectCurrent
        ? "Значения усреднены за 1 с. В режиме суммы складываются токи и мощности, напряжения и частота берутся с опорного измерителя."
          + (group.Measurement.Meters.Any(meter => meter.Meter.HasThd)
              ? " THD — блок THD измерителя (у измерителей, которые его передают); в сумме по группе — с опорного."
              : string.Empty)
        : "Щ01П: U — вольтметр, I — сумма показаний амперметров, P — мощность, которую считает ПЛК (U·I). Без связи " +
          "с прибором его значения и мощность не показываются; связь — по битам аварий. В сумме по группе складываются " +
          "токи и мощности, напряжение берётся с опорного комплекта.";

    public string ModeText => MeasurementModes.ToText(group.Measurement.Mode);

    public IReadOnlyList<MeasurementCell> Voltages { get; }
    public IReadOnlyList<MeasurementCell> Currents { get; }
    public IReadOnlyList<MeasurementCell> Powers { get; }
    /// <summary>Блок THD измерителя — показания U1…U3 и I1…I3.</summary>
    public IReadOnlyList<MeasurementCell> Thd { get; }
    public IReadOnlyList<MeasurementCell> ThdVoltages { get; }
    public IReadOnlyList<MeasurementCell> ThdCurrents { get; }

    /// <summary>Сбрасывает отображённые числа и сразу обновляет панель — при смене единиц или источника.</summary>
    private void Restart()
    {
        // Every cell is covered, including the direct-current card values, so no cell keeps number
        // state from the previous units or source.
        foreach (MeasurementCell cell in Voltages.Concat(Currents).Concat(Powers).Concat(Thd).Concat(DcTotal)
            .Concat(DcMeters.SelectMany(card => card.Values)))
        {
            cell.Number.Reset();
        }
        Refresh(force: true);
    }

    /// <summary>Обновляет значения, когда подошло время или обновление принудительное.</summary>
    public void Refresh(bool force = false)
    {
        // Unforced calls return early when the clock says it is not yet time. Restart passes force
        // so that a change shows at once.
        if (!digits.Due(force))
        {
            return;
        }
        // With no meters only the status fields change, and the cells keep whatever they last
        // showed.
        if (!HasMeters)
        {
            HasData = false;
            Warning = "Группе не назначены измерители. Назначение выполняется в «Настройки → Группы и профили».";
            WarningTone = Tone.Info;
            return;
        }

        // Постоянный ток показывается своими карточками и итогами
        if (IsDirectCurrent)
        {
            RefreshDirectCurrent();
            return;
        }

        PowerValues sec1;
        PhaseOrder phase;
        string wiring;
        // This is the single-meter path. HasData requires both no unavailability reason and a
        // present reading.
        if (SelectedSource?.Meter is { } meter)
        {
            DeviceRuntimeState state = meter.Device.State;
            string? unavailable = meter.UnavailabilityOf(state);
            MeterReading? reading = meter.ReadingOf(state);
            HasData = unavailable is null && reading is not null;
            sec1 = reading?.Sec1 ?? PowerValues.Empty;
            phase = reading?.PhaseOrder ?? PhaseOrder.None;
            wiring = reading?.WiringText ?? "—";
            SourceText = meter.Title;
            Warning = unavailable is null ? string.Empty : $"Измеритель «{meter.Meter.Name}» недоступен: {unavailable}.";
            // The tone is always Danger here. When the meter is available the warning text is
            // empty, so the tone has no visible effect.
            WarningTone = Tone.Danger;
            if (!HasData)
            {
                // нет связи — значения не показываются
                sec1 = PowerValues.Empty;
            }
            ShowThd = meter.Meter.HasThd;
            ThdCaption = string.Empty;
        }
        else
        {
            // This is the group-level path. Tone is Warning while some data is still present and
            // Danger when there is none.
            MeasurementState state = group.Measurement.Compute();
            HasData = state.HasData;
            sec1 = state.Sec1;
            phase = state.PhaseOrder;
            wiring = state.WiringText;
            SourceText = state.SourceText;
            Warning = state.Warning ?? string.Empty;
            WarningTone = state.HasData ? Tone.Warning : Tone.Danger;
            ShowThd = group.Measurement.Meters.Any(item => item.Meter.HasThd);
            // With at most one meter no caption is shown. Otherwise the caption names the
            // reference meter and says whether it supplies THD. With no reference the caption is
            // empty.
            ThdCaption = group.Measurement.Meters.Count <= 1
                ? string.Empty
                : state.Reference is { Meter.HasThd: true } reference
                    ? $"По опорному измерителю «{reference.Meter.Name}»."
                    : state.Reference is { } blind ? $"Опорный измеритель «{blind.Meter.Name}» не передаёт THD." : string.Empty;
        }

        // The scale is read once per refresh, so P, Q and S all use the same factor.
        double scale = powerScale();
        foreach (MeasurementCell cell in Voltages.Concat(Currents))
        {
            cell.Show(sec1[cell.Quantity], Units);
        }
        foreach (MeasurementCell cell in Powers)
        {
            double? value = sec1[cell.Quantity];
            if (cell.Quantity == Quantity.PF)
            {
                // The power factor cell gets a mark derived from the value together with the signs
                // of P and Q. The mark is empty when no kind is determined.
                cell.Show(value, Units, null, Fmt.PowerFactorKind(value, sec1.P, sec1.Q)?.ToMark() ?? string.Empty);
            }
            else
            {
                // Only P, Q and S are scaled. Frequency passes null and is shown unscaled.
                cell.Show(value, Units, cell.Quantity is Quantity.P or Quantity.Q or Quantity.S ? scale : null);
            }
        }
        // Hidden THD cells are not updated, so they keep their earlier values until ShowThd turns
        // on.
        if (ShowThd)
        {
            foreach (MeasurementCell cell in Thd)
            {
                cell.Show(sec1[cell.Quantity], Units);
            }
        }

        (PhaseText, PhaseTone) = GroupLooks.PhaseOrder(phase, HasData);
        // The wiring caption is shown only with data.
        WiringText = HasData ? WiringCaption(wiring) : "—";
    }

    private void RefreshDirectCurrent()
    {
        MeasurementState state = group.Measurement.Compute();
        HasData = state.HasData;
        // A source description is shown only when there are several direct-current meters to sum.
        SourceText = DcMeters.Count > 1 ? state.SourceText : string.Empty;
        Warning = state.Warning ?? string.Empty;
        WarningTone = state.HasData ? Tone.Warning : Tone.Danger;

        double scale = powerScale();
        foreach (DcMeterCardViewModel card in DcMeters)
        {
            // Each card refreshes itself with the same power scale as the totals.
            card.Refresh(scale);
        }
        PowerValues sec1 = state.Sec1;
        // The voltage total also receives the group's nominal voltage as an extra argument.
        DcTotal[0].Show(sec1[Quantity.Udc], Units, group.Measurement.NominalVoltage);
        DcTotal[1].Show(sec1[Quantity.Idc], Units);
        DcTotal[2].Show(sec1.P, Units, scale);
    }

    /// <summary>
    /// The key is trimmed and upper-cased, so " 4ln3 " maps like "4LN3". Unknown codes return the
    /// input unchanged, untrimmed.
    /// </summary>
    internal static string WiringCaption(string wiring) => wiring.Trim().ToUpperInvariant() switch
    {
        "4LN3" => "звезда с нулём (4LN3)",
        "4LL3" => "звезда с нулём, линейные напряжения (4LL3)",
        "3OP2" => "открытый треугольник, 2 ТТ (3OP2)",
        "3OP3" => "открытый треугольник, 3 ТТ (3OP3)",
        "3DIR2" => "трёхпроводная, прямое включение (3DIR2)",
        _ => wiring
    };

    /// <summary>
    /// The generated property calls OnSelectedSourceChanged when it is set. The constructor
    /// bypasses this by writing the field.
    /// </summary>
    [ObservableProperty] private MeasurementSourceOption? selectedSource;
    [ObservableProperty] private bool hasData;
    [ObservableProperty] private bool showThd;
    [ObservableProperty] private string phaseText = "—";
    [ObservableProperty] private Tone phaseTone = Tone.Neutral;
    [ObservableProperty] private string wiringText = "—";
    [ObservableProperty] private string sourceText = string.Empty;
    [ObservableProperty] private string warning = string.Empty;
    [ObservableProperty] private Tone warningTone = Tone.Warning;
    [ObservableProperty] private string thdCaption = string.Empty;

    partial void OnSelectedSourceChanged(MeasurementSourceOption? value)
    {
        // выбор запоминается и переживает перезапуск — так оператор не выбирает одно и то же каждый раз
        if (value is null)
        {
            return;
        }
        // The choice is stored per group id, overwriting any earlier choice for that group.
        store.Settings.MeasurementSources[group.Id] = value.Key;
        // Restart resets all cells and forces a refresh, so values from the new source appear at
        // once and are not mixed with the old ones.
        Restart();
    }
}
