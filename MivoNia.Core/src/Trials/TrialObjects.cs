using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>Род объекта испытаний.</summary>
public static class TrialObjectKinds
{
    /// <summary>Подпись рода объекта в текстах программы.</summary>
    public static string Caption(TrialObjectKind kind) => kind switch
    {
        TrialObjectKind.Aerodrome => "аэродромный источник 400 Гц",
        TrialObjectKind.DcSource => "источник постоянного тока",
        TrialObjectKind.Battery => "аккумуляторная батарея",
        _ => "генераторная установка",
    };

    /// <summary>Подпись множественным числом — для заголовка.</summary>
    public static string Plural(TrialObjectKind kind) => kind switch
    {
        TrialObjectKind.Aerodrome => "аэродромных источников 400 Гц",
        TrialObjectKind.DcSource => "источников постоянного тока",
        TrialObjectKind.Battery => "аккумуляторных батарей",
        _ => "генераторных установок",
    };

    /// <summary>Источник постоянного тока или батарея — один расчётный вид.</summary>
    public static bool IsDirectCurrent(TrialObjectKind kind) =>
        kind is TrialObjectKind.DcSource or TrialObjectKind.Battery;

    /// <summary>Заголовок раздела по роду объекта.</summary>
    public static string Heading(TrialObjectKind kind) => kind switch
    {
        TrialObjectKind.Aerodrome => "Аэродромные источники 400 Гц",
        TrialObjectKind.DcSource => "Источники постоянного тока",
        TrialObjectKind.Battery => "Аккумуляторные батареи",
        _ => "Генераторные установки",
    };
}

/// <summary>Род источника постоянного тока.</summary>
public static class DcSourceKinds
{
    /// <summary>Подпись рода источника.</summary>
    public static string Caption(DcSourceKind kind) => kind switch
    {
        DcSourceKind.Converter => "статический преобразователь (выпрямитель)",
        DcSourceKind.Charger => "зарядно-подзарядное устройство",
        DcSourceKind.Generator => "генератор постоянного тока",
        _ => "аэродромный источник (агрегат питания, АПА)",
    };
}

/// <summary>Ступень заявленного цикла пуска источника постоянного тока.</summary>
public sealed class StartStage
{
    /// <summary>Ток ступени, А.</summary>
    public double CurrentA { get; set; }

    /// <summary>Длительность ступени, с.</summary>
    public double DurationS { get; set; }

    /// <summary>Копия ступени.</summary>
    public StartStage Clone() => (StartStage)MemberwiseClone();
}

/// <summary>Кабельная линия между разъёмом установки и нагрузкой — сечение, материал, количество жил на фазу.</summary>
public sealed class CableLine
{
    /// <summary>Удельное сопротивление меди, Ом·мм²/м.</summary>
    public const double CopperResistivity = 0.0175;

    /// <summary>Удельное сопротивление алюминия, Ом·мм²/м.</summary>
    public const double AluminiumResistivity = 0.028;

    /// <summary>Реактивное сопротивление силового кабеля, Ом/км.</summary>
    public const double ReactancePerKm = 0.08;

    /// <summary>Материал жилы.</summary>
    public CableMaterial Material { get; set; }

    /// <summary>Сечение одной жилы, мм².</summary>
    public double CrossSectionMm2 { get; set; }

    /// <summary>Количество кабелей на фазу.</summary>
    public int CablesPerPhase { get; set; } = 1;

    /// <summary>Длина линии, м.</summary>
    public double LengthM { get; set; }

    /// <summary>Активное сопротивление линии одной фазы, Ом (медь 0,0175, алюминий 0,028 Ом·мм²/м).</summary>
    [JsonIgnore]
    public double ResistanceOhm =>
        (Material == CableMaterial.Aluminium ? AluminiumResistivity : CopperResistivity)
        * LengthM / (CrossSectionMm2 * Math.Max(1, CablesPerPhase));

    /// <summary>Реактивное сопротивление линии одной фазы, Ом (0,08 Ом/км на кабель).</summary>
    [JsonIgnore]
    public double ReactanceOhm => ReactancePerKm * LengthM / 1000d / Math.Max(1, CablesPerPhase);

    /// <summary>Линия задана — сечение и число кабелей больше нуля, длина не отрицательна.</summary>
    [JsonIgnore]
    public bool IsValid =>
        double.IsFinite(CrossSectionMm2) && CrossSectionMm2 > 0
        && CablesPerPhase >= 1 && double.IsFinite(LengthM) && LengthM >= 0;

    /// <summary>Подпись: "медь, 2 × 50 мм², 30 м".</summary>
    public string Describe() =>
        $"{(Material == CableMaterial.Aluminium ? "алюминий" : "медь")}, "
        + $"{CablesPerPhase} × {TrialText.Number(CrossSectionMm2, 3)} мм², {TrialText.Number(LengthM, 3)} м";

    /// <summary>Копия линии.</summary>
    public CableLine Clone() => (CableLine)MemberwiseClone();
}

/// <summary>Климатические условия испытаний — температура, давление, влажность, температура охлаждающей среды и высота.</summary>
public sealed class AmbientConditions
{
    /// <summary>Температура окружающей среды, °C.</summary>
    public double TemperatureC { get; set; }

    /// <summary>Атмосферное давление, кПа.</summary>
    public double PressureKPa { get; set; }

    /// <summary>Относительная влажность, %.</summary>
    public double HumidityPercent { get; set; }

    /// <summary>Температура охлаждающей среды, °C.</summary>
    public double? CoolantTemperatureC { get; set; }

    /// <summary>Высота над уровнем моря, м.</summary>
    public double? AltitudeM { get; set; }

    /// <summary>Условия заданы.</summary>
    [JsonIgnore]
    public bool IsValid =>
        double.IsFinite(TemperatureC) && TemperatureC > -60 && TemperatureC < 70
        && double.IsFinite(PressureKPa) && PressureKPa > 40 && PressureKPa < 120
        && double.IsFinite(HumidityPercent) && HumidityPercent >= 0 && HumidityPercent <= 100;

    /// <summary>Копия условий.</summary>
    public AmbientConditions Clone() => (AmbientConditions)MemberwiseClone();

    /// <summary>Среднее двух наборов условий.</summary>
    public static AmbientConditions Average(AmbientConditions first, AmbientConditions? second)
    {
        // Without a second set the result is still a copy, so the caller never shares an instance
        // with first.
        if (second == null) return first.Clone();

        // Coolant temperature is averaged only when both sets have it; otherwise whichever one is
        // set is taken. Altitude is never averaged: the first value wins and the second is only a
        // fallback. For example, 20 and 30 °C give 25 °C.
        AmbientConditions result = new()
        {
            TemperatureC = (first.TemperatureC + second.TemperatureC) / 2d,
            PressureKPa = (first.PressureKPa + second.PressureKPa) / 2d,
            HumidityPercent = (first.HumidityPercent + second.HumidityPercent) / 2d,
            CoolantTemperatureC =
                first.CoolantTemperatureC is { } firstCoolant && second.CoolantTemperatureC is { } secondCoolant
                    ? (firstCoolant + secondCoolant) / 2d
                    : first.CoolantTemperatureC ?? second.CoolantTemperatureC,
            AltitudeM = first.AltitudeM ?? second.AltitudeM,
        };
        return result;
    }
}

/// <summary>Одна точка зависимости мощности от условия.</summary>
public sealed class DeratingPoint
{
    /// <summary>Условие — температура окружающей среды, °C, или давление, кПа.</summary>
    public double Value { get; set; }

    /// <summary>Развиваемая мощность, % от номинальной.</summary>
    public double Percent { get; set; }

    /// <summary>Копия точки.</summary>
    public DeratingPoint Clone() => (DeratingPoint)MemberwiseClone();
}

/// <summary>Задание приведения мощности генераторной установки к климатическим условиям испытаний.</summary>
public sealed class PowerCorrectionSpec
{
    /// <summary>Способ приведения.</summary>
    public PowerCorrectionMethod Method { get; set; }

    /// <summary>Тип двигателя.</summary>
    public string? EngineType { get; set; }

    /// <summary>Коэффициент A.</summary>
    public double A { get; set; }

    /// <summary>Точки редукции по температуре.</summary>
    public List<DeratingPoint> Temperature { get; set; } = [];

    /// <summary>Точки редукции по давлению.</summary>
    public List<DeratingPoint> Pressure { get; set; } = [];

    /// <summary>Показатель m у температуры.</summary>
    public double M { get; set; } = 0.7;

    /// <summary>Показатель n у давления.</summary>
    public double N { get; set; } = 1.2;

    /// <summary>Условия, при которых задана номинальная мощность.</summary>
    public AmbientConditions Rating { get; set; } = new AmbientConditions
    {
        TemperatureC = 25d,
        PressureKPa = 100d,
        HumidityPercent = 30d,
        CoolantTemperatureC = 25d,
    };

    /// <summary>Множитель S.</summary>
    public double S { get; set; } = 1d;

    /// <summary>Механический КПД установки.</summary>
    public double MechanicalEfficiency { get; set; } = 0.8;

    /// <summary>Копия задания.</summary>
    public PowerCorrectionSpec Clone()
    {
        // The point lists and Rating are shared after MemberwiseClone and are copied below, so the
        // copy can be edited independently.
        PowerCorrectionSpec clone = (PowerCorrectionSpec)MemberwiseClone();
        clone.Temperature = Temperature.Select(point => point.Clone()).ToList();
        clone.Pressure = Pressure.Select(point => point.Clone()).ToList();
        clone.Rating = Rating.Clone();
        return clone;
    }

    /// <summary>Условия, при которых выдерживается номинальная мощность, — разные для газовой турбины и прочих двигателей.</summary>
    public static AmbientConditions DefaultRating(DriveKind drive) => drive == DriveKind.GasTurbine
        ? new AmbientConditions
        {
            TemperatureC = 15d,
            PressureKPa = 101.325d,
            HumidityPercent = 60d,
        }
        : new AmbientConditions
        {
            TemperatureC = 25d,
            PressureKPa = 100d,
            HumidityPercent = 30d,
            CoolantTemperatureC = 25d,
        };
}

/// <summary>Узел генераторной установки — изготовитель, модель, заводской номер.</summary>
public sealed class UnitInfo
{
    /// <summary>Изготовитель.</summary>
    public string? Manufacturer { get; set; }

    /// <summary>Модель.</summary>
    public string? Model { get; set; }

    /// <summary>Заводской номер.</summary>
    public string? SerialNumber { get; set; }

    /// <summary>Не заполнен ни одним полем.</summary>
    [JsonIgnore]
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Manufacturer)
        && string.IsNullOrWhiteSpace(Model)
        && string.IsNullOrWhiteSpace(SerialNumber);

    /// <summary>Копия узла.</summary>
    public UnitInfo Clone() => (UnitInfo)MemberwiseClone();
}

/// <summary>Паспорт объекта испытаний — генераторной установки, аэродромного источника, источника постоянного тока или аккумуляторной батареи.</summary>
public sealed class GensetPassport
{
    /// <summary>Наибольшая длительность профиля запуска, с.</summary>
    public const double MaxStartS = 120d;

    /// <summary>Род объекта испытаний.</summary>
    public TrialObjectKind Kind { get; set; }

    /// <summary>Тип батареи.</summary>
    public BatteryKind BatteryKind { get; set; }

    /// <summary>Число последовательно соединённых элементов, шт.</summary>
    public int CellCount { get; set; }

    /// <summary>Номинальное напряжение элемента, В.</summary>
    public double CellVoltageV { get; set; }

    /// <summary>Номинальная ёмкость батареи, А·ч.</summary>
    public double RatedCapacityAh { get; set; }

    /// <summary>Режим разряда.</summary>
    public DischargeMode DischargeMode { get; set; }

    /// <summary>Метод приведения ёмкости.</summary>
    public BatteryCorrection BatteryCorrection { get; set; }

    /// <summary>Действующий метод приведения — по РД 34.50.502-91 только у открытых свинцово-кислотных батарей.</summary>
    [JsonIgnore]
    public BatteryCorrection CorrectionMethod =>
        BatteryKind == BatteryKind.LeadAcidVented && BatteryCorrection == BatteryCorrection.Rd34
            ? BatteryCorrection.Rd34
            : BatteryCorrection.Iec;

    /// <summary>Мощность разряда на элемент для режима разряда по мощности, Вт.</summary>
    public double? PowerPerCellW { get; set; }

    /// <summary>Время проверки автономии, мин.</summary>
    public double? AutonomyMinutes { get; set; }

    /// <summary>Ток нагрузки для проверки автономии, А.</summary>
    public double? AutonomyCurrentA { get; set; }

    /// <summary>Мощность нагрузки для проверки автономии, кВт.</summary>
    public double? AutonomyPowerKw { get; set; }

    /// <summary>Конечное напряжение на выводах элемента, В.</summary>
    public double EndCellVoltageV { get; set; }

    /// <summary>Время разряда, ч.</summary>
    public double DischargeHours { get; set; }

    /// <summary>Опорная температура, °C — 20 или 25.</summary>
    public double ReferenceTemperatureC { get; set; } = 20d;

    /// <summary>Номинальная мощность, кВт — у источника постоянного тока произведение напряжения на ток, у батареи по режиму разряда.</summary>
    public double RatedPowerKw
    {
        // For a DC source and a battery the value is always computed, and the stored field is
        // ignored. For example, 110 V × 50 A / 1000 = 5.5 kW.
        get => Kind switch
        {
            TrialObjectKind.DcSource => RatedVoltageV * RatedCurrentA / 1000d,
            TrialObjectKind.Battery => BatteryLoad.ModeKw(this),
            _ => ratedPowerKw,
        };
        // The setter always writes the field, even when Kind makes the getter ignore it. A
        // deserialized DC or battery passport therefore keeps a value that is never read while
        // Kind stays the same.
        set => ratedPowerKw = value;
    }

    private double ratedPowerKw;

    /// <summary>Номинальное напряжение, В — у батареи произведение числа элементов на напряжение элемента.</summary>
    public double RatedVoltageV
    {
        // For a battery the stored voltage is ignored. For example, 108 cells × 2 V = 216 V.
        get => IsBattery
            ? CellCount * CellVoltageV
            : ratedVoltageV;
        set => ratedVoltageV = value;
    }

    /// <summary>
    /// A new passport starts at 400 V.
    /// </summary>
    private double ratedVoltageV = 400d;

    /// <summary>Фазное напряжение, В — у генераторной установки линейное, делённое на √3; у аэродромного источника 115 или 230 В по классу напряжения; у источника постоянного тока и батареи равно номинальному.</summary>
    [JsonIgnore]
    public double RatedPhaseVoltageV => IsAerodrome
        ? (RatedVoltageV > 300d ? 230d : 115d)
        : IsDirectCurrent
            ? RatedVoltageV
            : RatedVoltageV / Math.Sqrt(3d);

    /// <summary>Номинальный ток, А — нагрузка источника постоянного тока.</summary>
    public double RatedCurrentA { get; set; }

    /// <summary>Линия для приведения — у аэродромного источника и источника постоянного тока не используется.</summary>
    [JsonIgnore]
    public CableLine? ReductionLine => IsAerodrome || IsDcSource ? null : Line;

    /// <summary>Уставка напряжения источника, В.</summary>
    public double? DcSetpointV { get; set; }

    /// <summary>Эффективное напряжение уставки — уставка, а при её отсутствии номинальное напряжение источника.</summary>
    [JsonIgnore]
    public double SetpointVoltageV
    {
        get
        {
            // A setpoint that is zero, negative or not finite falls back to the rated voltage,
            // just as a missing setpoint does.
            if (DcSetpointV is { } setpoint && double.IsFinite(setpoint) && setpoint > 0d)
                return setpoint;

            // For a battery this is CellCount × CellVoltageV.
            return RatedVoltageV;
        }
    }

    /// <summary>Ток ограничения выходного тока, А.</summary>
    public double? CurrentLimitA { get; set; }

    /// <summary>Заявленный цикл пуска: ступени тока и длительность, с.</summary>
    public List<StartStage> StartProfile { get; set; } = [];

    /// <summary>Подпись напряжения — у аэродромного источника фазное и линейное.</summary>
    [JsonIgnore]
    public string VoltageCaption => IsAerodrome
        ? $"{TrialText.Number(RatedPhaseVoltageV, 3)}/{TrialText.Number(RatedVoltageV, 3)} В"
        : $"{TrialText.Number(RatedVoltageV, 3)} В";

    /// <summary>Заводской номер.</summary>
    public string? SerialNumber { get; set; }

    /// <summary>Предприятие-изготовитель.</summary>
    public string? Manufacturer { get; set; }

    /// <summary>Подробности приводного двигателя.</summary>
    public UnitInfo? Engine { get; set; }

    /// <summary>Подробности генератора.</summary>
    public UnitInfo? Generator { get; set; }

    /// <summary>Подробности регулятора частоты вращения.</summary>
    public UnitInfo? SpeedGovernor { get; set; }

    /// <summary>Подробности регулятора напряжения.</summary>
    public UnitInfo? VoltageRegulator { get; set; }

    /// <summary>Режим использования мощности.</summary>
    public PowerDuty Duty { get; set; }

    /// <summary>Система норм по умолчанию.</summary>
    public string? DefaultNormSet { get; set; }

    /// <summary>Допустимая ёмкостная нагрузка, кВАр.</summary>
    public double? CapacitiveLimitKvar { get; set; }

    /// <summary>Род приводного двигателя.</summary>
    public DriveKind Drive { get; set; }

    /// <summary>Род приводного двигателя для системы норм.</summary>
    [JsonIgnore]
    public NormDrive NormDrive => Drive switch
    {
        DriveKind.GasPiston => NormDrive.Gas,
        DriveKind.GasTurbine => NormDrive.Turbine,
        _ => NormDrive.Diesel,
    };

    /// <summary>Номинальная частота, Гц.</summary>
    public double RatedFrequencyHz { get; set; } = 50d;

    /// <summary>Номинальный коэффициент мощности (cos φ).</summary>
    public double RatedPowerFactor { get; set; } = 0.8d;

    /// <summary>Заявленный наибольший наброс нагрузки, %.</summary>
    public double MaxStepUpPercent { get; set; } = 100d;

    /// <summary>Наибольший наброс — наибольший шаг между ступенями изготовителя, а без них заявленный, %.</summary>
    [JsonIgnore]
    public double EffectiveMaxStepUp
    {
        // The widest gap is measured from zero load, so the first step counts in full. Steps 30,
        // 60 and 100 give gaps 30, 30 and 40, so the result is 40. With no usable steps, the
        // declared MaxStepUpPercent is returned.
        get
        {
            IReadOnlyList<double> steps = SortedSteps();
            if (steps.Count == 0) return MaxStepUpPercent;

            double previous = 0d;
            double widest = 0d;
            foreach (double step in steps)
            {
                widest = Math.Max(widest, step - previous);
                previous = step;
            }
            return widest;
        }
    }

    /// <summary>Ступени нагрузки изготовителя, %.</summary>
    public List<double> ManufacturerSteps { get; set; } = [];

    /// <summary>Ступени изготовителя в диапазоне (0; 100] без повторов, по возрастанию.</summary>
    public IReadOnlyList<double> SortedSteps() =>
        ManufacturerSteps.Where(level => double.IsFinite(level) && level > 0 && level <= 100)
            .Distinct().Order().ToList();

    /// <summary>Заявленный наибольший сброс нагрузки, %.</summary>
    public double MaxStepDownPercent { get; set; } = 100d;

    /// <summary>Кабельная линия до нагрузки.</summary>
    public CableLine? Line { get; set; }

    /// <summary>Задание приведения мощности к климатическим условиям.</summary>
    public PowerCorrectionSpec? PowerCorrection { get; set; }

    /// <summary>Объект — источник постоянного тока.</summary>
    [JsonIgnore]
    public bool IsDcSource => Kind == TrialObjectKind.DcSource;

    /// <summary>Допустимые линейные напряжения аэродромного источника, В.</summary>
    public static IReadOnlyList<double> AerodromeLineVoltages { get; } = [200d, 400d];

    /// <summary>Объект — аэродромный источник.</summary>
    [JsonIgnore]
    public bool IsAerodrome => Kind == TrialObjectKind.Aerodrome;

    /// <summary>Двигатель с турбонаддувом.</summary>
    public bool Turbocharged { get; set; } = true;

    /// <summary>Источник постоянного тока или батарея.</summary>
    [JsonIgnore]
    public bool IsDirectCurrent => Kind is TrialObjectKind.DcSource or TrialObjectKind.Battery;

    /// <summary>Объект — аккумуляторная батарея.</summary>
    [JsonIgnore]
    public bool IsBattery => Kind == TrialObjectKind.Battery;

    /// <summary>Конечное напряжение батареи, В.</summary>
    [JsonIgnore]
    public double EndVoltageV => CellCount * EndCellVoltageV;

    /// <summary>Допустимые опорные температуры, °C.</summary>
    public static IReadOnlyList<double> ReferenceTemperatures { get; } = [20d, 25d];

    /// <summary>Род аэродромного источника.</summary>
    public AerodromeSourceKind AerodromeKind { get; set; }

    /// <summary>Род источника постоянного тока.</summary>
    public DcSourceKind DcKind { get; set; }

    /// <summary>Наименование объекта.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Проверяет паспорт и возвращает найденные ошибки.</summary>
    public IReadOnlyList<string> Problems()
    {
        List<string> problems = [];

        if (string.IsNullOrWhiteSpace(Name))
            problems.Add(IsBattery ? "Не задано наименование батареи." : "Не задано наименование установки.");

        // A battery returns early, so the frequency, cos φ, step and capacitive checks never apply
        // to it. It checks its cable line itself.
        if (IsBattery)
        {
            BatteryProblems(problems);
            return problems;
        }

        if (IsDcSource)
        {
            DcProblems(problems);
        }
        else
        {
            // These checks apply only to generator sets and aerodrome sources; a DC source's power
            // is computed from voltage and current.
            if (!double.IsFinite(RatedPowerKw) || RatedPowerKw <= 0)
                problems.Add("Номинальная мощность должна быть больше нуля.");

            if (!double.IsFinite(RatedVoltageV) || RatedVoltageV <= 0)
                problems.Add("Номинальное напряжение должно быть больше нуля.");

            double frequency = RatedFrequencyHz;
            // This is an exact comparison of doubles, so only exactly 50, 60 or 400 passes.
            if (frequency != 50 && frequency != 60 && frequency != 400)
                problems.Add("Номинальная частота — 50, 60 или 400 Гц.");

            if (IsAerodrome)
            {
                // This is exact membership in {200, 400}. The phase voltage 115 or 230 V is
                // derived from it rather than entered.
                if (!AerodromeLineVoltages.Contains(RatedVoltageV))
                    problems.Add("Номинальное напряжение аэродромного источника — 115/200 или 230/400 В.");

                if (RatedFrequencyHz != 400)
                    problems.Add("Номинальная частота аэродромного источника — 400 Гц.");
            }

            if (!double.IsFinite(RatedPowerFactor) || RatedPowerFactor < 0.6 || RatedPowerFactor > 1)
                problems.Add("Номинальный cos φ — от 0,6 до 1.");
        }

        // An aerodrome source or DC source may take a step of up to 200 %; other objects are
        // limited to 100 %. Any value above zero up to the limit passes.
        int couplingLimit = IsAerodrome || IsDcSource ? 200 : 100;
        if (!double.IsFinite(MaxStepUpPercent) || MaxStepUpPercent <= 0 || MaxStepUpPercent > couplingLimit)
            problems.Add($"Наибольший наброс — от 1 до {couplingLimit} %.");

        if (!double.IsFinite(MaxStepDownPercent) || MaxStepDownPercent <= 0 || MaxStepDownPercent > couplingLimit)
            problems.Add($"Наибольший сброс — от 1 до {couplingLimit} %.");

        // SortedSteps drops non-finite, out-of-range and repeated levels. A count mismatch
        // therefore means at least one such entry; for example, [50, 50] sorts to one level.
        if (ManufacturerSteps.Count > 0
            && SortedSteps().Count != ManufacturerSteps.Count)
            problems.Add("Ступени изготовителя — разные уровни от 1 до 100 %.");

        // A missing capacitive limit is allowed; only an entered value is checked.
        if (CapacitiveLimitKvar is { } capacitive && (!double.IsFinite(capacitive) || capacitive <= 0))
            problems.Add("Допустимая ёмкостная нагрузка должна быть больше нуля.");

        // No line at all is allowed; only an entered line must be valid.
        if (Line is { } line && !line.IsValid)
            problems.Add("Линия до нагрузки: сечение, число кабелей и длина должны быть больше нуля.");

        return problems;
    }

    private void DcProblems(List<string> problems)
    {
        if (!double.IsFinite(RatedVoltageV) || RatedVoltageV <= 0 || RatedVoltageV > 10000)
            problems.Add("Номинальное напряжение источника — больше нуля и не больше 10 000 В.");

        if (!double.IsFinite(RatedCurrentA) || RatedCurrentA <= 0)
            problems.Add("Номинальный ток должен быть больше нуля.");

        if (DcSetpointV is { } setpoint)
        {
            // The ±25 % band has a 1e-9 slack for rounding. At 220 V rated, setpoints from 165 to
            // 275 V pass. The ratio is skipped when the rated voltage is not positive, since that
            // case is reported above.
            if (!double.IsFinite(setpoint) || setpoint <= 0 || (RatedVoltageV > 0 && Math.Abs(setpoint / RatedVoltageV - 1d) > 0.25d + 1e-9))
                problems.Add("Уставка напряжения — в пределах ±25 % от U ном.");
        }

        if (CurrentLimitA is { } limit && (!double.IsFinite(limit) || limit <= 0))
            problems.Add("Ток ограничения должен быть больше нуля.");

        // Stages are numbered from 1 in the message.
        for (int i = 0; i < StartProfile.Count; i++)
        {
            StartStage stage = StartProfile[i];
            if (!double.IsFinite(stage.CurrentA) || stage.CurrentA <= 0
                || !double.IsFinite(stage.DurationS) || stage.DurationS <= 0)
                problems.Add($"Профиль запуска, ступень {i + 1}: ток и время должны быть больше нуля.");
        }

        // Only finite durations are summed, because one NaN would make the sum NaN and the
        // comparison would then be false. Such stages are already reported above. The 1e-9 slack
        // lets three 40 s stages (120 s) pass despite rounding.
        if (StartProfile.Where(stage => double.IsFinite(stage.DurationS)).Sum(stage => stage.DurationS) > MaxStartS + 1e-9)
            problems.Add($"Профиль запуска — не длиннее {TrialText.Number(MaxStartS, 3)} с.");
    }

    private void BatteryProblems(List<string> problems)
    {
        // A battery must have from 1 to 1000 cells, inclusive.
        if (CellCount is < 1 or > 1000)
            problems.Add("Число элементов батареи — от 1 до 1000.");

        if (!double.IsFinite(CellVoltageV) || CellVoltageV <= 0 || CellVoltageV > 5d)
            problems.Add("Номинальное напряжение элемента — больше нуля и не больше 5 В.");

        if (!double.IsFinite(RatedCapacityAh) || RatedCapacityAh <= 0)
            problems.Add("Номинальная ёмкость батареи должна быть больше нуля.");

        // Only the message wording depends on the mode; the 100 h limit is the same in both.
        if (!double.IsFinite(DischargeHours) || DischargeHours <= 0 || DischargeHours > 100)
            problems.Add(DischargeMode == DischargeMode.ConstantPower
                ? "Время разряда по таблице изготовителя — больше нуля и не больше 100 ч."
                : "Время режима разряда — больше нуля и не больше 100 ч.");

        // The end voltage must stay below the cell's rated voltage. An invalid cell voltage
        // therefore also fails this check.
        if (!double.IsFinite(EndCellVoltageV) || EndCellVoltageV <= 0 || EndCellVoltageV >= CellVoltageV)
            problems.Add("Конечное напряжение элемента — больше нуля и меньше номинального.");

        // This is exact membership, so only 20 or exactly 25 °C passes.
        if (!ReferenceTemperatures.Contains(ReferenceTemperatureC))
            problems.Add("Опорная температура — 20 или 25 °C.");

        // The else-if means the 20 °C rule is reported only once the battery type is acceptable.
        // CorrectionMethod still falls back to Iec for a mismatched type.
        if (BatteryCorrection == BatteryCorrection.Rd34
            && BatteryKind != BatteryKind.LeadAcidVented)
            problems.Add("Приведение по РД 34.50.502-91 — только у открытых свинцово-кислотных батарей.");
        else if (BatteryCorrection == BatteryCorrection.Rd34
                 && Math.Abs(ReferenceTemperatureC - 20d) > 1e-9)
            problems.Add("По РД 34.50.502-91 ёмкость приводится к 20 °C.");

        // Power per cell is required only in constant-power mode, and must lie in (0; 1e5) W.
        if (DischargeMode == DischargeMode.ConstantPower
            && (PowerPerCellW is not { } power || !double.IsFinite(power) || power <= 0 || power >= 1e5))
            problems.Add("Мощность разряда на элемент должна быть больше нуля.");

        // The autonomy check is optional and runs only when a time is given.
        if (AutonomyMinutes is { } autonomy)
        {
            // The load comes from a different field in each mode: kW for constant power, A
            // otherwise. Setting a time without the matching load is reported. 1440 min is 24 h.
            double? load = DischargeMode == DischargeMode.ConstantPower ? AutonomyPowerKw : AutonomyCurrentA;
            if (!double.IsFinite(autonomy) || autonomy <= 0 || autonomy > 1440
                || load is not { } value || !double.IsFinite(value) || value <= 0 || value >= 1e6)
                problems.Add(DischargeMode == DischargeMode.ConstantPower
                    ? "Проверка автономии: мощность и время должны быть больше нуля (время — не больше 24 ч)."
                    : "Проверка автономии: ток и время должны быть больше нуля (время — не больше 24 ч).");
        }

        if (Line is { } line && !line.IsValid)
            problems.Add("Кабель до нагрузки: сечение, число кабелей и длина должны быть больше нуля.");
    }

    /// <summary>Копия паспорта.</summary>
    public GensetPassport Clone()
    {
        // MemberwiseClone shares the lists and nested objects with the original. Each one is
        // replaced below so that edits to the copy do not reach this passport.
        GensetPassport clone = (GensetPassport)MemberwiseClone();
        // The steps are doubles, so a new list is a full copy.
        clone.ManufacturerSteps = ManufacturerSteps.ToList();
        // A null profile, for example one read from JSON as null, yields an empty list in the
        // copy.
        clone.StartProfile = (StartProfile ?? []).Select(stage => stage.Clone()).ToList();
        clone.Line = Line?.Clone();
        clone.PowerCorrection = PowerCorrection?.Clone();
        clone.Engine = Engine?.Clone();
        clone.Generator = Generator?.Clone();
        clone.SpeedGovernor = SpeedGovernor?.Clone();
        clone.VoltageRegulator = VoltageRegulator?.Clone();
        return clone;
    }
}
