/*
 * Builds a fixed catalog of built-in trial programs: generator programs filtered by drive type,
 * plus a 400 Hz aerodrome source, a DC source and two battery checks. The catalog is built once,
 * on the first access to All, and is cached from then on. Find hands out a clone of a catalog
 * entry instead of the shared instance. Step lists are assembled from the Step factory and its
 * defaults. Sectioned copies a block of steps and labels its first step with a section title, and
 * Optional ties a step to a program option key. The acceptance programs are built by joining the
 * step blocks that the single-purpose programs use.
 */
namespace MivoNia.Core.Trials;

/// <summary>
/// Встроенные программы испытаний, выведенные из методик:
/// ГОСТ 31540-2012, ГОСТ ISO 8528-5/-6, ГОСТ Р 52782-2007 и ГОСТ 33115-2014.
/// </summary>
public static class BuiltInPrograms
{
    /// <summary>
    /// Section titles that Sectioned sets on the first step of a block. Later steps in the block
    /// are left without a title.
    /// </summary>
    private const string LoadCurve = "Нагрузочная характеристика";
    private const string Transients = "Переходные процессы";
    private const string LoadRun = "Работа под нагрузкой";

    /// <summary>
    /// Ids of the programs that are built outside the Program factory. These are public so callers
    /// can refer to those programs by name.
    /// </summary>
    public const string BatteryDischargeId = "b1";
    public const string BatteryAutonomyId = "b2";
    public const string DirectCurrentId = "d1";
    public const string AerodromeId = "a1";

    // Встроенные ключи опций; состав опций каждой программы — в её описании.
    public const string OptionCurrentLimit = "current-limit";
    /// <summary>
    /// Each key is used both as a ProgramOption.Key and, through Optional, on the steps it
    /// controls; OptionPowerFactor marks no step and supplies a PowerFactorSpec instead.
    /// </summary>
    public const string OptionEngineStart = "engine-start";
    public const string OptionPowerFactor = "pf";
    public const string OptionStep160 = "step160";
    public const string OptionOverload = "overload";

    /// <summary>
    /// Build runs once, on the first read of All. Lazy's default mode is ExecutionAndPublication,
    /// so concurrent first reads still build the catalog only once.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<TrialProgram>> Programs = new(Build);

    /// <summary>
    /// Holds every entry of GostSets and IsoSets together; only P1 uses it.
    /// </summary>
    private static readonly string[] Reciprocating =
    [
        "iso8528-5-g1", "iso8528-5-g2", "iso8528-5-g3",
        "gost33115-g1", "gost33115-g2", "gost33115-g3",
        "gost-r-55006-1", "gost-r-55006-2",
        "iso8528-12-c3", "iso8528-12-c4",
    ];

    /// <summary>
    /// Used by P2, together with "none", and by P7 without it.
    /// </summary>
    private static readonly string[] GostSets =
    [
        "gost33115-g1", "gost33115-g2", "gost33115-g3",
        "gost-r-55006-1", "gost-r-55006-2",
    ];

    /// <summary>
    /// Used by P3, together with "none", and by P8 without it.
    /// </summary>
    private static readonly string[] IsoSets =
    [
        "iso8528-5-g1", "iso8528-5-g2", "iso8528-5-g3",
        "iso8528-12-c3", "iso8528-12-c4",
    ];

    /// <summary>
    /// Each battery program spreads this list into its own new list, so the two programs do not
    /// share one NormSets instance.
    /// </summary>
    private static readonly List<string> BatterySets =
    [
        "battery-service", "battery-new-1", "battery-new-5", "battery-none",
    ];

    /// <summary>
    /// Returns the cached instances themselves, unlike Find, so any change made to them is seen by
    /// every later caller.
    /// </summary>
    public static IReadOnlyList<TrialProgram> All => Programs.Value;

    /// <summary>
    /// Does a linear scan with exact string equality on Id and returns null when there is no match.
    /// The null-conditional operator calls Clone only on a match, so callers can edit the result
    /// without touching the catalog.
    /// </summary>
    public static TrialProgram? Find(string id) =>
        All.FirstOrDefault(program => program.Id == id)?.Clone();

    /// <summary>
    /// The list order here is the order of All. Each step helper builds a new list on every call,
    /// so programs share no step objects. P8 and P9 skip the opening idle step of the ISO block,
    /// because the load curve block before it already ends at level 0.
    /// </summary>
    private static List<TrialProgram> Build() =>
    [
        Program("p1", "П1. Нагрузочная характеристика",
            "ГОСТ 31540-2012, испытания 109, 110; ГОСТ ISO 8528-6-2017, 6.7.4.1",
            ProgramDrives.Any,
            [.. Reciprocating, "gtu-gost29328", "none"],
            "gost33115-g2", LoadCurveSteps()),

        Program("p2", "П2. Наброс и сброс по ГОСТ 31540",
            "ГОСТ 31540-2012, испытания 111, 112",
            ProgramDrives.Reciprocating, [.. GostSets, "none"],
            "gost33115-g2", GostTransientSteps()),

        Program("p3", "П3. Наброс и сброс по ГОСТ ISO 8528-5",
            "ГОСТ ISO 8528-5-2017; ГОСТ 31540-2012, испытание 112",
            ProgramDrives.Any, [.. IsoSets, "gtu-gost29328", "none"],
            "iso8528-5-g2", IsoTransientSteps()),

        Program("p4", "П4. Работа под нагрузкой — номинал",
            "ГОСТ 31540-2012, испытание 101; ГОСТ ISO 8528-6-2017, 6.7.3",
            ProgramDrives.Any, [], "gost33115-g2", RatedRunSteps()),

        Program("p5", "П5. Проверка аварийного агрегата",
            "ГОСТ ISO 8528-12-2011, 11.3.2",
            ProgramDrives.Reciprocating, [], "iso8528-12-c3",
            EmergencyCheckSteps()),

        Program("p6", "П6. ГТУ — работа под нагрузкой",
            "ГОСТ Р 52782-2007, 7.5, табл. 9", ProgramDrives.Turbine,
            ["gtu-gost29328", "none"],
            "gtu-gost29328", TurbineRunSteps()),

        Program("p7", "П7. Приёмо-сдаточные на месте (ГОСТ 33115)",
            "ГОСТ 33115-2014, табл. 11; методы — ГОСТ 31540-2012",
            ProgramDrives.Reciprocating, [.. GostSets], "gost33115-g2",
            [.. Sectioned(LoadCurveSteps(), LoadCurve),
             .. Sectioned(GostTransientSteps(), Transients),
             .. Sectioned(RatedRunSteps(), LoadRun)]),

        Program("p8", "П8. Приёмо-сдаточные (ISO 8528)",
            "ГОСТ ISO 8528-6-2017; нормы — ГОСТ ISO 8528-5-2017",
            ProgramDrives.Reciprocating, [.. IsoSets], "iso8528-5-g2",
            [.. Sectioned(LoadCurveSteps(), LoadCurve),
             .. Sectioned(IsoTransientSteps().Skip(1), Transients),
             .. Sectioned(RatedRunSteps(), LoadRun)]),

        Program("p8-gtu", "П9. Приёмо-сдаточные ГТУ",
            "ГОСТ ISO 8528-6-2017; ГОСТ 29328-92; ГОСТ Р 52782-2007",
            ProgramDrives.Turbine, ["gtu-gost29328"], "gtu-gost29328",
            [.. Sectioned(LoadCurveSteps(), LoadCurve),
             .. Sectioned(IsoTransientSteps().Skip(1), Transients),
             .. Sectioned(TurbineRunSteps(), LoadRun)]),

        Aerodrome(),
        DirectCurrent(),
        BatteryDischarge(),
        BatteryAutonomy(),
    ];

    /// <summary>
    /// Has a single step at level 100 with HoldMode.Time, a hold of 0 and a table interval of 0
    /// instead of the default 10. Drives is not set; ObjectKind marks the program as a battery
    /// program instead.
    /// </summary>
    private static TrialProgram BatteryDischarge() => new()
    {
        Id = BatteryDischargeId,
        Name = "Б1. Контрольный разряд батареи",
        Basis = "Контрольный (ёмкостной) разряд до конечного напряжения; режим разряда и "
            + "конечное напряжение — по данным изготовителя батареи",
        BuiltIn = true,
        ObjectKind = TrialObjectKind.Battery,
        NormSets = [.. BatterySets],
        DefaultNormSet = "battery-service",
        PowerFactor = new PowerFactorSpec { Mode = PowerFactorMode.Unity },
        Steps =
        [
            Step("Контрольный разряд до конечного напряжения", 100, 0, HoldMode.Time,
                StepChecks.Table | StepChecks.Discharge, tableMin: 0),
        ],
    };

    /// <summary>
    /// Differs from BatteryDischarge only in Id, texts and the Autonomy check, which replaces
    /// Discharge.
    /// </summary>
    private static TrialProgram BatteryAutonomy() => new()
    {
        Id = BatteryAutonomyId,
        Name = "Б2. Проверка автономии батареи",
        Basis = "Разряд нагрузкой и временем автономии по проекту; критерий — "
            + "напряжение не ниже конечного",
        BuiltIn = true,
        ObjectKind = TrialObjectKind.Battery,
        NormSets = [.. BatterySets],
        DefaultNormSet = "battery-service",
        PowerFactor = new PowerFactorSpec { Mode = PowerFactorMode.Unity },
        Steps =
        [
            Step("Проверка автономии", 100, 0, HoldMode.Time,
                StepChecks.Table | StepChecks.Autonomy, tableMin: 0),
        ],
    };

    /// <summary>
    /// Step has no parameters for LevelUnit or Section, so the two optional steps are built first
    /// and then given those values.
    /// </summary>
    private static TrialProgram DirectCurrent()
    {
        // Level 110 is read in LevelUnit.CurrentLimitPercent, not in the step's default unit, and
        // is held for 5 s.
        var currentLimit = Optional(Step("Ограничение тока: 110 % тока ограничения", 110, 5,
            HoldMode.Time, StepChecks.CurrentLimit), OptionCurrentLimit);
        currentLimit.LevelUnit = LevelUnit.CurrentLimitPercent;
        currentLimit.Section = "Ограничение тока";

        // Level 0 with a 10 s hold; the ManufacturerSteps approach replaces the default Auto.
        var engineStart = Optional(Step("Запуск двигателя", 0, 10, HoldMode.Time,
            StepChecks.EngineStart, StepApproach.ManufacturerSteps), OptionEngineStart);
        engineStart.Section = "Запуск двигателя";

        // Step order: load curve, transients and the 30-minute run, each with its own section.
        // Then come the two optional steps, each carrying its own Section because they do not pass
        // through Sectioned. Unload is always last.
        return new TrialProgram
        {
            Id = DirectCurrentId,
            Name = "В1. Источник постоянного тока",
            Basis = "ГОСТ Р 54073-2017, п. 4.5, рис. 9, приложение А, п. 5.2.2.4; ТУ источника",
            BuiltIn = true,
            ObjectKind = TrialObjectKind.DcSource,
            NormSets = ["gost-r-54073-27", "dc-none"],
            DefaultNormSet = "gost-r-54073-27",
            PowerFactor = new PowerFactorSpec { Mode = PowerFactorMode.Unity },
            Options =
            [
                new ProgramOption
                {
                    // Must equal the key that Optional set on currentLimit so the option and its
                    // step stay linked.
                    Key = OptionCurrentLimit,
                    Caption = "Ограничение тока (110 % тока ограничения по паспорту, 5 с)",
                },
                new ProgramOption
                {
                    Key = OptionEngineStart,
                    Caption = "Запуск двигателя (профиль тока из паспорта)",
                },
            ],
            Steps =
            [
                .. Sectioned(
                [
                    Step("Холостой ход", 0, 300, HoldMode.TimeAfterSettled),
                    Step("25 % I ном", 25, 300, HoldMode.TimeAfterSettled),
                    Step("50 % I ном", 50, 300, HoldMode.TimeAfterSettled),
                    Step("75 % I ном", 75, 300, HoldMode.TimeAfterSettled),
                    Step("100 % I ном", 100, 300, HoldMode.TimeAfterSettled),
                ],
                LoadCurve),
                .. Sectioned(
                [
                    Step("Сброс 100 → 10 %", 10, 60, HoldMode.TimeAfterSettled,
                        StepChecks.Transient | StepChecks.Steady,
                        StepApproach.Jump, TransientQuantities.Both),
                    Step("Наброс 10 → 100 %", 100, 60, HoldMode.TimeAfterSettled,
                        StepChecks.Transient | StepChecks.Steady,
                        StepApproach.Jump, TransientQuantities.Both),
                    Step("Сброс 100 → 50 %", 50, 30, HoldMode.TimeAfterSettled,
                        StepChecks.Transient, StepApproach.Jump, TransientQuantities.Both),
                    Step("Наброс 50 → 100 %", 100, 30, HoldMode.TimeAfterSettled,
                        StepChecks.Transient, StepApproach.Jump, TransientQuantities.Both),
                ],
                Transients),
                .. Sectioned(
                [
                    Step("Номинальный ток, 30 мин", 100, 1800, HoldMode.TimeAfterSettled,
                        StepChecks.Steady | StepChecks.Table, tableMin: 5),
                ],
                LoadRun),
                currentLimit,
                engineStart,
                Unload(),
            ],
        };
    }

    /// <summary>
    /// The base power factor is Unity, and only the "pf" option switches it to Rated. The three
    /// step160 steps go from 10 to 160 and back to 10 %. They have no Section, so they fall under
    /// the Transients section. The overload step uses HoldMode.Time with a 1-minute table interval
    /// and comes just before Unload.
    /// </summary>
    private static TrialProgram Aerodrome() => new()
    {
        Id = AerodromeId,
        Name = "А1. Аэродромный источник 400 Гц",
        Basis = "ГОСТ Р 54073-2017, п. 4.5, табл. 1, рис. 4 и 5, приложение А",
        BuiltIn = true,
        ObjectKind = TrialObjectKind.Aerodrome,
        NormSets = ["gost-r-54073-115", "gost-r-54073-230", "aerodrome-none"],
        DefaultNormSet = "gost-r-54073-115",
        PowerFactor = new PowerFactorSpec { Mode = PowerFactorMode.Unity },
        Options =
        [
            new ProgramOption
            {
                // This is the only option with a PowerFactor, and no step is tagged with this key.
                Key = OptionPowerFactor,
                Caption = "cos φ 0,8 (индуктивная нагрузка)",
                PowerFactor = new PowerFactorSpec { Mode = PowerFactorMode.Rated },
            },
            new ProgramOption
            {
                Key = OptionStep160,
                Caption = "Наброс и сброс 10 ↔ 160 %",
            },
            new ProgramOption
            {
                Key = OptionOverload,
                Caption = "Перегрузка 125 %, 5 мин",
            },
        ],
        Steps =
        [
            .. Sectioned(
            [
                Step("Холостой ход", 0, 300, HoldMode.TimeAfterSettled),
                Step("25 % P ном", 25, 300, HoldMode.TimeAfterSettled),
                Step("50 % P ном", 50, 300, HoldMode.TimeAfterSettled),
                Step("75 % P ном", 75, 300, HoldMode.TimeAfterSettled),
                Step("100 % P ном", 100, 300, HoldMode.TimeAfterSettled),
            ],
            LoadCurve),
            .. Sectioned(
            [
                Step("Сброс 100 → 10 %", 10, 60, HoldMode.TimeAfterSettled,
                    StepChecks.Transient | StepChecks.Steady,
                    StepApproach.Jump, TransientQuantities.Both),
                Step("Наброс 10 → 100 %", 100, 60, HoldMode.TimeAfterSettled,
                    StepChecks.Transient | StepChecks.Steady,
                    StepApproach.Jump, TransientQuantities.Both),
            ],
            Transients),
            Optional(Step("Сброс 100 → 10 % перед набросом 160 %", 10, 30,
                HoldMode.TimeAfterSettled, StepChecks.Steady, StepApproach.Jump), OptionStep160),
            Optional(Step("Наброс 10 → 160 %", 160, 30, HoldMode.TimeAfterSettled,
                StepChecks.Transient, StepApproach.Jump), OptionStep160),
            Optional(Step("Сброс 160 → 10 %", 10, 60, HoldMode.TimeAfterSettled,
                StepChecks.Transient | StepChecks.Steady, StepApproach.Jump), OptionStep160),
            .. Sectioned(
            [
                Step("Номинальная нагрузка, 30 мин", 100, 1800, HoldMode.TimeAfterSettled,
                    StepChecks.Steady | StepChecks.Table, tableMin: 5),
            ],
            LoadRun),
            Optional(Step("Перегрузка 125 %, 5 мин", 125, 300, HoldMode.Time,
                StepChecks.Steady | StepChecks.Table, tableMin: 1), OptionOverload),
            Unload(),
        ],
    };

    /// <summary>
    /// Changes the given step and returns the same instance; it does not make a copy.
    /// </summary>
    private static TrialStep Optional(TrialStep step, string option)
    {
        step.Option = option;
        return step;
    }

    /// <summary>
    /// Idle steps hold for 60 s and load steps for 300 s, all with the default Steady check. The 10
    /// % step is limited by OnlyWithMethod to the Gost31540 transient method.
    /// </summary>
    private static List<TrialStep> LoadCurveSteps() =>
    [
        Step("Холостой ход", 0, 60, HoldMode.TimeAfterSettled),
        Step("10 % P ном", 10, 300, HoldMode.TimeAfterSettled,
            onlyWith: TransientMethod.Gost31540),
        Step("25 % P ном", 25, 300, HoldMode.TimeAfterSettled),
        Step("50 % P ном", 50, 300, HoldMode.TimeAfterSettled),
        Step("75 % P ном", 75, 300, HoldMode.TimeAfterSettled),
        Step("100 % P ном", 100, 300, HoldMode.TimeAfterSettled),
        Step("Холостой ход после сброса со 100 %", 0, 60, HoldMode.TimeAfterSettled),
    ];

    /// <summary>
    /// Each Level is the target after the change named in the caption. The start level is the
    /// previous step's Level, so the order 100→10→100→50→10→50→100→0 matters. The four steps
    /// between 50 and 10/100 check only the voltage transient.
    /// </summary>
    private static List<TrialStep> GostTransientSteps() =>
    [
        Step("Выход на 100 %", 100, 60, HoldMode.TimeAfterSettled,
            StepChecks.Steady, StepApproach.ManufacturerSteps),
        Step("Сброс 100 → 10 %", 10, 30, HoldMode.TimeAfterSettled,
            StepChecks.Transient | StepChecks.Steady, StepApproach.Jump),
        Step("Наброс 10 → 100 %", 100, 30, HoldMode.TimeAfterSettled,
            StepChecks.Transient | StepChecks.Steady, StepApproach.Jump),
        Step("Сброс 100 → 50 %", 50, 30, HoldMode.TimeAfterSettled,
            StepChecks.Transient, StepApproach.Jump, TransientQuantities.Voltage),
        Step("Сброс 50 → 10 %", 10, 30, HoldMode.TimeAfterSettled,
            StepChecks.Transient, StepApproach.Jump, TransientQuantities.Voltage),
        Step("Наброс 10 → 50 %", 50, 30, HoldMode.TimeAfterSettled,
            StepChecks.Transient, StepApproach.Jump, TransientQuantities.Voltage),
        Step("Наброс 50 → 100 %", 100, 30, HoldMode.TimeAfterSettled,
            StepChecks.Transient, StepApproach.Jump, TransientQuantities.Voltage),
        Step("Сброс 100 → 0 %", 0, 60, HoldMode.TimeAfterSettled,
            StepChecks.Transient | StepChecks.Steady, StepApproach.Jump),
    ];

    /// <summary>
    /// The two jump steps keep the Auto approach and set EvaluateEachStep. P8 and P9 drop the first
    /// idle step with Skip(1).
    /// </summary>
    private static List<TrialStep> IsoTransientSteps() =>
    [
        Step("Холостой ход", 0, 60, HoldMode.TimeAfterSettled),
        Step("Наброс 0 → 100 %", 100, 60, HoldMode.TimeAfterSettled,
            StepChecks.Transient | StepChecks.Steady,
            evaluateEach: true),
        Step("Сброс 100 → 0 %", 0, 60, HoldMode.TimeAfterSettled,
            StepChecks.Transient | StepChecks.Steady,
            evaluateEach: true),
    ];

    /// <summary>
    /// Holds 100 % for 3600 s with power correction and the default 10-minute table interval, then
    /// unloads.
    /// </summary>
    private static List<TrialStep> RatedRunSteps() =>
    [
        Step("Номинальная нагрузка, 60 мин", 100, 3600, HoldMode.TimeAfterSettled,
            StepChecks.Steady | StepChecks.Table | StepChecks.PowerCorrection,
            StepApproach.ManufacturerSteps),
        Unload(),
    ];

    /// <summary>
    /// Holds 50 % for 3600 s, with no power correction, then unloads.
    /// </summary>
    private static List<TrialStep> EmergencyCheckSteps() =>
    [
        Step("Нагрузка 50 %, 60 мин", 50, 3600, HoldMode.TimeAfterSettled,
            StepChecks.Steady | StepChecks.Table, StepApproach.ManufacturerSteps),
        Unload(),
    ];

    /// <summary>
    /// Holds 100 % for 1800 s with a 5-minute table interval, plus power correction and turbine
    /// stability checks.
    /// </summary>
    private static List<TrialStep> TurbineRunSteps() =>
    [
        Step("Номинальная нагрузка, 30 мин", 100, 1800, HoldMode.TimeAfterSettled,
            StepChecks.Steady | StepChecks.Table | StepChecks.PowerCorrection
            | StepChecks.TurbineStability, StepApproach.ManufacturerSteps,
            tableMin: 5),
        Unload(),
    ];

    /// <summary>
    /// Goes to level 0 with a zero hold, HoldMode.Time and no checks. This is the closing step of
    /// the run blocks and of the A1 and B1 programs.
    /// </summary>
    private static TrialStep Unload() =>
        Step("Снятие нагрузки", 0, 0, HoldMode.Time, StepChecks.None,
            StepApproach.ManufacturerSteps);

    /// <summary>
    /// Gives every step its defaults unless an argument overrides them. For example, Step("25 % P
    /// ном", 25, 300) gets Hold TimeAfterSettled, Checks Steady, approach Auto, transient Both,
    /// EvaluateEachStep false, a table interval of 10 and no method limit. Level holds the number
    /// written in the caption.
    /// </summary>
    private static TrialStep Step(string caption, double level, double holdS,
        HoldMode hold = HoldMode.TimeAfterSettled, StepChecks checks = StepChecks.Steady,
        StepApproach approach = StepApproach.Auto, TransientQuantities transient =
        TransientQuantities.Both, bool evaluateEach = false, double tableMin = 10,
        TransientMethod? onlyWith = null) =>
        new()
        {
            Caption = caption,
            Level = level,
            HoldS = holdS,
            Hold = hold,
            Checks = checks,
            Approach = approach,
            Transient = transient,
            EvaluateEachStep = evaluateEach,
            TableIntervalMin = tableMin,
            OnlyWithMethod = onlyWith,
        };

    /// <summary>
    /// Select is lazy, so the clones are made when the collection expression spreads the result
    /// inside Build. The input steps are never changed. Only the copy at index 0 gets the title;
    /// the others keep whatever Section their source had.
    /// </summary>
    private static IEnumerable<TrialStep> Sectioned(
        IEnumerable<TrialStep> steps,
        string section) =>
        steps.Select(
            (step, index) =>
            {
                var copy = step.Clone();
                if (index == 0)
                {
                    copy.Section = section;
                }

                return copy;
            });

    /// <summary>
    /// Every generator program gets BuiltIn, its Drives and a Rated power factor. It sets no
    /// ObjectKind and no Options, and stores normSets and steps as given.
    /// </summary>
    private static TrialProgram Program(
        string id,
        string name,
        string basis,
        ProgramDrives drives,
        List<string> normSets,
        string defaultNorms,
        List<TrialStep> steps) => new()
    {
        Id = id,
        Name = name,
        Basis = basis,
        BuiltIn = true,
        Drives = drives,
        NormSets = normSets,
        DefaultNormSet = defaultNorms,
        PowerFactor = new PowerFactorSpec { Mode = PowerFactorMode.Rated },
        Steps = steps,
    };
}
