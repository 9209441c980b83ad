using MivoNia.Core;
using MivoNia.Core.Trials;
using System.Globalization;

namespace MivoNia.Reports.Protocol;

/// <summary>Краткие записи для протокола.</summary>
public static class ProtocolText
{
    /// <summary>Подпись методики комплекса.</summary>
    private const string DirectMethod = "методика комплекса";

    /// <summary>Знак у значения вплотную к нормативной границе.</summary>
    public const string NearLimitMark = "¹";

    /// <summary>Пометка демо-версии для документов; пусто у рабочего испытания.</summary>
    public static string DemoPrefix(TrialDescription description) => description.Demo is true ? "Демо-версия · " : string.Empty;

    /// <summary>
    /// The turbocharged flag changes only the two piston wordings. A gas turbine ignores it, and
    /// every other drive kind reads as diesel.
    /// </summary>
    public static string Drive(GensetPassport passport) => passport.Drive switch
    {
        DriveKind.GasPiston => passport.Turbocharged ? "газопоршневой, с наддувом" : "газопоршневой",
        DriveKind.GasTurbine => "газотурбинная установка",
        _ => passport.Turbocharged ? "дизельный, с наддувом" : "дизельный",
    };

    /// <summary>
    /// Any kind other than the static converter is captioned as the diesel aerodrome unit.
    /// </summary>
    public static string AerodromeKind(AerodromeSourceKind kind) => kind switch
    {
        AerodromeSourceKind.StaticConverter => "статический преобразователь частоты 50 → 400 Гц",
        _ => "дизельный агрегат (агрегат питания аэродромный)",
    };

    /// <summary>
    /// Any duty other than standby or emergency reads as prime ("основная").
    /// </summary>
    public static string Duty(PowerDuty duty) => duty switch
    {
        PowerDuty.Standby => "резервная",
        PowerDuty.Emergency => "аварийная",
        _ => "основная",
    };

    /// <summary>
    /// Unlisted kinds fall back to the generic instrument caption. Other has a caption of its own.
    /// </summary>
    public static string Equipment(EquipmentKind kind) => kind switch
    {
        EquipmentKind.CurrentTransformer => "трансформатор тока",
        EquipmentKind.VoltageTransformer => "трансформатор напряжения",
        EquipmentKind.LoadBank => "нагрузочный комплекс",
        EquipmentKind.Other => "другое",
        _ => "измеритель",
    };

    /// <summary>
    /// The default arm carries the ISO 8528-5 wording, so any method not listed here is described
    /// by it. The battery arm has no temperature-correction clause; the overload taking the
    /// passport adds one.
    /// </summary>
    public static string Method(TransientMethod method) => method switch
    {
        TransientMethod.Gost31540 => "ГОСТ 31540-2012, испытание 111 (отклонения от U′ и f′ — за пределами допустимого установившегося)",
        TransientMethod.Gost54073 => "ГОСТ Р 54073-2017, огибающие переходных процессов (оценка по приложению А: суммарная длительность за уровнем, t′ + t″, — уровень)",
        TransientMethod.DirectCurrent => "постоянный ток: провал и выброс напряжения — от значения до команды, время возврата в полосу; огибающая — по приложению А ГОСТ Р 54073-2017 (суммарная длительность за уровнем и кривая U(t), А.2.2)",
        TransientMethod.Battery => "аккумуляторная батарея: ёмкость — интеграл измеренного тока; конец разряда — по напряжению батареи или отстающего элемента; автономия — напряжение не ниже конечного",
        _ => "ГОСТ ISO 8528-5-2017 (частота при сбросе — от начального значения, при набросе — от номинального)",
    };

    public static string Method(NormSet norms, GensetPassport passport)
    {
        // Only the battery method depends on the passport. Every other method keeps the plain
        // wording.
        if (norms.Method is not TransientMethod.Battery)
        {
            return Method(norms.Method);
        }

        // Kinds that are not corrected to temperature are checked first, so their CorrectionMethod
        // is never read. For corrected kinds, any method other than Rd34 gets the
        // start-of-discharge wording. The caption is lowercased because it sits mid-sentence.
        string correction = !BatteryKinds.CorrectsTemperature(passport.BatteryKind)
            ? BatteryKinds.Caption(passport.BatteryKind).ToLowerInvariant() + " к температуре не приводится"
            : passport.CorrectionMethod is BatteryCorrection.Rd34
                ? "приведение к 20 °C по средней температуре электролита за разряд (РД 34.50.502-91, 4.5.8)"
                : "приведение к опорной температуре по температуре в начале разряда (ГОСТ Р МЭК 60896-11-2015, 14.8)";

        // The outer wording repeats the battery arm of Method(TransientMethod) with only the
        // correction inserted, so the two texts should change together.
        return $"аккумуляторная батарея: ёмкость — интеграл измеренного тока, {correction}; конец разряда — по напряжению батареи или отстающего элемента; автономия — напряжение не ниже конечного";
    }

    /// <summary>Норма в заключении: для испытаний ААБ — название с номером требования.</summary>
    public static string ConclusionNorms(NormSet norms, GensetPassport passport)
    {
        // Non-battery objects get just the norm-set name, with no requirement or limit.
        if (!passport.IsBattery)
        {
            return Norms(norms);
        }

        NormRow? row = BatteryCriteria.CapacityRow(norms, passport.BatteryKind);
        // A requirement name is looked up only for built-in norm sets.
        string? requirement = norms.BuiltIn ? BatteryCriteria.Requirement(norms.Id, passport.BatteryKind) : null;
        // The limit text appears only when the capacity row is a lower bound. The value is printed
        // with one decimal.
        string? limit = row is { Limit: NormLimit.AtLeast } ? $"ёмкость не меньше {TrialText.Number(row.Value, 1)} % номинальной" : null;

        // Without a requirement, any limit is dropped and the set name is given in genitive form,
        // to fit the conclusion sentence. With a requirement but no limit, the requirement stands
        // alone.
        return requirement is null ? $"набора норм «{Norms(norms)}»" : limit is null ? requirement : $"{requirement} ({limit})";
    }

    /// <summary>Ссылка методики для строки протокола по индикатору.</summary>
    public static string MethodClause(TrialIndicator indicator, TransientMethod method, GensetPassport passport, bool autonomy = false) => indicator switch
    {
        TrialIndicator.SteadyVoltage or TrialIndicator.VoltageLoadChange or TrialIndicator.VoltageAllPoints => "ГОСТ 31540, 110",
        TrialIndicator.SteadyFrequency or TrialIndicator.FrequencyBand or TrialIndicator.Droop => "ГОСТ ISO 8528-5",
        TrialIndicator.VoltageRecovery => "ГОСТ 31540, 109",
        TrialIndicator.StabilityPower or TrialIndicator.StabilityPowerFactor or TrialIndicator.StabilityFrequency => "ГОСТ 31540, 112",
        TrialIndicator.VoltageUnbalance => "ГОСТ 30804.4.30, 5.7.1",
        TrialIndicator.TransientVoltage or TrialIndicator.TransientFrequency or TrialIndicator.FrequencyRecovery => method switch
        {
            TransientMethod.Gost31540 => "ГОСТ 31540, 111",
            TransientMethod.DirectCurrent => DirectMethod,
            _ => "ГОСТ ISO 8528-5",
        },
        TrialIndicator.StartMinVoltage => DirectMethod,
        TrialIndicator.BatteryCapacity or TrialIndicator.DischargeTime or TrialIndicator.BatteryCapacityAh when !autonomy => CapacityMethod(passport),
        _ => indicator switch
        {
            _ when TrialIndicators.IsBattery(indicator) => DirectMethod,
            TrialIndicator.VoltageThd => "ГОСТ 29328, 2.2.6",
            TrialIndicator.LoadHeld => passport.Kind == TrialObjectKind.Genset ? "ГОСТ 31540, 5.13" : DirectMethod,
            TrialIndicator.VoltageEnvelope or TrialIndicator.FrequencyEnvelope => "ГОСТ Р 54073, прил. А",
            _ => "—",
        },
    };

    /// <summary>Ссылка методики ёмкостных индикаторов: по типу батареи и режиму разряда.</summary>
    private static string CapacityMethod(GensetPassport passport) => passport.DischargeMode is DischargeMode.ConstantPower ? DirectMethod : passport.BatteryKind switch
    {
        global::MivoNia.Core.Trials.BatteryKind.LeadAcidVented => passport.CorrectionMethod is BatteryCorrection.Rd34 ? "РД 34.50.502-91, 4.5" : "ГОСТ Р МЭК 60896-11-2015, разд. 14",
        global::MivoNia.Core.Trials.BatteryKind.LeadAcidVrla => "ГОСТ Р МЭК 60896-21-2013, 6.11",
        global::MivoNia.Core.Trials.BatteryKind.NickelCadmium => "ГОСТ Р МЭК 60623-2019, 7.3.2",
        global::MivoNia.Core.Trials.BatteryKind.LithiumIon => "ГОСТ Р МЭК 62620-2016, 6.3.1",
        _ => DirectMethod,
    };

    public static string Value(IndicatorResult result) => TrialText.ValueWithDelta(result);

    public static string Verdict(TrialVerdict verdict) => TrialText.Verdict(verdict);

    /// <summary>Заключение по индикатору; у значения в пределах погрешности от границы — с пояснением.</summary>
    public static string Verdict(IndicatorResult result) => result.NearLimit ? $"{Verdict(result.Verdict)} (значение в пределах погрешности от границы нормы)" : Verdict(result.Verdict);

    /// <summary>Погрешности прибора, подходящие к номиналу объекта, для графы протокола.</summary>
    public static string Errors(TrialEquipment item, GensetPassport passport)
    {
        // Only errors that apply at the object's rated frequency are listed. If none apply, the
        // column shows a dash.
        List<InstrumentError> applicable = [.. item.Errors.Where(error => error.AppliesTo(passport.RatedFrequencyHz))];

        return applicable.Count is 0 ? "—" : string.Join("; ", applicable.Select(error => error.Describe()));
    }

    /// <summary>
    /// A non-conforming verdict gets the danger tone, the one the builders test for to colour a
    /// failed row. Any other verdict is muted.
    /// </summary>
    public static Tone VerdictTone(TrialVerdict verdict) => verdict switch
    {
        TrialVerdict.Conforms => Tone.Success,
        TrialVerdict.Unreliable or TrialVerdict.OutOfTolerance => Tone.Warning,
        TrialVerdict.NotConforms => Tone.Danger,
        _ => Tone.Neutral,
    };

    public static string Conditions(AmbientConditions conditions)
    {
        // Temperature is printed with one decimal, pressure with two and humidity with none.
        List<string> parts = [
            $"t {TrialText.Number(conditions.TemperatureC, 1)} °C",
            $"p {TrialText.Number(conditions.PressureKPa, 2)} кПа",
            $"φ {TrialText.Number(conditions.HumidityPercent, 0)} %",
        ];
        // Coolant temperature and altitude are added only when measured, so the line has three to
        // five parts.
        if (conditions.CoolantTemperatureC is double coolant)
        {
            parts.Add($"t охладителя {TrialText.Number(coolant, 1)} °C");
        }

        if (conditions.AltitudeM is double altitude)
        {
            parts.Add($"высота {TrialText.Number(altitude, 0)} м");
        }

        return string.Join(", ", parts);
    }

    /// <summary>Мм:сс прошедшего времени; при часе и больше — час:мм:сс с часами без ведущего нуля.</summary>
    public static string Elapsed(double seconds)
    {
        // Negative input clamps to zero and fractions are dropped, so 59.9 s shows "00:59".
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        // TotalHours is used, so hours do not wrap at a day. For example, 125 s gives "02:05",
        // 3725 s gives "1:02:05" and 90000 s gives "25:00:00".
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}" : $"{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>Время в виде чч:мм:сс с часами не короче двух знаков.</summary>
    public static string Clock(double seconds)
    {
        // The same clamping and truncation apply here, but hours are always shown. For example,
        // 3725 s gives "01:02:05" and 0.4 s gives "00:00:00".
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>
    /// This shares the culture used by TextFormat, so dates and numbers are formatted alike.
    /// </summary>
    private static readonly CultureInfo Russian = TextFormat.Culture;

    /// <summary>
    /// DateTime is the clock time at the stored offset, not converted to the machine's local zone.
    /// Date, DateTime and Time below all print that clock time.
    /// </summary>
    public static string Date(DateTimeOffset time) => time.DateTime.ToString("dd.MM.yyyy", Russian);

    public static string DateTime(DateTimeOffset time) => time.DateTime.ToString("dd.MM.yyyy HH:mm:ss", Russian);

    public static string Time(DateTimeOffset time) => time.DateTime.ToString("HH:mm:ss", Russian);

    public static string Number(double value, int decimals) => TextFormat.Number(value, decimals);

    public static string Fixed(double value, int decimals) => TextFormat.Fixed(value, decimals);

    /// <summary>Значение с явным знаком.</summary>
    public static string FixedSigned(double value, int decimals) => TextFormat.Signed(value, decimals);

    /// <summary>
    /// The serial number is appended only when it is not blank.
    /// </summary>
    public static string Unit(GensetPassport passport) => string.IsNullOrWhiteSpace(passport.SerialNumber) ? passport.Name : $"{passport.Name} № {passport.SerialNumber}";

    /// <summary>
    /// When the set has a blank name, its document is shown instead.
    /// </summary>
    public static string Norms(NormSet norms) => string.IsNullOrWhiteSpace(norms.Name) ? norms.Document : norms.Name;

    public static bool HasNorms(NormSet norms) => norms.HasObjectNorms;

    public static string DcKind(DcSourceKind kind) => DcSourceKinds.Caption(kind);

    public static string BatteryKind(BatteryKind kind) => BatteryKinds.Caption(kind);

    /// <summary>Причина окончания разряда — строка в протоколе.</summary>
    public static string DischargeEnd(DischargeStats stats) => stats.End switch
    {
        global::MivoNia.Core.Trials.DischargeEnd.EndVoltage => "напряжение достигло конечного" + (stats.EndNote is not null ? $" — {stats.EndNote}" : string.Empty),
        global::MivoNia.Core.Trials.DischargeEnd.Duration => "время проверки автономии истекло",
        global::MivoNia.Core.Trials.DischargeEnd.Operator => "разряд завершён оператором досрочно",
        global::MivoNia.Core.Trials.DischargeEnd.Cell => $"напряжение элемента{(stats.EndCell is int cell ? $" № {cell}" : string.Empty)} достигло предела{(stats.EndCellV is double cellVolts ? $": {Fixed(cellVolts, 2)} В" : string.Empty)}",
        _ => "испытание прервано",
    };
}

/// <summary>Что выводить в протоколе сверх данных измерений.</summary>
public sealed record ProtocolOptions
{
    /// <summary>Организация из настроек.</summary>
    public string Organization { get; init; } = string.Empty;

    /// <summary>Адрес организации.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Строка с реквизитами организации.</summary>
    public string Details { get; init; } = string.Empty;

    /// <summary>Логотип организации для шапки страницы.</summary>
    public byte[]? Logo { get; init; }

    /// <summary>Имя файла без расширения; пусто — сгенерированное.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Графика для PDF; <see langword="null"/> — без графиков, как для Excel и Word.</summary>
    public IProtocolGraphics? Graphics { get; init; }

    /// <summary>Дата формирования протокола; пусто — текущее время.</summary>
    public DateTimeOffset? Issued { get; init; }

    /// <summary>Дата составления первоначального документа; пусто — момент этого экспорта.</summary>
    public DateTimeOffset? FirstIssued { get; init; }

    /// <summary>Показывать ли в заголовке отсылку к методике.</summary>
    public bool Methodology { get; init; } = true;

    /// <summary>Программа-сервис, сформировавшие протокол; пусто — не помечать.</summary>
    public ProtocolIssuer? Issuer { get; init; }
}

/// <summary>Программа-сервис, сформировавшие протокол: <c>[П]</c> — десктоп, <c>[О]</c> — MIVONIA cloud.</summary>
/// <param name="Place">Где сформирован протокол.</param>
/// <param name="Version">Версия программы или сайта.</param>
public sealed record ProtocolIssuer(ProtocolPlace Place, string Version)
{
    /// <summary>Метка места: П — десктоп, О — MIVONIA cloud.</summary>
    public string Index => Place is ProtocolPlace.Cloud ? "О" : "П";

    /// <summary>Текст метки под реквизитами.</summary>
    public string Text => Place is ProtocolPlace.Cloud ? $"MIVONIA cloud, сайт {Version}" : $"программа {Version}";
}
