using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// <para>
/// A generator's paper passport, seen as a still-empty loading program (`mivonia_methodology.md` §1.6
/// and variants 1.7, 1.7a): the inputs that belong to the generator and its line, with the choice
/// of standard deliberately left open — one passport feeds every run afterwards. The correction
/// provisions repeat the operator's power panel on purpose: the values the engine will use are
/// seen where they are given.
/// </para>
/// </summary>
public sealed partial class PassportEditorViewModel : ObservableObject
{
    /// <summary>What is tested: a generator set, an aerodrome power unit, a direct-current
    /// source or a battery.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAerodrome), nameof(IsGenset), nameof(IsDcSource), nameof(IsBattery), nameof(IsDirectSource), nameof(HasStepLimits), nameof(LineTitle), nameof(LineDescription), nameof(LineCheck), nameof(LoadDescription), nameof(CablesLabel), nameof(LengthLabel))]
    private TrialOption selectedObjectKind = null!;

    /// <summary>Whether <see cref="LoadBattery"/> is filling in the battery fields: then no
    /// typical value must overwrite what the passport carries.</summary>
    private bool loadingBattery;

    /// <summary>What the transition rules and the temperature correction are written from: a VRLA
    /// block of AGM or gel type (ГОСТ 53165 / МЭК 60896-11; methodology §1.4.4), a flooded
    /// lead-acid battery (ГОСТ 31267 / МЭК 60896-21; methodology §1.4.4a), a nickel-cadmium
    /// battery (ГОСТ Р МЭК 60623) or a Li-Ion battery (ГОСТ Р 58829 / ГОСТ Р МЭК 62620;
    /// methodology §1.4.4b).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CorrectsTemperature), nameof(TemperatureText), nameof(EndCellVoltageHint), nameof(ShowCorrection), nameof(ShowReferenceTemperature), nameof(IsRd))]
    private TrialOption selectedBatteryKind = null!;

    /// <summary>The temperature correction of the battery's capacity (the VRLA kind only): РД 34.50.502
    /// 4.5.8 or none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemperatureText), nameof(ShowReferenceTemperature), nameof(IsRd))]
    private TrialOption selectedCorrection = null!;

    /// <summary>The temperature the capacity is brought to: 0, 20, 25 or 30 °C (methodology §1.4.4).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TemperatureText))]
    private TrialOption selectedReferenceTemperature = null!;

    /// <summary>The discharge regime of the battery: a constant current (C ном / t режима) or a
    /// constant power per cell by the manufacturer's table (methodology §1.4.4b).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConstantPower), nameof(BatteryText), nameof(HoursLabel), nameof(AutonomyLoadLabel))]
    private TrialOption selectedDischargeMode = null!;

    /// <summary>What an aerodrome unit's source is — a diesel unit (АПА) or a static converter
    /// 50 → 400 Гц (ГОСТ Р 54073-2021, 6.9).</summary>
    [ObservableProperty]
    private TrialOption selectedAerodromeKind = null!;

    /// <summary>The nominal voltage the source is adjusted to (115/200 or 230/400 В).</summary>
    [ObservableProperty]
    private TrialOption selectedAerodromeVoltage = null!;

    /// <summary>What a direct-current source is — a ground power unit, a converter, a charger or
    /// a generator (methodology §1.6; ГОСТ Р 54074-2010, 5.3).</summary>
    [ObservableProperty]
    private TrialOption selectedDcKind = null!;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReciprocating))]
    private TrialOption selectedDrive = null!;
    [ObservableProperty]
    private TrialOption selectedDuty = null!;
    [ObservableProperty]
    private TrialOption selectedNormSet = null!;
    [ObservableProperty]
    private bool hasLine;
    [ObservableProperty]
    private TrialOption selectedMaterial = null!;

    public PassportEditorViewModel(IEnumerable<NormSet> normSets)
    {
        // Option Ids are enum member names. Load matches them with ToString() and ToPassport reads
        // them back with Enum.Parse, so renaming a member changes the stored mapping.
        ObjectKinds =
        [
            new TrialOption(nameof(TrialObjectKind.Genset), TrialObjectKinds.Caption(TrialObjectKind.Genset)),
            new TrialOption(nameof(TrialObjectKind.Aerodrome), TrialObjectKinds.Caption(TrialObjectKind.Aerodrome)),
            new TrialOption(nameof(TrialObjectKind.DcSource), TrialObjectKinds.Caption(TrialObjectKind.DcSource)),
            new TrialOption(nameof(TrialObjectKind.Battery), TrialObjectKinds.Caption(TrialObjectKind.Battery)),
        ];
        // The backing fields are set directly, so no change handler runs during construction. In
        // particular the battery fields keep their initializers ("12", "2", "10", "1,8") rather
        // than the defaults of the first kind.
        selectedObjectKind = ObjectKinds[0];
        BatteryKindOptions = BatteryKinds.All
            .Select(kind => new TrialOption(kind.ToString(), BatteryKinds.Caption(kind))).ToArray();
        selectedBatteryKind = BatteryKindOptions[0];
        CorrectionOptions = new[] { BatteryCorrection.Iec, BatteryCorrection.Rd34 }
            .Select(method => new TrialOption(method.ToString(), BatteryKinds.CorrectionCaption(method)))
            .ToArray();
        selectedCorrection = CorrectionOptions[0];
        // Ids are formatted with TrialText.Number(value, 3). The lookups in
        // OnSelectedBatteryKindChanged and LoadBattery format the same way so that they match.
        ReferenceTemperatures = GensetPassport.ReferenceTemperatures
            .Select(value => new TrialOption(TrialText.Number(value, 3), $"{TrialText.Number(value, 3)} °C"))
            .ToArray();
        selectedReferenceTemperature = ReferenceTemperatures[0];
        DischargeModeOptions =
        [
            new TrialOption(nameof(DischargeMode.ConstantCurrent), "постоянным током (C ном / t режима)"),
            new TrialOption(nameof(DischargeMode.ConstantPower), "постоянной мощностью (Вт на элемент по таблице изготовителя)"),
        ];
        selectedDischargeMode = DischargeModeOptions[0];
        AerodromeKinds =
        [
            new TrialOption(nameof(AerodromeSourceKind.DieselUnit), "дизельный агрегат (АПА)"),
            new TrialOption(nameof(AerodromeSourceKind.StaticConverter), "статический преобразователь 50 → 400 Гц"),
        ];
        selectedAerodromeKind = AerodromeKinds[0];
        DcKinds =
        [
            new TrialOption(nameof(DcSourceKind.GroundPowerUnit), DcSourceKinds.Caption(DcSourceKind.GroundPowerUnit)),
            new TrialOption(nameof(DcSourceKind.Converter), DcSourceKinds.Caption(DcSourceKind.Converter)),
            new TrialOption(nameof(DcSourceKind.Charger), DcSourceKinds.Caption(DcSourceKind.Charger)),
            new TrialOption(nameof(DcSourceKind.Generator), DcSourceKinds.Caption(DcSourceKind.Generator)),
        ];
        selectedDcKind = DcKinds[0];
        AerodromeVoltages =
        [
            new TrialOption("200", "115/200 В"),
            new TrialOption("400", "230/400 В"),
        ];
        selectedAerodromeVoltage = AerodromeVoltages[0];
        Drives =
        [
            new TrialOption(nameof(DriveKind.Diesel), "дизельный"),
            new TrialOption(nameof(DriveKind.GasPiston), "газопоршневой"),
            new TrialOption(nameof(DriveKind.GasTurbine), "газотурбинный (ГТУ)"),
        ];
        selectedDrive = Drives[0];
        Duties =
        [
            new TrialOption(nameof(PowerDuty.Prime), "основная"),
            new TrialOption(nameof(PowerDuty.Standby), "резервная"),
            new TrialOption(nameof(PowerDuty.Emergency), "аварийная"),
        ];
        selectedDuty = Duties[0];
        Materials =
        [
            new TrialOption(nameof(CableMaterial.Copper), "медь"),
            new TrialOption(nameof(CableMaterial.Aluminium), "алюминий"),
        ];
        selectedMaterial = Materials[0];
        // The first entry has an empty Id and means "no norm set". ToPassport stores it as null,
        // and Load falls back to it when the passport's set is not in the list.
        var choices = new List<TrialOption> { new(string.Empty, "— не задан —") };
        choices.AddRange(normSets.Select(set => new TrialOption(set.Id, set.Name)));
        NormSets = choices;
        selectedNormSet = NormSets[0];
        Engine = new UnitInfoEditor("Двигатель");
        Generator = new UnitInfoEditor("Генератор");
        SpeedGovernor = new UnitInfoEditor("Регулятор частоты вращения");
        VoltageRegulator = new UnitInfoEditor("Регулятор напряжения");
        // The correction editor starts with the defaults for a diesel drive, matching Drives[0]
        // selected above.
        Correction.Load(null, DriveKind.Diesel);
    }

    /// <summary>
    /// The rated voltage is compared as text, so "400" and "400,0" are different values here. When
    /// switching to a DC source, any value that does not parse, is above 1000 V or is a listed AC
    /// voltage becomes "28,5". When switching back, a listed DC voltage becomes "400"; anything
    /// else typed by hand is kept.
    /// </summary>
    partial void OnSelectedObjectKindChanged(TrialOption value)
    {
        bool src = value.Id == nameof(TrialObjectKind.DcSource);
        bool parsed = Fmt.TryParseNumber(RatedVoltage, out double volt);
        if (src)
        {
            if (!parsed || volt > 1000 || Voltages.Contains(RatedVoltage))
                RatedVoltage = "28,5";
        }
        else if (parsed && DcVoltages.Contains(RatedVoltage))
            RatedVoltage = "400";
    }

    partial void OnSelectedBatteryKindChanged(TrialOption value)
    {
        // While LoadBattery runs, the passport's values win. Outside it, picking a kind resets the
        // cell voltages, the discharge time and the reference temperature to that kind's typical
        // values.
        if (loadingBattery)
            return;
        var defaults = BatteryKinds.Defaults(Enum.Parse<BatteryKind>(value.Id));
        CellVoltage = TrialText.Number(defaults.CellV, 2);
        EndCellVoltage = TrialText.Number(defaults.EndCellV, 2);
        DischargeHours = TrialText.Number(defaults.Hours, 3);
        // First throws if the kind's typical temperature is not among ReferenceTemperatures. Both
        // sides format the number with TrialText.Number(value, 3), so the Ids match as long as the
        // value is in GensetPassport.ReferenceTemperatures.
        SelectedReferenceTemperature = ReferenceTemperatures.First(option => option.Id == TrialText.Number(defaults.ReferenceC, 3));
    }

    partial void OnSelectedDriveChanged(TrialOption value)
    {
        // A gas turbine has no air charge, so the flag is cleared. ToPassport also forces it to
        // false for this drive.
        if (value.Id == nameof(DriveKind.GasTurbine))
            Turbocharged = false;
        // Default corrections are reloaded for the new drive only while the corrections are
        // switched off. Values the operator has enabled are never replaced by a drive change.
        if (!Correction.IsEnabled)
            Correction.Load(null, Enum.Parse<DriveKind>(value.Id));
    }

    [RelayCommand]
    private void AddStartStage() => StartProfile.Add(new StartStageRow());

    [RelayCommand]
    private void RemoveStartStage(StartStageRow row)
    {
        // A command parameter can arrive as null from the view. In that case nothing is removed.
        if (row != null)
            StartProfile.Remove(row);
    }

    /// <summary>The label of the capacity field: the rated capacity with the discharge time it
    /// is given for.</summary>
    public string RatedCapacityLabel
    {
        get
        {
            bool hours = Fmt.TryParseNumber(DischargeHours, out double hoursValue);
            string caption = hours ? TrialText.CapacityCaption(hoursValue) : "C ном";
            // When no capacity caption can be derived from the time, the label shows the bare C
            // НОМ.
            return caption == "C ном" ? "C НОМ, А·ч *" : $"C НОМ = {caption}, А·ч *";
        }
    }

    public IReadOnlyList<TrialOption> BatteryKindOptions { get; }
    public IReadOnlyList<TrialOption> CorrectionOptions { get; }
    public IReadOnlyList<TrialOption> ReferenceTemperatures { get; }
    public IReadOnlyList<TrialOption> DischargeModeOptions { get; }

    public bool IsBattery => SelectedObjectKind.Id == nameof(TrialObjectKind.Battery);

    /// <summary>Whether the object loads its power source directly, without a line and a
    /// generator between them — a direct-current source and a battery: the nominal current is
    /// given directly, and there are no step limits, regulator ranges or corrections.</summary>
    public bool IsDirectSource => IsDcSource || IsBattery;

    /// <summary>Whether the object is described by the start current of the transition rules
    /// (ГОСТ Р 54074 5.3.1): an aerodrome unit and a generator — not a battery, whose operating
    /// points are given by the manufacturer's table.</summary>
    public bool HasStepLimits => !IsBattery;

    /// <summary>Whether the battery discharges at a constant power by the manufacturer's table
    /// (ГОСТ Р 58829 5.3.2 switch 2).</summary>
    public bool IsConstantPower => SelectedDischargeMode.Id == nameof(DischargeMode.ConstantPower);

    /// <summary>The labels of the fields whose unit depends on the discharge regime — a current in
    /// amperes and a time in hours, or a power in kilowatts.</summary>
    public string HoursLabel => IsConstantPower ? "ВРЕМЯ ПО ТАБЛИЦЕ, ч *" : "ВРЕМЯ РЕЖИМА, ч *";
    public string AutonomyLoadLabel => IsConstantPower ? "МОЩНОСТЬ, кВт" : "ТОК, А";

    /// <summary>The nominal battery voltage, the rated capacity and the method of reduction to the
    /// reference temperature for the chosen kind (methodology §1.4.4–§1.4.4b).</summary>
    public string BatteryText
    {
        get
        {
            // Example: 12 cells × 2 V gives 24 V, and the end voltage is 12 × 1,8 = 21,6 V. 100
            // A·h over 10 h gives a regime current of 10 A. At 200 W per cell the regime power is
            // 200 × 12 / 1000 = 2,4 kW.
            bool cells = int.TryParse(CellCount.Trim(), out int n) && n > 0;
            bool cell = Fmt.TryParseNumber(CellVoltage, out double cellV) && cellV > 0;
            if (!cells || !cell)
                return "U ном = число элементов × номинальное напряжение элемента.";
            string text = $"U ном = {n} × {TrialText.Number(cellV, 2)} В = {TrialText.Number(n * cellV, 2)} В";
            if (Fmt.TryParseNumber(EndCellVoltage, out double endV) && endV > 0)
                text += $"; конечное — {TrialText.Number(n * endV, 2)} В";
            if (IsConstantPower)
            {
                if (Fmt.TryParseNumber(PowerPerCell, out double w) && w > 0)
                    text += $"; мощность режима {TrialText.Number(w * n / 1000.0, 2)} кВт ({TrialText.Number(w, 3)} Вт × {n})";
            }
            else if (Fmt.TryParseNumber(RatedCapacity, out double capacity) && capacity > 0
                && Fmt.TryParseNumber(DischargeHours, out double hours) && hours > 0)
            {
                text += $"; ток режима {TrialText.Number(capacity / hours, 2)} А (C ном / t режима)";
            }
            return text + ". Уровни разряда в программах — в % режима.";
        }
    }

    private BatteryKind BatteryKindValue => Enum.Parse<BatteryKind>(SelectedBatteryKind.Id);

    /// <summary>Whether the chosen kind reduces its capacity to a reference temperature: the
    /// flooded lead-acid (ГОСТ 31267 5.6) and the Li-Ion (ГОСТ Р МЭК 62620 5.6.3); the rest —
    /// absent (ГОСТ 53165 5.2) or its own characteristics (ГОСТ Р 58829 6.6).</summary>
    public bool CorrectsTemperature => BatteryKinds.CorrectsTemperature(BatteryKindValue);

    /// <summary>Whether the chosen kind applies РД 34.50.502 4.5.8 (open lead-acid only, as GensetPassport.CorrectionMethod): obsolete and
    /// outside the reference conditions of 20 °C (ГОСТ 53165, clause 7).</summary>
    public bool ShowCorrection => BatteryKindValue == BatteryKind.LeadAcidVented;

    /// <summary>Whether the temperature to which the capacity is brought is chosen: only a
    /// correction that takes it from the table applies one.</summary>
    public bool ShowReferenceTemperature => CorrectsTemperature && !IsRd;

    /// <summary>Whether the VRLA temperature correction is РД 34.50.502 4.5.8 — the capacity is
    /// taken to 20 °C over the mean measured temperature (aerodrome passports of
    /// РД 153-39.4-091-01, Appendix 1.2, Note 2).</summary>
    public bool IsRd => ShowCorrection && SelectedCorrection.Id == nameof(BatteryCorrection.Rd34);

    /// <summary>The transition parameters of the chosen kind and discharge regime — the current
    /// method (methodology §1.4.4) or the constant-power method with the manufacturer's table
    /// (methodology §1.4.4b).</summary>
    public GensetPassport BatteryRules()
    {
        // A discharge time that is missing or not positive falls back to the kind's typical time,
        // so the hint text can still be built mid-entry. РД 34.50.502 always brings the capacity
        // to 20 °C, whatever temperature is selected.
        bool parsed = Fmt.TryParseNumber(DischargeHours, out double hours);
        return new GensetPassport
        {
            Kind = TrialObjectKind.Battery,
            BatteryKind = BatteryKindValue,
            BatteryCorrection = IsRd ? BatteryCorrection.Rd34 : BatteryCorrection.Iec,
            DischargeHours = parsed && hours > 0 ? hours : BatteryKinds.Defaults(BatteryKindValue).Hours,
            ReferenceTemperatureC = IsRd
                ? 20.0
                : double.Parse(SelectedReferenceTemperature.Id, System.Globalization.CultureInfo.CurrentCulture),
        };
    }

    /// <summary>The remark under the capacity field: the method of reduction to the reference
    /// temperature and the temperature the transitions will be computed from.</summary>
    public string TemperatureText
    {
        get
        {
            // This is rebuilt from the current form on every read. A null rule means the kind does
            // not bring capacity to a temperature.
            var rules = BatteryRules();
            var range = BatteryKinds.TemperatureRange(rules);
            string? rule = BatteryMath.CorrectionRule(rules);
            if (rule == null)
                return $"Ёмкость к температуре не приводится: стандарт задаёт разряд при {range.Text} ({range.Source}).";
            return IsRd
                ? $"Ёмкость приводится к 20 °C по средней температуре электролита за разряд (РД 34.50.502-91, 4.5.8) — среднее замеров "
                  + $"в начале, во время разряда (табл. 6: каждые 2 ч при 10-часовом, каждый час при 3-часовом) и в конце: {rule}; "
                  + $"температура — {range.Text}."
                : $"Ёмкость приводится к {SelectedReferenceTemperature.Title} по температуре в начале разряда: {rule}; "
                  + $"температура в начале — {range.Text} ({range.Source}).";
        }
    }

    /// <summary>The conditional gloss in front of the end-of-discharge field: the standard's
    /// recommendation for the chosen kind.</summary>
    public string EndCellVoltageHint => BatteryKindValue switch
    {
        BatteryKind.LeadAcidVrla =>
            "Конечное напряжение разряда на элемент — по данным изготовителя для выбранного режима; по ГОСТ Р МЭК "
            + "60896-21-2013, 6.11.3: 10 ч — 1,80 В, 8 ч — 1,75 В, 3 ч — 1,70 В, 1 ч и 0,25 ч — 1,60 В",
        BatteryKind.NickelCadmium =>
            "Конечное напряжение разряда на элемент — по данным изготовителя; при разряде 0,2·It по ГОСТ Р МЭК 60623-2019, табл. 5 — 1,0 В",
        BatteryKind.LithiumIon =>
            "Конечное напряжение разряда на элемент — заявленное изготовителем (ГОСТ Р МЭК 62620-2016, 6.2)",
        _ => "Конечное напряжение разряда на элемент — по данным изготовителя для выбранного режима; при разряде "
             + "от 10 до 3 ч — 1,80 В (ГОСТ Р МЭК 60896-11-2015, 7.2)",
    };

    public IReadOnlyList<TrialOption> ObjectKinds { get; }
    public IReadOnlyList<TrialOption> AerodromeKinds { get; }
    public IReadOnlyList<TrialOption> AerodromeVoltages { get; }
    public IReadOnlyList<TrialOption> DcKinds { get; }
    public bool IsAerodrome => SelectedObjectKind.Id == nameof(TrialObjectKind.Aerodrome);

    /// <summary>Whether the object is a direct-current source — the nominal point is given by
    /// voltage and current, without a power and without a frequency.</summary>
    public bool IsDcSource => SelectedObjectKind.Id == nameof(TrialObjectKind.DcSource);

    /// <summary>Whether the object is a generator — the corrections apply (§4.5.12–§4.5.14).</summary>
    public bool IsGenset => SelectedObjectKind.Id == nameof(TrialObjectKind.Genset);

    /// <summary>The nominal phase voltage of an aerodrome unit — the nominal point of
    /// ГОСТ Р 54073-2021 (table 7) is set by it and the nominal apparent power.</summary>
    public double AerodromePhaseVoltageV => SelectedAerodromeVoltage.Id == "400" ? 230 : 115;

    /// <summary>The label of the distance field: a direct-current source is tested through a
    /// cable to the load, a generator — through a cable per phase to the busbar.</summary>
    public string LengthLabel => IsDirectSource ? "ДЛИНА В ОДНУ СТОРОНУ, м" : "ДЛИНА, м";

    /// <summary>The labels of the line section: an aerodrome unit is tested through a cable to
    /// the connector (ГОСТ Р 54073-2021, table 14); a generator — through a cable per phase to
    /// the busbar (ГОСТ Р 52776-2007, 5.2).</summary>
    public string LineTitle => IsAerodrome ? "Кабель до разъёма" : IsDirectSource ? "Кабель до нагрузки" : "Линия до нагрузки";
    /// <summary>
    /// The checks run in order: aerodrome, then DC source, then battery, and otherwise a generator
    /// set.
    /// </summary>
    public string LineDescription => IsAerodrome
        ? "Только для протокола: напряжение не приводится — норма ГОСТ Р 54073 задана на разъёме воздушного судна, где и стоит измеритель."
        : IsDcSource
        ? "Только для протокола: напряжение оценивается там, где стоит вольтметр Щ01П (у нагрузки), — норма ГОСТ Р 54073 задана на соединителе внешнего питания."
        : IsBattery
        ? "Вольтметр Щ01П стоит у нагрузки: при токе разряда в кабеле теряется напряжение, и конечное у нагрузки наступает раньше, чем на выводах батареи. С кабелем напряжение приводится к выводам батареи (плюс и минус; длина — в одну сторону)."
        : "Если измерители стоят у нагрузки, а не у генератора, напряжение приводится к выводам генератора по сопротивлению кабеля.";
    public string LineCheck => IsAerodrome
        ? "Указать кабель до разъёма"
        : IsDcSource
        ? "Указать кабель до нагрузки"
        : IsBattery
        ? "Привести напряжение к выводам батареи"
        : "Привести напряжение к выводам генератора";

    /// <summary>The label of the cable count: a direct-current source and a battery are tested
    /// through a two-pole cable (plus and minus), a generator — through a three-phase one.</summary>
    public string CablesLabel => IsDirectSource ? "КАБЕЛЕЙ НА ПОЛЮС" : "КАБЕЛЕЙ НА ФАЗУ";
    /// <summary>The nominal point of a direct-current source for the reports (P ном is not an
    /// entry of it).</summary>
    public string DcPowerText
    {
        // The check !(x > 0) also rejects NaN. Example: 28,5 V × 600 A / 1000 gives 17,1 kW.
        get => !Fmt.TryParseNumber(RatedVoltage, out double voltage) || !Fmt.TryParseNumber(RatedCurrent, out double current)
            || !(voltage > 0) || !(current > 0)
            ? "Уровни нагрузки в программах — в % I ном."
            : $"P ном = U ном · I ном = {TrialText.Number(voltage * current / 1000.0, 2)} кВт; уровни нагрузки в программах — в % I ном.";
    }

    public string LoadDescription => IsDcSource
        ? "Сколько источник принимает за один раз по паспорту, % I ном: больший скачок программа разобьёт на ступени."
        : "Сколько установка принимает за один раз по паспорту: больший скачок программа разобьёт на ступени изготовителя. Ёмкостная нагрузка — только в своих программах.";
    public IReadOnlyList<TrialOption> Drives { get; }
    public IReadOnlyList<TrialOption> Duties { get; }
    public IReadOnlyList<TrialOption> Materials { get; }
    public IReadOnlyList<TrialOption> NormSets { get; }
    public UnitInfoEditor Engine { get; }
    public UnitInfoEditor Generator { get; }
    public UnitInfoEditor SpeedGovernor { get; }
    public UnitInfoEditor VoltageRegulator { get; }
    /// <summary>
    /// A new list is made on each read, always in the same order.
    /// </summary>
    public IReadOnlyList<UnitInfoEditor> Parts => [Engine, Generator, SpeedGovernor, VoltageRegulator];

    /// <summary>The corrections the engine will use — visible in the dialog, not hidden
    /// (methodology §6: the values are shown where they are given).</summary>
    public PowerCorrectionEditor Correction { get; } = new();
    /// <summary>
    /// These are compared as exact strings in OnSelectedObjectKindChanged, so they must be spelled
    /// as the field holds them, with a decimal comma.
    /// </summary>
    public IReadOnlyList<string> DcVoltages { get; } = ["27", "28,5", "48", "60", "110", "220"];

    /// <summary>The named stages of the source's start profile (ГОСТ Р 54074 5.3.1) — empty when
    /// the profile is given by the start current alone.</summary>
    public ObservableCollection<StartStageRow> StartProfile { get; } = [];

    /// <summary>
    /// Exact strings, as with DcVoltages. A voltage listed here is replaced when switching to a DC
    /// source.
    /// </summary>
    public IReadOnlyList<string> Voltages { get; } = ["230", "400", "6300", "10500"];
    public IReadOnlyList<string> Frequencies { get; } = ["50", "60", "400"];
    public bool IsReciprocating => SelectedDrive.Id != nameof(DriveKind.GasTurbine);

    [ObservableProperty]
    private string name = string.Empty;
    [ObservableProperty]
    private string serialNumber = string.Empty;
    [ObservableProperty]
    private string manufacturer = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryText))]
    private string cellCount = "12";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryText))]
    private string cellVoltage = "2";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryText))]
    private string ratedCapacity = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryText), nameof(TemperatureText), nameof(RatedCapacityLabel))]
    private string dischargeHours = "10";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryText))]
    private string endCellVoltage = "1,8";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BatteryText))]
    private string powerPerCell = string.Empty;
    [ObservableProperty]
    private string autonomyMinutes = string.Empty;
    [ObservableProperty]
    private string autonomyLoad = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DcPowerText))]
    private string ratedCurrent = string.Empty;
    [ObservableProperty]
    private string dcSetpoint = string.Empty;
    [ObservableProperty]
    private string currentLimit = string.Empty;
    [ObservableProperty]
    private string ratedApparent = string.Empty;
    [ObservableProperty]
    private bool turbocharged = true;
    [ObservableProperty]
    private string ratedPower = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DcPowerText))]
    private string ratedVoltage = "400";
    [ObservableProperty]
    private string ratedFrequency = "50";
    [ObservableProperty]
    private string ratedPowerFactor = "0,8";
    [ObservableProperty]
    private string maxStepUp = string.Empty;
    [ObservableProperty]
    private string manufacturerSteps = string.Empty;
    [ObservableProperty]
    private string maxStepDown = string.Empty;
    [ObservableProperty]
    private string capacitiveLimit = string.Empty;
    [ObservableProperty]
    private string crossSection = string.Empty;
    [ObservableProperty]
    private string cablesPerPhase = "1";
    [ObservableProperty]
    private string lineLength = string.Empty;

    /// <summary>
    /// Load writes the numbers of an empty passport into the fields. These four are blanked so that
    /// the required-field checks flag them instead of accepting those values.
    /// </summary>
    public void LoadNew()
    {
        Load(new GensetPassport());
        RatedPower = string.Empty;
        RatedApparent = string.Empty;
        MaxStepUp = string.Empty;
        MaxStepDown = string.Empty;
    }

    public void Load(GensetPassport passport)
    {
        Name = passport.Name;
        SerialNumber = passport.SerialNumber ?? string.Empty;
        Manufacturer = passport.Manufacturer ?? string.Empty;
        // The object kind is set before RatedVoltage. Any voltage its change handler swaps in is
        // then overwritten by the passport's own voltage further down.
        SelectedObjectKind = ObjectKinds.First(option => option.Id == passport.Kind.ToString());
        SelectedAerodromeKind = AerodromeKinds.First(option => option.Id == passport.AerodromeKind.ToString());
        SelectedDcKind = DcKinds.First(option => option.Id == passport.DcKind.ToString());
        RatedCurrent = passport.RatedCurrentA > 0 ? TrialText.Number(passport.RatedCurrentA, 3) : string.Empty;
        DcSetpoint = passport.DcSetpointV is { } setpoint ? TrialText.Number(setpoint, 3) : string.Empty;
        CurrentLimit = passport.CurrentLimitA is { } limit ? TrialText.Number(limit, 3) : string.Empty;
        StartProfile.Clear();
        foreach (var stage in passport.StartProfile)
            StartProfile.Add(new StartStageRow { Current = TrialText.Number(stage.CurrentA, 3), Duration = TrialText.Number(stage.DurationS, 3) });
        // The option is matched by the formatted voltage "200" or "400". Any other voltage, such
        // as a generator's, falls back to 115/200 В.
        SelectedAerodromeVoltage = AerodromeVoltages.FirstOrDefault(option => option.Id == TrialText.Number(passport.RatedVoltageV, 3))
            ?? AerodromeVoltages[0];
        // The passport keeps no apparent power: it follows from the nominal power and cos φ.
        RatedApparent = passport.RatedPowerFactor > 0 ? TrialText.Number(passport.RatedPowerKw / passport.RatedPowerFactor, 1) : string.Empty;
        // The drive handler may load default corrections here. Correction.Load below replaces them
        // with the passport's own corrections, so that call must stay after this one.
        SelectedDrive = Drives.First(option => option.Id == passport.Drive.ToString());
        Turbocharged = passport.Turbocharged;
        RatedPower = TrialText.Number(passport.RatedPowerKw, 3);
        RatedVoltage = TrialText.Number(passport.RatedVoltageV, 3);
        RatedFrequency = TrialText.Number(passport.RatedFrequencyHz, 3);
        RatedPowerFactor = TrialText.Number(passport.RatedPowerFactor, 3);
        SelectedDuty = Duties.First(option => option.Id == passport.Duty.ToString());
        MaxStepUp = TrialText.Number(passport.MaxStepUpPercent, 3);
        ManufacturerSteps = string.Join("; ", passport.ManufacturerSteps.Select(level => TrialText.Number(level, 3)));
        MaxStepDown = TrialText.Number(passport.MaxStepDownPercent, 3);
        SelectedNormSet = NormSets.FirstOrDefault(option => option.Id == passport.DefaultNormSet) ?? NormSets[0];
        CapacitiveLimit = passport.CapacitiveLimitKvar is { } capacitiveLimit ? TrialText.Number(capacitiveLimit, 3) : string.Empty;
        HasLine = passport.Line != null;
        SelectedMaterial = Materials.First(option => option.Id == (passport.Line?.Material ?? CableMaterial.Copper).ToString());
        CrossSection = passport.Line != null ? TrialText.Number(passport.Line.CrossSectionMm2, 3) : string.Empty;
        CablesPerPhase = (passport.Line?.CablesPerPhase ?? 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        LineLength = passport.Line != null ? TrialText.Number(passport.Line.LengthM, 3) : string.Empty;
        Correction.Load(passport.PowerCorrection, passport.Drive);
        Engine.Load(passport.Engine);
        Generator.Load(passport.Generator);
        SpeedGovernor.Load(passport.SpeedGovernor);
        VoltageRegulator.Load(passport.VoltageRegulator);
        // This must come last. LoadBattery sets loadingBattery, so the kind's typical values do
        // not overwrite the battery fields it has just filled.
        LoadBattery(passport);
    }

    /// <summary>Fills the battery fields from a passport; a passport that is not a battery's
    /// leaves the typical values of its kind.</summary>
    private void LoadBattery(GensetPassport passport)
    {
        // The flag is cleared in finally. An exception thrown while filling the fields would
        // otherwise leave OnSelectedBatteryKindChanged muted for good.
        loadingBattery = true;
        try
        {
            SelectedBatteryKind = BatteryKindOptions.First(option => option.Id == passport.BatteryKind.ToString());
            var defaults = BatteryKinds.Defaults(passport.BatteryKind);
            bool battery = passport.IsBattery;
            // A passport that is not a battery's leaves the typical values of its kind, and 12
            // cells.
            CellCount = battery && passport.CellCount > 0 ? passport.CellCount.ToString(System.Globalization.CultureInfo.CurrentCulture) : "12";
            CellVoltage = TrialText.Number(battery && passport.CellVoltageV > 0 ? passport.CellVoltageV : defaults.CellV, 2);
            RatedCapacity = battery && passport.RatedCapacityAh > 0 ? TrialText.Number(passport.RatedCapacityAh, 3) : string.Empty;
            DischargeHours = TrialText.Number(battery && passport.DischargeHours > 0 ? passport.DischargeHours : defaults.Hours, 3);
            EndCellVoltage = TrialText.Number(battery && passport.EndCellVoltageV > 0 ? passport.EndCellVoltageV : defaults.EndCellV, 2);
            SelectedReferenceTemperature = ReferenceTemperatures.FirstOrDefault(option =>
                option.Id == TrialText.Number(battery ? passport.ReferenceTemperatureC : defaults.ReferenceC, 3)) ?? ReferenceTemperatures[0];
            SelectedCorrection = CorrectionOptions.First(option =>
                option.Id == (battery ? passport.BatteryCorrection : BatteryCorrection.Iec).ToString());
            SelectedDischargeMode = DischargeModeOptions.First(option =>
                option.Id == passport.DischargeMode.ToString());
            PowerPerCell = passport.PowerPerCellW is { } watts ? TrialText.Number(watts, 3) : string.Empty;
            AutonomyMinutes = passport.AutonomyMinutes is { } minutes ? TrialText.Number(minutes, 3) : string.Empty;
            // The autonomy load is read from the kilowatt field or the ampere field, matching the
            // regime, because the form shows one field for both.
            AutonomyLoad = (passport.DischargeMode == DischargeMode.ConstantPower
                ? passport.AutonomyPowerKw : passport.AutonomyCurrentA) is { } autonomyLoad
                ? TrialText.Number(autonomyLoad, 3) : string.Empty;
        }
        finally
        {
            loadingBattery = false;
        }
    }

    /// <summary>
    /// The out parameter is copied into errors because C# does not let a local function use an out
    /// parameter. Every reader below adds to this one list.
    /// </summary>
    public GensetPassport ToPassport(out List<string> problems)
    {
        problems = [];
        var errors = problems;
        static bool TryNumber(string text, out double value) =>
            Fmt.TryParseNumber(text, out value) && double.IsFinite(value);
        // On bad input this returns NaN instead of throwing, so the whole passport is still built
        // and every faulty field is reported in a single pass.
        double Number(string text, string what)
        {
            if (TryNumber(text, out double value))
                return value;
            errors.Add($"«{what}» — введите число.");
            return double.NaN;
        }

        double Required(string text, string what, string hint)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                errors.Add($"«{what}» — обязательное поле: {hint}.");
                return double.NaN;
            }
            return Number(text, what);
        }

        var drive = Enum.Parse<DriveKind>(SelectedDrive.Id);
        bool aerodrome = IsAerodrome;
        bool battery = IsBattery;
        bool source = IsDcSource;
        // A battery's passport is built by its own reader and shares none of the generator fields
        // below.
        if (battery)
            return ToBatteryPassport(errors);
        // A DC source has no power factor, so it is fixed at 1. Its P ном and f ном are stored as
        // 0 below.
        double cos = source ? 1.0 : Number(RatedPowerFactor, "cos φ ном");
        string from = source ? "из паспорта источника, % I ном за один раз" : "из паспорта установки, % P ном за один раз";
        // An aerodrome unit stores P = S·cos φ; for example, 90 kVA × 0,8 gives 72 kW. Its voltage
        // is the line voltage from the option Id ("200" or "400"), and its frequency is always 400
        // Hz.
        var passport = new GensetPassport
        {
            Kind = aerodrome ? TrialObjectKind.Aerodrome : source ? TrialObjectKind.DcSource : TrialObjectKind.Genset,
            AerodromeKind = Enum.Parse<AerodromeSourceKind>(SelectedAerodromeKind.Id),
            DcKind = Enum.Parse<DcSourceKind>(SelectedDcKind.Id),
            Name = Name.Trim(),
            SerialNumber = UnitInfoEditor.Trim(SerialNumber),
            Manufacturer = UnitInfoEditor.Trim(Manufacturer),
            Drive = drive,
            // The air charge has no meaning for an aerodrome unit or a source of direct current.
            Turbocharged = !aerodrome && !source && drive != DriveKind.GasTurbine && Turbocharged,
            RatedPowerKw = aerodrome ? Required(RatedApparent, "S ном", "номинальная мощность из паспорта источника, кВА") * cos
                : source ? 0 : Required(RatedPower, "P ном", "номинальная мощность из паспорта установки, кВт"),
            RatedVoltageV = aerodrome ? double.Parse(SelectedAerodromeVoltage.Id, System.Globalization.CultureInfo.InvariantCulture)
                : source ? Required(RatedVoltage, "U ном", "номинальное напряжение из паспорта источника, В") : Number(RatedVoltage, "U ном"),
            RatedFrequencyHz = aerodrome ? 400 : source ? 0 : Number(RatedFrequency, "f ном"),
            RatedPowerFactor = cos,
            Duty = Enum.Parse<PowerDuty>(SelectedDuty.Id),
            MaxStepDownPercent = Required(MaxStepDown, "наибольший сброс", from),
            DefaultNormSet = string.IsNullOrEmpty(SelectedNormSet?.Id) ? null : SelectedNormSet.Id,
        };
        // Only a DC source keeps a nominal current, a setpoint, a current limit and a start
        // profile. For the other kinds these fields stay unread.
        if (source)
        {
            passport.RatedCurrentA = Required(RatedCurrent, "I ном", "номинальный ток из паспорта источника, А");
            if (!string.IsNullOrWhiteSpace(DcSetpoint))
                passport.DcSetpointV = Number(DcSetpoint, "уставка напряжения");
            if (!string.IsNullOrWhiteSpace(CurrentLimit))
                passport.CurrentLimitA = Number(CurrentLimit, "ток ограничения");
            for (int i = 0; i < StartProfile.Count; i++)
            {
                var row = StartProfile[i];
                // A stage with both cells blank is skipped. If only one cell is filled, or either
                // cell does not parse, the stage is reported by its 1-based number.
                if (string.IsNullOrWhiteSpace(row.Current) && string.IsNullOrWhiteSpace(row.Duration))
                    continue;
                if (Fmt.TryParseNumber(row.Current, out double current) && Fmt.TryParseNumber(row.Duration, out double duration))
                    passport.StartProfile.Add(new StartStage { CurrentA = current, DurationS = duration });
                else
                    errors.Add($"Профиль запуска, ступень {i + 1}: «{row.Current}» А, «{row.Duration}» с — введите числа.");
            }
        }
        // This loop has to run before MaxStepUpPercent is set, because that reads
        // passport.ManufacturerSteps. Levels are separated by ';', spaces or tabs. The comma is
        // not a separator because entries write decimals with it ("0,8", "28,5"). For example,
        // "10; 25 50" gives 10, 25 and 50.
        foreach (string part in ManufacturerSteps.Split([';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (Fmt.TryParseNumber(part, out double level))
                passport.ManufacturerSteps.Add(level);
            else
                errors.Add($"Ступени изготовителя: «{part}» — введите уровни в %, через «;».");
        // A passport of a manufacturer that declares only their steps keeps the blank nominal limit
        // (the check then takes the strictest declared step, ГОСТ Р 52776 5.2 and 5.5.1).
        passport.MaxStepUpPercent = string.IsNullOrWhiteSpace(MaxStepUp) && passport.ManufacturerSteps.Count > 0
            ? passport.EffectiveMaxStepUp : Required(MaxStepUp, "наибольший наброс", from + " (или ступени изготовителя)");
        // A capacitive limit is not read for a DC source, even if the field still holds text from
        // another kind.
        if (!source && !string.IsNullOrWhiteSpace(CapacitiveLimit))
            passport.CapacitiveLimitKvar = Number(CapacitiveLimit, "допустимая ёмкостная нагрузка");
        if (HasLine)
            passport.Line = new CableLine
            {
                Material = Enum.Parse<CableMaterial>(SelectedMaterial.Id),
                CrossSectionMm2 = Number(CrossSection, "сечение кабеля"),
                CablesPerPhase = int.TryParse(CablesPerPhase, out int cables) ? cables : 0,
                LengthM = Number(LineLength, "длина линии"),
            };
        // Corrections and the unit descriptions are saved only for a generator set. For the other
        // kinds they are null, so leftovers in the editors from an earlier kind are not written
        // out.
        bool generator = !aerodrome && !source;
        passport.PowerCorrection = generator ? Correction.ToSpec(errors) : null;
        passport.Engine = generator ? Engine.ToInfo() : null;
        passport.Generator = generator ? Generator.ToInfo() : null;
        passport.SpeedGovernor = generator ? SpeedGovernor.ToInfo() : null;
        passport.VoltageRegulator = generator ? VoltageRegulator.ToInfo() : null;
        // The passport's own checks run on the passport that is actually saved.
        if (errors.Count == 0)
            errors.AddRange(passport.Problems());
        return passport;
    }

    /// <summary>The battery's passport, its voltage, capacity, the method of reduction to the
    /// reference temperature, the transition parameters and the cable, read from the form.</summary>
    private GensetPassport ToBatteryPassport(List<string> errors)
    {
        double Required(string text, string what, string hint)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                errors.Add($"«{what}» — обязательное поле: {hint}.");
                return double.NaN;
            }
            // Infinite values are rejected as well as text that does not parse, as in ToPassport.
            return Fmt.TryParseNumber(text, out double value) && double.IsFinite(value) ? value : Fail();

            double Fail()
            {
                errors.Add($"«{what}» — введите число.");
                return double.NaN;
            }
        }

        bool constantPower = IsConstantPower;
        var passport = new GensetPassport
        {
            Kind = TrialObjectKind.Battery,
            Name = Name.Trim(),
            SerialNumber = UnitInfoEditor.Trim(SerialNumber),
            Manufacturer = UnitInfoEditor.Trim(Manufacturer),
            BatteryKind = Enum.Parse<BatteryKind>(SelectedBatteryKind.Id),
            CellVoltageV = Required(CellVoltage, "U элемента", "номинальное напряжение элемента, В"),
            RatedCapacityAh = Required(RatedCapacity, "C ном", "номинальная ёмкость из паспорта батареи, А·ч"),
            DischargeHours = Required(DischargeHours, constantPower ? "время по таблице" : "время режима",
                constantPower ? "время разряда заданной мощностью по таблице изготовителя, ч" : "время режима разряда, ч (10 ч — ток 0,1 · C10)"),
            EndCellVoltageV = Required(EndCellVoltage, "u кон", "конечное напряжение элемента, В"),
            ReferenceTemperatureC = IsRd
                ? 20.0
                : double.Parse(SelectedReferenceTemperature.Id, System.Globalization.CultureInfo.CurrentCulture),
            BatteryCorrection = IsRd ? BatteryCorrection.Rd34 : BatteryCorrection.Iec,
            DischargeMode = Enum.Parse<DischargeMode>(SelectedDischargeMode.Id),
            RatedPowerFactor = 1.0,
            MaxStepUpPercent = 100.0,
            MaxStepDownPercent = 100.0,
            DefaultNormSet = string.IsNullOrEmpty(SelectedNormSet?.Id) ? null : SelectedNormSet.Id,
        };
        // Only the integer form is checked here. Whether the count is positive is left to
        // Problems().
        if (int.TryParse(CellCount.Trim(), out int n))
            passport.CellCount = n;
        else
            errors.Add("«Число элементов» — введите целое число.");
        if (constantPower)
            passport.PowerPerCellW = Required(PowerPerCell, "мощность на элемент", "Вт на элемент по таблице изготовителя");
        // Once either autonomy field is filled, both become required. Whether the load is read as
        // a power or a current depends on the discharge regime.
        if (!string.IsNullOrWhiteSpace(AutonomyMinutes) || !string.IsNullOrWhiteSpace(AutonomyLoad))
        {
            passport.AutonomyMinutes = Required(AutonomyMinutes, "время автономии", "сколько минут батарея должна держать нагрузку");
            double load = Required(AutonomyLoad, constantPower ? "мощность автономии" : "ток автономии",
                constantPower ? "мощность нагрузки, кВт" : "ток нагрузки, А");
            if (constantPower)
                passport.AutonomyPowerKw = load;
            else
                passport.AutonomyCurrentA = load;
        }
        if (HasLine)
            passport.Line = new CableLine
            {
                Material = Enum.Parse<CableMaterial>(SelectedMaterial.Id),
                CrossSectionMm2 = Fmt.TryParseNumber(CrossSection, out double cross) ? cross : double.NaN,
                CablesPerPhase = int.TryParse(CablesPerPhase, out int cables) ? cables : 0,
                LengthM = Fmt.TryParseNumber(LineLength, out double length) ? length : double.NaN,
            };
        // As in ToPassport, the passport's own checks run only when the form produced no errors.
        if (errors.Count == 0)
            errors.AddRange(passport.Problems());
        return passport;
    }
}
