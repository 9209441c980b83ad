/*
 * Builds the fixed catalogue of trial norm sets that the rest of the program looks up by Id. The
 * catalogue covers generator sets under ISO 8528-5, ISO 8528-12, GOST 33115 and GOST R 55006, a
 * gas-turbine set, aerodrome 115/200 V and 230/400 V supplies, a 27 V DC supply, batteries, and
 * one limit-free set per kind of source. Build assembles all of them once, through the Lazy in
 * Sets, the first time All or Find is read; All then returns that same list on every call, while
 * Find returns what Clone gives for one entry. Each set's Rows come from the Row helper, and the
 * aerodrome and DC sets also carry NormEnvelope curves built point by point with Point.
 * Class-indexed families are produced from parallel arrays, one entry per class, so one column of
 * a norm table reads across one array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MivoNia.Core.Trials;

/// <summary>
/// Встроенные наборы норм испытаний.
///
/// Тексты в статьях — транскрибированные из нормативов, не переписанные своими словами. Не исправлять.
/// </summary>
public static class BuiltInNorms
{
    /// <summary>
    /// Id of the generator-side set with no limits: its Method is Iso8528 and its only row is the
    /// LoadHeld tolerance of 5 with the GOST 31540 reference.
    /// </summary>
    public const string NoneId = "none";

    /// <summary>ГТУ: ГОСТ 29328-92 и ГОСТ Р 52782-2007, остальное — по ТУ.</summary>
    public const string TurbineId = "gtu-gost29328";

    /// <summary>Внешний источник питания ВС 115/200 В 400 Гц — ГОСТ Р 54073-2017 (табл. 1, рис. 4–7).</summary>
    public const string Aerodrome115Id = "gost-r-54073-115";

    /// <summary>Внешний источник питания ВС 230/400 В 400 Гц — ГОСТ Р 54073-2017 (табл. 1 — удвоенные значения напряжений).</summary>
    public const string Aerodrome230Id = "gost-r-54073-230";

    /// <summary>Аэродромный источник без норм — только измерения.</summary>
    public const string AerodromeNoneId = "aerodrome-none";

    /// <summary>Внешний источник питания ВС 27 В постоянного тока — ГОСТ Р 54073-2017 (п. 4.5, рис. 9 и 11, п. 5.2.2.4 — запуск двигателя).</summary>
    public const string Dc27Id = "gost-r-54073-27";

    /// <summary>Источник постоянного тока без норм — только измерения.</summary>
    public const string DcNoneId = "dc-none";

    /// <summary>Батарея новая, первый цикл: открытые свинцово-кислотные — ГОСТ Р МЭК 60896-11-2015, 14.10; VRLA — ГОСТ Р МЭК 60896-22-2015,
    /// табл. 15 (у каждого образца во всех режимах).</summary>
    public const string BatteryNewFirstId = "battery-new-1";

    /// <summary>Батарея новая к 5-му циклу, ГОСТ Р МЭК 60623-2019 (никель-кадмиевые) и ГОСТ Р МЭК 62620-2016 (литий-ионные) — допускается
    /// до пяти циклов, испытание заканчивают на первом, выполнившем требование.</summary>
    public const string BatteryNewFifthId = "battery-new-5";

    /// <summary>Батарея в эксплуатации ≥ 80 % — РД 34.50.502-91, табл. 8, открытые свинцово-кислотные типа СН (не меньше 80 % через 10 лет эксплуатации).
    /// Для всех прочих типов заданного критерия нет — это число программы.</summary>
    public const string BatteryServiceId = "battery-service";

    /// <summary>
    /// Id of the battery set that sets no Rows in Build, so it holds only a name, a note and Method
    /// Battery.
    /// </summary>
    public const string BatteryNoneId = "battery-none";

    /// <summary>
    /// Document value shared by the aerodrome and DC sets; their rows spell out the same standard
    /// with clause numbers in their own literal references.
    /// </summary>
    private const string Gost54073 = "ГОСТ Р 54073-2017";
    /// <summary>
    /// Iso5, Gost55006 and Iso12 are the Reference of the rows in their builders that cite the
    /// table as a whole; rows citing a footnote, or a G2 value of another standard, spell their
    /// reference out as a literal.
    /// </summary>
    private const string Iso5 = "ГОСТ ISO 8528-5-2017, табл. 4";
    private const string Gost33115 = "ГОСТ 33115-2014, табл. 3";
    private const string Gost55006 = "ГОСТ Р 55006-2012, табл. 3";
    private const string Iso12 = "ГОСТ ISO 8528-12-2011, табл. 3";

    /// <summary>
    /// Reference on the LoadHeld row of the generator sets (ISO 8528-5, ISO 8528-12, GOST 33115,
    /// GOST R 55006, the turbine set and NoneId); the aerodrome and DC sets use
    /// OwnLoadHeldReference instead.
    /// </summary>
    private const string LoadHeldReference = "ГОСТ 31540-2012, 5.13";

    /// <summary>
    /// Reference for the LoadHeld row in the five aerodrome and DC sets, the limit-free
    /// AerodromeNoneId and DcNoneId included.
    /// </summary>
    private const string OwnLoadHeldReference = "методика комплекса";

    /// <summary>
    /// Returns the list built once by Build, so callers get the same NormSet objects on every read,
    /// whereas Find passes its match through Clone before returning it.
    /// </summary>
    public static IReadOnlyList<NormSet> All => Sets.Value;

    /// <summary>
    /// Compares Id with ordinal, case-sensitive string equality and takes the first match in Build
    /// order, so "iso8528-5-G1" finds nothing and a duplicate Id would shadow later sets. When
    /// nothing matches, FirstOrDefault gives null, the ?. skips Clone and Find returns null.
    /// </summary>
    public static NormSet? Find(string id) => All.FirstOrDefault(set => set.Id == id)?.Clone();

    /// <summary>
    /// Lazy with its default thread-safety mode runs Build at most once, even when several threads
    /// read All together; if Build throws, Lazy caches that exception and rethrows it on every
    /// later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<NormSet>> Sets = new(Build);

    /// <summary>
    /// Appends 21 sets in a fixed order: the class-indexed generator families, the turbine set,
    /// NoneId, the two aerodrome sets, AerodromeNoneId, the 27 V set, DcNoneId and the four battery
    /// sets. That order is what All lists and what Find searches.
    /// </summary>
    private static List<NormSet> Build()
    {
        var sets = new List<NormSet>();
        // AddRange enumerates each iterator builder to the end here, so an array shorter than its
        // class list throws IndexOutOfRangeException out of Build, not later when a set is read.
        sets.AddRange(Iso85285());
        sets.AddRange(Gost33115Sets());
        sets.AddRange(Gost55006Sets());
        sets.AddRange(Iso852812());
        sets.Add(Turbine());

        // Class is empty here and in the other limit-free sets while Document is a dash; the
        // LoadHeld row is the one limit this set keeps.
        var none = new NormSet
        {
            Id = NoneId,
            Name = "Без норм — только измерения",
            Document = "—",
            Class = string.Empty,
            Method = TransientMethod.Iso8528,
            BuiltIn = true,
            Rows = [Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, LoadHeldReference)],
        };
        sets.Add(none);

        // The argument is the rated phase voltage, from which Aerodrome derives Id, labels and
        // scaled limits; these two calls give the two aerodrome Ids, and any third value would
        // reuse one of them.
        sets.Add(Aerodrome(115));
        sets.Add(Aerodrome(230));

        // Same shape as NoneId, but with Method Gost54073 like the aerodrome sets, a note listing
        // what is only measured, and OwnLoadHeldReference on its LoadHeld row.
        var free = new NormSet
        {
            Id = AerodromeNoneId,
            Name = "Аэродромный источник без норм — только измерения",
            Document = "—",
            Class = string.Empty,
            Method = TransientMethod.Gost54073,
            BuiltIn = true,
            Note = "Фазные напряжения, частота, небаланс, коэффициент искажения и переходы — только измерения, без оценки.",
            Rows = [Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, OwnLoadHeldReference)],
        };
        sets.Add(free);

        // DirectCurrent27 reads the DcMath start tables at this point, so those tables must be
        // usable whenever Build first runs.
        sets.Add(DirectCurrent27());

        // DC counterpart of AerodromeNoneId with Method DirectCurrent; its note tells users to
        // derive their own set from this one for a source's own figures.
        var freeDirect = new NormSet
        {
            Id = DcNoneId,
            Name = "Источник постоянного тока без норм — только измерения",
            Document = "—",
            Class = string.Empty,
            Method = TransientMethod.DirectCurrent,
            BuiltIn = true,
            Note = "Напряжение, отклонение от уставки, переходы, ток ограничения и запуск двигателя — только измерения, без оценки. " +
                "Числа ТУ источника — свой набор на основе этого.",
            Rows = [Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, OwnLoadHeldReference)],
        };
        sets.Add(freeDirect);

        // Battery takes the capacity percent once and uses it both in the note text and as the
        // BatteryCapacity limit, so 95 here shows up in both places.
        sets.Add(Battery(BatteryNewFirstId, "Батарея новая: ёмкость ≥ 95 % (1-й цикл)",
            "новая батарея, первый цикл разряда", 95,
            "Новая батарея, первый цикл: открытые свинцово-кислотные — ГОСТ Р МЭК 60896-11-2015, 14.10; VRLA — ГОСТ Р МЭК 60896-22-2015, " +
            "табл. 15 (у каждого образца во всех режимах). Никель-кадмиевым и литий-ионным стандарты задают 100 % — набор «к 5-му циклу»."));
        // 100 is the capacity floor for this set; the sources text ends with the VRLA figure, so
        // the note says which battery kind it does not fit.
        sets.Add(Battery(BatteryNewFifthId, "Батарея новая: ёмкость ≥ 100 % (к 5-му циклу)",
            "новая батарея, к пятому циклу разряда", 100,
            "Новая батарея: открытые свинцово-кислотные — на пятом цикле (ГОСТ Р МЭК 60896-11-2015, 14.10); никель-кадмиевые " +
            "(ГОСТ Р МЭК 60623-2019, табл. 5) и литий-ионные (ГОСТ Р МЭК 62620-2016, табл. 2) — допускается до пяти циклов, " +
            "испытание заканчивают на первом, выполнившем требование. VRLA стандарт задаёт 95 % (ГОСТ Р МЭК 60896-22-2015, табл. 15)."));
        // 80 feeds the same two places; the sources text names a 70 % figure for another type, but
        // no row carries that number.
        sets.Add(Battery(BatteryServiceId, "Батарея в эксплуатации: ёмкость ≥ 80 %", "батарея в эксплуатации", 80,
            "Открытые свинцово-кислотные типа СН — через 10 лет эксплуатации (РД 34.50.502-91, табл. 8; типа СК — не меньше 70 % через 15 лет, " +
            "свой набор). Для остальных типов стандарты критерия в эксплуатации не задают — это число программы."));
        // No Rows initializer is given, so Rows keeps whatever default NormSet gives it and this
        // set grades nothing.
        sets.Add(new NormSet
        {
            Id = BatteryNoneId,
            Name = "Аккумуляторная батарея без норм — только измерения",
            Document = "—",
            Class = string.Empty,
            Method = TransientMethod.Battery,
            BuiltIn = true,
            Note = "Ёмкость, время разряда и автономия — только измерения, без оценки. Свои критерии — свой набор на основе этого.",
        });
        // Returned as a List, while Lazy exposes it only as IReadOnlyList; the NormSet objects
        // inside are still the ones All hands out.
        return sets;
    }

    /// <summary>
    /// Builds a battery set with two rows, BatteryCapacity AtLeast percent and AutonomyHeld
    /// Required 1, both with empty references because the standards are cited in sources instead.
    /// sources is spliced into Note between two fixed sentences, after percent formatted by
    /// TrialText.Number with 3 as its second argument; for BatteryNewFirstId that value is 95.
    /// Class holds the variant phrase and Document is a dash.
    /// </summary>
    private static NormSet Battery(string id, string name, string variant, double percent, string sources) => new()
    {
        Id = id,
        Name = name,
        Document = "—",
        Class = variant,
        Method = TransientMethod.Battery,
        BuiltIn = true,
        Note = $"Контрольный разряд: ёмкость (у свинцово-кислотных — приведённая к опорной температуре) — не меньше {TrialText.Number(percent, 3)} % " +
               $"номинальной. {sources} Проверка автономии: напряжение всё время не ниже конечного.",
        Rows =
        [
            Row(TrialIndicator.BatteryCapacity, NormLimit.AtLeast, percent, string.Empty),
            Row(TrialIndicator.AutonomyHeld, NormLimit.Required, 1, string.Empty),
        ],
    };

    /// <summary>Внешний источник питания 27 В постоянного тока — ГОСТ Р 54073-2017. Установившиеся числа — п. 4.5, переходы — огибающая рис. 9
    /// (приложение А), запуск двигателя — п. 5.2.2.4, ненормальная огибающая рис. 11 — граница прерывания. Точность стабилизации, провал и
    /// выброс, время восстановления, ток ограничения — справочно (это числа ТУ источника, свой набор).</summary>
    private static NormSet DirectCurrent27()
    {
        // RatedPhaseVoltageV is 27 for this DC set, the same property the aerodrome sets fill with
        // 115 or 230.
        var set = new NormSet
        {
            Id = Dc27Id,
            Name = "ГОСТ Р 54073-2017, внешний источник 27 В",
            Document = Gost54073,
            Class = "внешний источник 27 В",
            Method = TransientMethod.DirectCurrent,
            BuiltIn = true,
            RatedPhaseVoltageV = 27,
            Note = "Нормы на соединителе внешнего питания воздушного судна: установившееся напряжение — п. 4.5, переходы — огибающая рис. 9 " +
                   "(приложение А), запуск двигателя — п. 5.2.2.4. Ненормальная огибающая рис. 11 — граница прерывания испытания. " +
                   "Точность стабилизации, провал и выброс, время восстановления, ток ограничения — справочно (числа ТУ — свой набор).",
        };
        // With Range, value is the lower bound and max the upper, so the steady row here is
        // 27–29.4 V. The start rows read entries 0 and 1 of DcMath.GostStartDips, so that table
        // needs at least two entries or Build throws. The start-voltage floor is the level of
        // entry 0.
        set.Rows =
        [
            Row(TrialIndicator.DcVoltage, NormLimit.Range, 27, "ГОСТ Р 54073-2017, п. 4.5", max: 29.4),
            Row(TrialIndicator.VoltageEnvelope, NormLimit.Required, 1, "ГОСТ Р 54073-2017, рис. 9, приложение А"),
            Row(TrialIndicator.StartMinVoltage, NormLimit.AtLeast, DcMath.GostStartDips[0].Item1, "ГОСТ Р 54073-2017, п. 5.2.2.4"),
            StartRow(TrialIndicator.StartDip, DcMath.GostStartDips[0].Item1, DcMath.GostStartDips[0].Item2),
            StartRow(TrialIndicator.StartDip, DcMath.GostStartDips[1].Item1, DcMath.GostStartDips[1].Item2),
            StartRow(TrialIndicator.StartRecovery, DcMath.GostStartRecovery.Item1, DcMath.GostStartRecovery.Item2),
            Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, OwnLoadHeldReference),
        ];
        // Normal curve first, abnormal second, each point given as time in seconds, upper bound,
        // lower bound. The normal curve ends at 0.1 s with upper 29.4 V, which equals the maximum
        // of the steady DcVoltage Range. The abnormal curve has LogTime set and two points at 7 s,
        // where its lower bound steps from 0 to 20 V.
        set.Envelopes = [DirectCurrentVoltage(), DirectCurrentAbnormalVoltage()];
        return set;
    }

    /// <summary>Нормальная огибающая напряжения 27 В постоянного тока, ГОСТ Р 54073-2017, рис. 9.</summary>
    public static NormEnvelope DirectCurrentVoltage() => new()
    {
        Quantity = EnvelopeQuantity.Voltage,
        Reference = "ГОСТ Р 54073-2017, рис. 9",
        Points =
        [
            Point(0, 65, 12),
            Point(0.02, 65, 12),
            Point(0.1, 29.4, 24),
        ],
    };

    /// <summary>Ненормальная огибающая напряжения 27 В постоянного тока, ГОСТ Р 54073-2017, рис. 11 —
    /// граница прерывания испытания.</summary>
    public static NormEnvelope DirectCurrentAbnormalVoltage() => new()
    {
        Quantity = EnvelopeQuantity.Voltage,
        Abnormal = true,
        LogTime = true,
        Reference = "ГОСТ Р 54073-2017, рис. 11",
        Points =
        [
            Point(0.01, 65, 0),
            Point(0.1, 65, 0),
            Point(1, 31.5, 0),
            Point(7, 31.5, 0),
            Point(7, 31.5, 20),
        ],
    };

    /// <summary>Строка допуска времени запуска двигателя «не больше» ГОСТ Р 54073-2017, п. 5.2.2.4, на уровне тока.</summary>
    private static NormRow StartRow(TrialIndicator indicator, double level, double maxS)
    {
        // The time tolerance goes into Value under AtMost, and the current level is set on Level
        // after Row returns because Row has no parameter for it. For example, StartRow(indicator,
        // level, maxS) yields a row with Value maxS and Level level.
        var row = Row(indicator, NormLimit.AtMost, maxS, "ГОСТ Р 54073-2017, п. 5.2.2.4");
        row.Level = level;
        return row;
    }

    /// <summary>Идентификатор встроенного набора по номинальному напряжению фазы.</summary>
    public static string AerodromeIdFor(double ratedPhaseVoltageV) =>
        ratedPhaseVoltageV > 170 ? Aerodrome230Id : Aerodrome115Id;

    /// <summary>
    /// Builds one aerodrome set from the rated phase voltage. The same value selects Id, labels,
    /// voltage limits and scaling of the voltage envelopes, while the frequency limits and curves
    /// stay identical for both ratings.
    /// </summary>
    private static NormSet Aerodrome(double phaseVoltage)
    {
        // Ratio to the 115 V base: 115 gives 1 and 230 gives 2, so the phase-voltage range becomes
        // 113–119 V or 226–238 V and the unbalance limit 3 or 6.
        double knob = phaseVoltage / 115;
        // knob > 1.5 means a phase voltage above 172.5 V; the same test picks the Id, the labels
        // and the doubled-voltage note, so these three always agree. AerodromeIdFor splits at 170
        // V instead.
        string record = knob > 1.5 ? "230/400 В" : "115/200 В";
        var set = new NormSet
        {
            Id = knob > 1.5 ? Aerodrome230Id : Aerodrome115Id,
            Name = "ГОСТ Р 54073-2017, внешний источник " + record,
            Document = Gost54073,
            Class = "внешний источник " + record,
            Method = TransientMethod.Gost54073,
            BuiltIn = true,
            RatedPhaseVoltageV = phaseVoltage,
        };
        // Note is assigned after the initializer because it reads knob; the suffix about doubled
        // voltages is added only for the 230/400 V set.
        set.Note = "Нормы на соединителе внешнего питания воздушного судна: установившееся — п. 4.5 и табл. 1, переходы — огибающие рис. 4 и 5 " +
                   "(приложение А). Ненормальные огибающие рис. 5 и 7 — границы прерывания испытания." +
                   (knob > 1.5 ? " Для 230/400 В напряжения ×2 (табл. 1, примечание 2)." : string.Empty);
        // Only the voltage rows multiply by knob, so FrequencyValue 380–420 Hz and the 5 % THD
        // limit are the same for both ratings. The range maximum 119 × knob equals the last upper
        // point of the normal voltage envelope before scaling is applied to both.
        set.Rows =
        [
            Row(TrialIndicator.PhaseVoltage, NormLimit.Range, 113d * knob, "ГОСТ Р 54073-2017, п. 4.5", max: 119d * knob),
            Row(TrialIndicator.FrequencyValue, NormLimit.Range, 380, "ГОСТ Р 54073-2017, табл. 1", max: 420),
            Row(TrialIndicator.PhaseVoltageUnbalance, NormLimit.AtMost, 3d * knob, "ГОСТ Р 54073-2017, табл. 1"),
            Row(TrialIndicator.VoltageThdLoad, NormLimit.AtMost, 5, "ГОСТ Р 54073-2017, табл. 1 (первичные источники, линейная симметричная нагрузка)"),
            Row(TrialIndicator.VoltageEnvelope, NormLimit.Required, 1, "ГОСТ Р 54073-2017, рис. 4, приложение А"),
            Row(TrialIndicator.FrequencyEnvelope, NormLimit.Required, 1, "ГОСТ Р 54073-2017, рис. 5"),
            Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, OwnLoadHeldReference),
        ];
        // The two voltage curves go through Scaled(knob), and the two frequency curves are used as
        // built; normal curves come before abnormal ones. The normal frequency curve ends at 2 s
        // with 420/380 Hz, the same band as FrequencyValue. The abnormal curves change their
        // bounds at 7 s through two points that share that time.
        set.Envelopes =
        [
            AerodromeVoltage().Scaled(knob),
            AerodromeFrequency(),
            AerodromeAbnormalVoltage().Scaled(knob),
            AerodromeAbnormalFrequency(),
        ];
        return set;
    }

    /// <summary>Нормальная огибающая напряжения аэродромного источника 115/200 В, ГОСТ Р 54073-2017, рис. 4. 230/400 В — её ×2.</summary>
    public static NormEnvelope AerodromeVoltage() => new()
    {
        Quantity = EnvelopeQuantity.Voltage,
        Reference = "ГОСТ Р 54073-2017, рис. 4",
        Points =
        [
            Point(0, 155, 80),
            Point(0.02, 155, 80),
            Point(0.1, 119, 108),
        ],
    };

    /// <summary>Нормальная огибающая частоты аэродромного источника, ГОСТ Р 54073-2017, рис. 5.</summary>
    public static NormEnvelope AerodromeFrequency() => new()
    {
        Quantity = EnvelopeQuantity.Frequency,
        LogTime = true,
        Reference = "ГОСТ Р 54073-2017, рис. 5",
        Points =
        [
            Point(0.01, 450, 350),
            Point(0.2, 450, 350),
            Point(2, 420, 380),
        ],
    };

    /// <summary>Ненормальная огибающая напряжения аэродромного источника 115/200 В, ГОСТ Р 54073-2017, рис. 7 — границы прерывания.
    /// 230/400 В — её ×2.</summary>
    public static NormEnvelope AerodromeAbnormalVoltage() => new()
    {
        Quantity = EnvelopeQuantity.Voltage,
        Abnormal = true,
        LogTime = true,
        Reference = "ГОСТ Р 54073-2017, рис. 7",
        Points =
        [
            Point(0.01, 165, 0),
            Point(0.1, 165, 0),
            Point(1, 125, 0),
            Point(7, 125, 0),
            Point(7, 125, 100),
        ],
    };

    /// <summary>Ненормальная огибающая частоты аэродромного источника, ГОСТ Р 54073-2017, рис. 5 — границы прерывания.</summary>
    public static NormEnvelope AerodromeAbnormalFrequency() => new()
    {
        Quantity = EnvelopeQuantity.Frequency,
        Abnormal = true,
        LogTime = true,
        Reference = "ГОСТ Р 54073-2017, рис. 5",
        Points =
        [
            Point(0.01, 480, 320),
            Point(7, 480, 320),
            Point(7, 430, 370),
        ],
    };

    /// <summary>
    /// Arguments are time in seconds, upper bound and lower bound, in that order. Every envelope in
    /// this class lists its points by non-decreasing time, and equal times mark a step.
    /// </summary>
    private static EnvelopePoint Point(double time, double upper, double lower) => new()
    {
        TimeS = time,
        Upper = upper,
        Lower = lower,
    };

    /// <summary>
    /// Yields one set each for G1, G2 and G3, reading eleven value arrays at the same index as
    /// iso5Classes; every array needs at least as many entries as iso5Classes, or the loop throws.
    /// </summary>
    private static IEnumerable<NormSet> Iso85285()
    {
        // Class names feed Id in lower case, so G2 gives "iso8528-5-g2", while Name and Class keep
        // the upper-case form.
        string[] iso5Classes = ["G1", "G2", "G3"];
        double[] iso5Droop = [8, 5, 3];
        double[] iso5Band = [2.5, 1.5, 0.5];
        double[] iso5Steady = [5, 2.5, 1];
        double[] iso5FreqDown = [18, 12, 10];
        // Up-step frequency limits are split by drive: the Diesel and Gas rows take these two
        // arrays with their own footnote references, and each set carries both rows.
        double[] iso5FreqUpDiesel = [-15, -10, -7];
        double[] iso5FreqUpGas = [-25, -20, -15];
        double[] iso5VoltDown = [35, 25, 20];
        double[] iso5VoltUp = [-25, -20, -15];
        double[] iso5FreqRec = [10, 5, 3];
        // Halved where used: G1 gives 3.5 / 2 = 1.75 for FrequencyRecoveryBand, and G2 and G3 give
        // 1.
        double[] iso5Alpha = [3.5, 2, 2];
        double[] iso5VoltRec = [10, 6, 4];
        for (int index = 0; index < iso5Classes.Length; index++)
        {
            // Down-step transient and recovery rows carry size Full, while Up-step rows leave size
            // Any. Up limits are negative numbers under AtLeast and Down limits positive numbers
            // under AtMost. iso5Steady feeds both VoltageAllPoints and VoltageRecoveryBand, and
            // iso5FreqRec and iso5VoltRec each feed one row per direction.
            yield return new NormSet
            {
                Id = "iso8528-5-" + iso5Classes[index].ToLowerInvariant(),
                Name = "ГОСТ ISO 8528-5-2017, класс " + iso5Classes[index],
                Document = "ГОСТ ISO 8528-5-2017",
                Class = iso5Classes[index],
                Method = TransientMethod.Iso8528,
                BuiltIn = true,
                Note = "Наброс — любой допустимой ступенью; сброс — «≈100 %», меньшие сбросы — только измерение. G4 — свой набор.",
                Rows =
                [
                    Row(TrialIndicator.Droop, NormLimit.AtMost, iso5Droop[index], Iso5),
                    Row(TrialIndicator.FrequencyBand, NormLimit.AtMost, iso5Band[index], Iso5, from: 20, to: 100),
                    Row(TrialIndicator.VoltageAllPoints, NormLimit.Within, iso5Steady[index], Iso5),
                    Row(TrialIndicator.VoltageUnbalance, NormLimit.AtMost, 1, Iso5),
                    Row(TrialIndicator.TransientFrequency, NormLimit.AtMost, iso5FreqDown[index], Iso5, direction: NormDirection.Down, size: NormStepSize.Full),
                    Row(TrialIndicator.TransientFrequency, NormLimit.AtLeast, iso5FreqUpDiesel[index], "ГОСТ ISO 8528-5-2017, табл. 4, сноска d",
                        direction: NormDirection.Up, drive: NormDrive.Diesel),
                    Row(TrialIndicator.TransientFrequency, NormLimit.AtLeast, iso5FreqUpGas[index], "ГОСТ ISO 8528-5-2017, табл. 4, сноска e",
                        direction: NormDirection.Up, drive: NormDrive.Gas),
                    Row(TrialIndicator.TransientVoltage, NormLimit.AtMost, iso5VoltDown[index], Iso5, direction: NormDirection.Down, size: NormStepSize.Full),
                    Row(TrialIndicator.TransientVoltage, NormLimit.AtLeast, iso5VoltUp[index], Iso5, direction: NormDirection.Up),
                    Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, iso5FreqRec[index], Iso5, direction: NormDirection.Up),
                    Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, iso5FreqRec[index], Iso5, direction: NormDirection.Down, size: NormStepSize.Full),
                    Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, iso5VoltRec[index], Iso5, direction: NormDirection.Up),
                    Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, iso5VoltRec[index], Iso5, direction: NormDirection.Down, size: NormStepSize.Full),
                    Row(TrialIndicator.FrequencyRecoveryBand, NormLimit.Within, iso5Alpha[index] / 2, "ГОСТ ISO 8528-5-2017, табл. 4 (α / 2)"),
                    Row(TrialIndicator.VoltageRecoveryBand, NormLimit.Within, iso5Steady[index], "ГОСТ ISO 8528-5-2017, табл. 4 (δU ст)"),
                    Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, LoadHeldReference),
                ],
            };
        }
    }

    /// <summary>
    /// Yields GOST 33115 sets for G1–G3 from seventeen value arrays indexed like g33115Classes, all
    /// with Method Gost31540. Array names do not always match the row they feed: g33115U75 is the
    /// Down frequency transient limit and g33115UDown the diesel Up frequency limit, so follow the
    /// Row call when changing a value.
    /// </summary>
    private static IEnumerable<NormSet> Gost33115Sets()
    {
        string[] g33115Classes = ["G1", "G2", "G3"];
        double[] g33115Steady1 = [3, 1.5, 1];
        double[] g33115Steady2 = [2, 1, 0.5];
        double[] g33115BalMax = [5, 3, 2];
        double[] g33115BalTyp = [30, 20, 15];
        double[] g33115U25 = [5, 4, 3];
        double[] g33115U50 = [15, 10, 8];
        double[] g33115U50Rec = [3, 2, 1];
        double[] g33115U75 = [10, 8, 6];
        double[] g33115U100 = [6, 5, 3];
        double[] g33115UDown = [-10, -8, -6];
        double[] g33115FDown = [7, 5, 3];
        double[] g33115FUp = [-25, -20, -15];
        double[] g33115FUpGas = [9, 7, 5];
        double[] g33115SteadyU0 = [2, 1.5, 1];
        double[] g33115SteadyU25 = [1.5, 1, 0.5];
        double[] g33115Droop = [8, 5, 3];
        double[] g33115Thd = [16, 10, 5];
        for (int index = 0; index < g33115Classes.Length; index++)
        {
            // Note gains the G1 sentence only at index 0. Steady voltage rows cover 10–25 % and
            // 25–100 % load, steady frequency rows 0–25 % and 25–100 %, and both pairs share the
            // 25 % boundary. Each transient voltage row, of size Full or Half, is followed by a
            // VoltageRecovery row of the same size, and frequency rows are split by direction and,
            // for Up, by drive.
            yield return new NormSet
            {
                Id = "gost33115-" + g33115Classes[index].ToLowerInvariant(),
                Name = "ГОСТ 33115-2014, класс " + g33115Classes[index],
                Document = "ГОСТ 33115-2014",
                Class = g33115Classes[index],
                Method = TransientMethod.Gost31540,
                BuiltIn = true,
                Note = "Отклонения — в % от номинальных значений. Для ступенчатого включения нагрузки переходные нормы — по ТУ " +
                       "(свой набор или ISO 8528-5). G4 — свой набор." +
                       (index == 0 ? " В таблице стандарта у G1 «+3» для 10–25 %, принято ±3." : string.Empty),
                Rows =
                [
                    Row(TrialIndicator.SteadyVoltage, NormLimit.Within, g33115Steady1[index], "ГОСТ 33115-2014, табл. 3, п. 1а", from: 10, to: 25),
                    Row(TrialIndicator.SteadyVoltage, NormLimit.Within, g33115Steady2[index], "ГОСТ 33115-2014, табл. 3, п. 1б", from: 25, to: 100),
                    Row(TrialIndicator.VoltageLoadChange, NormLimit.Within, g33115BalMax[index], "ГОСТ 33115-2014, табл. 3, п. 2"),
                    Row(TrialIndicator.TransientVoltage, NormLimit.Within, g33115BalTyp[index], "ГОСТ 33115-2014, табл. 3, п. 3а", size: NormStepSize.Full),
                    Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, g33115U25[index], "ГОСТ 33115-2014, табл. 3, п. 3а", size: NormStepSize.Full),
                    Row(TrialIndicator.TransientVoltage, NormLimit.Within, g33115U50[index], "ГОСТ 33115-2014, табл. 3, п. 3б", size: NormStepSize.Half),
                    Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, g33115U50Rec[index], "ГОСТ 33115-2014, табл. 3, п. 3б", size: NormStepSize.Half),
                    Row(TrialIndicator.TransientFrequency, NormLimit.AtMost, g33115U75[index], "ГОСТ 33115-2014, табл. 3, п. 4а", direction: NormDirection.Down, size: NormStepSize.Full),
                    Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, g33115U100[index], "ГОСТ 33115-2014, табл. 3, п. 4а", direction: NormDirection.Down, size: NormStepSize.Full),
                    Row(TrialIndicator.TransientFrequency, NormLimit.AtLeast, g33115UDown[index], "ГОСТ 33115-2014, табл. 3, п. 4б1", direction: NormDirection.Up, size: NormStepSize.Full, drive: NormDrive.Diesel),
                    Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, g33115FDown[index], "ГОСТ 33115-2014, табл. 3, п. 4б1", direction: NormDirection.Up, size: NormStepSize.Full, drive: NormDrive.Diesel),
                    Row(TrialIndicator.TransientFrequency, NormLimit.AtLeast, g33115FUp[index], "ГОСТ 33115-2014, табл. 3, п. 4б2", direction: NormDirection.Up, size: NormStepSize.Full, drive: NormDrive.Gas),
                    Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, g33115FUpGas[index], "ГОСТ 33115-2014, табл. 3, п. 4б2", direction: NormDirection.Up, size: NormStepSize.Full, drive: NormDrive.Gas),
                    Row(TrialIndicator.SteadyFrequency, NormLimit.Within, g33115SteadyU0[index], "ГОСТ 33115-2014, табл. 3, п. 5б", from: 0, to: 25),
                    Row(TrialIndicator.SteadyFrequency, NormLimit.Within, g33115SteadyU25[index], "ГОСТ 33115-2014, табл. 3, п. 5а", from: 25, to: 100),
                    Row(TrialIndicator.Droop, NormLimit.AtMost, g33115Droop[index], "ГОСТ 33115-2014, табл. 3, п. 7"),
                    Row(TrialIndicator.VoltageThd, NormLimit.AtMost, g33115Thd[index], "ГОСТ 33115-2014, табл. 3, п. 8а"),
                    Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, LoadHeldReference),
                ],
            };
        }
    }

    /// <summary>
    /// Two variants: index 0 takes the first, stricter value of each pair and index 1 the second.
    /// Id takes the code, giving "gost-r-55006-1" and "gost-r-55006-2". The transient voltage
    /// limits 20 and 10 are literals shared by both variants.
    /// </summary>
    private static IEnumerable<NormSet> Gost55006Sets()
    {
        string[] g55006Codes = ["1", "2"];
        string[] g55006Options = ["1-е значения (строже)", "2-е значения"];
        // g55006Steady1 is the VoltageLoadChange limit, g55006Steady3 the 10–25 % SteadyVoltage
        // band and g55006Steady2 the 25–100 % one. g55006U50 and g55006U50Rec are the
        // SteadyFrequency bands, and g55006U75 and g55006U100 the frequency transient and recovery
        // limits.
        double[] g55006Steady1 = [2, 5];
        double[] g55006Steady2 = [0.5, 1];
        double[] g55006Steady3 = [1, 1.5];
        double[] g55006U10 = [2, 3];
        double[] g55006U25 = [1, 2];
        double[] g55006U50 = [1, 1.5];
        double[] g55006U50Rec = [0.5, 1];
        double[] g55006U75 = [6, 8];
        double[] g55006U100 = [3, 5];
        double[] g55006Thd = [5, 10];
        for (int index = 0; index < g55006Codes.Length; index++)
        {
            // Note inserts the sentence about stations without a voltage corrector only at index
            // 1, between two fixed sentences. Every row here keeps Direction and Drive at Any.
            yield return new NormSet
            {
                Id = "gost-r-55006-" + g55006Codes[index],
                Name = "ГОСТ Р 55006-2012, " + g55006Options[index],
                Document = "ГОСТ Р 55006-2012",
                Class = g55006Options[index],
                Method = TransientMethod.Gost31540,
                BuiltIn = true,
                Note = "Нормы даны парами, какое значение применяется — по ТУ станции. " +
                       (index == 1 ? "±5 % при изменении нагрузки — для станций без корректора напряжения. " : string.Empty) +
                       "Для THD в стандарте три значения — 5, 10, 16 (третье — своим набором). Для двигателей с турбонаддувом и " +
                       "станций больше 200 кВт ступени наброса и переходные нормы — по ТУ.",
                Rows =
                [
                    Row(TrialIndicator.VoltageLoadChange, NormLimit.Within, g55006Steady1[index], Gost55006),
                    Row(TrialIndicator.SteadyVoltage, NormLimit.Within, g55006Steady3[index], Gost55006, from: 10, to: 25),
                    Row(TrialIndicator.SteadyVoltage, NormLimit.Within, g55006Steady2[index], Gost55006, from: 25, to: 100),
                    Row(TrialIndicator.TransientVoltage, NormLimit.Within, 20, Gost55006, size: NormStepSize.Full),
                    Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, g55006U10[index], Gost55006, size: NormStepSize.Full),
                    Row(TrialIndicator.TransientVoltage, NormLimit.Within, 10, Gost55006, size: NormStepSize.Half),
                    Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, g55006U25[index], Gost55006, size: NormStepSize.Half),
                    Row(TrialIndicator.SteadyFrequency, NormLimit.Within, g55006U50[index], Gost55006, from: 10, to: 25),
                    Row(TrialIndicator.SteadyFrequency, NormLimit.Within, g55006U50Rec[index], Gost55006, from: 25, to: 100),
                    Row(TrialIndicator.TransientFrequency, NormLimit.Within, g55006U75[index], Gost55006, size: NormStepSize.Full),
                    Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, g55006U100[index], Gost55006, size: NormStepSize.Full),
                    Row(TrialIndicator.VoltageThd, NormLimit.AtMost, g55006Thd[index], Gost55006),
                    Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, LoadHeldReference),
                ],
            };
        }
    }

    /// <summary>
    /// Yields classes 3 and 4. Only droop, frequency band, steady voltage and the two transient
    /// voltage limits come from arrays; the rest are fixed values, several cited as ISO 8528-5 G2
    /// as the note says.
    /// </summary>
    private static IEnumerable<NormSet> Iso852812()
    {
        string[] iso12Classes = ["3", "4"];
        double[] iso12Droop = [5, 4];
        double[] iso12Band = [1.5, 0.5];
        double[] iso12Steady = [2.5, 1];
        double[] iso12UDown = [20, 10];
        double[] iso12UUp = [-15, -10];
        for (int index = 0; index < iso12Classes.Length; index++)
        {
            // Kept as a List because class 4 gets one more row appended before the set is yielded.
            // iso12Steady feeds both VoltageAllPoints and VoltageRecoveryBand, as in the ISO
            // 8528-5 sets.
            var rows = new List<NormRow>
            {
                Row(TrialIndicator.Droop, NormLimit.AtMost, iso12Droop[index], Iso12),
                Row(TrialIndicator.FrequencyBand, NormLimit.AtMost, iso12Band[index], Iso12, from: 20, to: 100),
                Row(TrialIndicator.VoltageAllPoints, NormLimit.Within, iso12Steady[index], Iso12),
                Row(TrialIndicator.VoltageUnbalance, NormLimit.AtMost, 1, "ГОСТ ISO 8528-5-2017, табл. 4, G2"),
                Row(TrialIndicator.TransientFrequency, NormLimit.AtMost, 12, "ГОСТ ISO 8528-5-2017, табл. 4, G2", direction: NormDirection.Down, size: NormStepSize.Full),
                Row(TrialIndicator.TransientFrequency, NormLimit.AtLeast, -10, Iso12, direction: NormDirection.Up),
                Row(TrialIndicator.TransientVoltage, NormLimit.AtMost, iso12UDown[index], Iso12, direction: NormDirection.Down, size: NormStepSize.Full),
                Row(TrialIndicator.TransientVoltage, NormLimit.AtLeast, iso12UUp[index], Iso12, direction: NormDirection.Up),
                Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, 5, "ГОСТ ISO 8528-5-2017, табл. 4, G2", direction: NormDirection.Up),
                Row(TrialIndicator.FrequencyRecovery, NormLimit.AtMost, 5, "ГОСТ ISO 8528-5-2017, табл. 4, G2", direction: NormDirection.Down, size: NormStepSize.Full),
                Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, 4, Iso12, direction: NormDirection.Up),
                Row(TrialIndicator.VoltageRecovery, NormLimit.AtMost, 4, Iso12, direction: NormDirection.Down, size: NormStepSize.Full),
                Row(TrialIndicator.FrequencyRecoveryBand, NormLimit.Within, 1, "ГОСТ ISO 8528-5-2017, табл. 4, G2 (α / 2)"),
                Row(TrialIndicator.VoltageRecoveryBand, NormLimit.Within, iso12Steady[index], "ГОСТ ISO 8528-12-2011, табл. 3 (δU ст)"),
                Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, LoadHeldReference),
            };
            // Index 1 is class 4, the only class that gets a VoltageThd limit of 5; it is added
            // after LoadHeld, so it ends that class's row list.
            if (index == 1)
            {
                rows.Add(Row(TrialIndicator.VoltageThd, NormLimit.AtMost, 5, Iso12));
            }

            // Id is "iso8528-12-c" plus the class number, for example "iso8528-12-c4", and Class
            // repeats the word and number that end Name.
            yield return new NormSet
            {
                Id = "iso8528-12-c" + iso12Classes[index],
                Name = "ГОСТ ISO 8528-12-2011, класс " + iso12Classes[index],
                Document = "ГОСТ ISO 8528-12-2011",
                Class = "класс " + iso12Classes[index],
                Method = TransientMethod.Iso8528,
                BuiltIn = true,
                Note = "Аварийные установки для систем безопасности; остальные значения — класс G2 по ГОСТ ISO 8528-5.",
                Rows = rows,
            };
        }
    }

    /// <summary>
    /// Droop Range 4 to 5 is stored as Value 4 and High 5. NoTrip receives
    /// NormDirection.Down by position, as the direction argument.
    /// </summary>
    private static NormSet Turbine()
    {
        // Method is Iso8528, as for the generator sets. The SteadyFrequency and SteadyVoltage rows
        // here have no load band, so their LoadFromPercent and LoadToPercent stay null, unlike the
        // GOST 33115 and GOST R 55006 rows for the same indicators.
        var set = new NormSet
        {
            Id = TurbineId,
            Name = "ГТУ: ГОСТ 29328-92 и ГОСТ Р 52782-2007, остальное — по ТУ",
            Document = "ГОСТ 29328-92",
            Class = "по ТУ",
            Method = TransientMethod.Iso8528,
            BuiltIn = true,
            Note = "Переходные отклонения, время восстановления и ступени наброса — по ТУ: свой набор на основе этого.",
            Rows =
            [
                Row(TrialIndicator.Droop, NormLimit.Range, 4, "ГОСТ 29328-92, 2.2.7", max: 5),
                Row(TrialIndicator.NoTrip, NormLimit.Required, 1, "ГОСТ 29328-92, 2.2.6", NormDirection.Down),
                Row(TrialIndicator.StabilityFrequency, NormLimit.Within, 1, "ГОСТ Р 52782-2007, табл. 9"),
                Row(TrialIndicator.SteadyFrequency, NormLimit.Within, 2, "ГОСТ Р 52782-2007, табл. 9"),
                Row(TrialIndicator.SteadyVoltage, NormLimit.Within, 1, "ГОСТ Р 52782-2007, табл. 9"),
                Row(TrialIndicator.LoadHeld, NormLimit.Within, 5, LoadHeldReference),
            ],
        };
        return set;
    }

    /// <summary>
    /// max becomes High, and only Range rows in this file pass it. from and to become a load band
    /// in percent and stay null for rows with no band. direction, size and drive default to Any.
    /// </summary>
    private static NormRow Row(
        TrialIndicator indicator, NormLimit limit, double value, string reference,
        NormDirection direction = NormDirection.Any, NormStepSize size = NormStepSize.Any,
        double? from = null, double? to = null, NormDrive drive = NormDrive.Any, double? max = null) => new()
    {
        Indicator = indicator,
        Limit = limit,
        Value = value,
        High = max,
        Reference = reference,
        Direction = direction,
        StepSize = size,
        LoadFromPercent = from,
        LoadToPercent = to,
        Drive = drive,
    };
}
