using System.Collections.Immutable;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Модель входа нагрузки. Секция — это именованная группа ступеней одного типа нагрузки.
/// Участок без таблицы секций выглядит как ровно одна подразумеваемая секция, поэтому
/// запись уставок всегда адресуется парой вход + секция.
/// </summary>
public sealed class LoadInputModel
{
    public const int MaximumSteps = 500;

    /// <summary>Ёмкость маски команд в битах.</summary>
    public const int MaximumMaskBits = 1024;

    /// <summary>
    /// 1024 mask bits make 32 double words of 32 bits or 64 words of 16 bits, so these two must
    /// change together with MaximumMaskBits.
    /// </summary>
    public const int MaximumMaskDwords = 32;
    public const int MaximumMaskWords = 64;

    /// <summary>
    /// Section index of every global step, parallel to the other per-step lists; SectionOf reads
    /// it, so it needs exactly one entry per step.
    /// </summary>
    private readonly int[] stepSections;

    internal LoadInputModel(
        int index,
        string id,
        string name,
        SupplyKind supply,
        bool hasSections,
        IReadOnlyList<SectionSpec> sections,
        MaskSpec mask,
        InputCoefficients coefficients,
        ByteOrder byteOrder,
        IReadOnlyList<double>? ratedVoltages = null)
    {
        Index = index;
        Id = id;
        Name = name;
        Supply = supply;
        HasSections = hasSections;
        Coefficients = coefficients;
        RatedVoltages = ratedVoltages ?? [];

        // All per-step lists are appended in the same loop across every section, so one global
        // step index addresses the same step in each list.
        var stepNominals = new List<long>();
        var elements = new List<int?>();
        var stepKinds = new List<LoadKind>();
        var stepBits = new List<int>();
        var stepStates = new List<StepStateSlot>();
        var stepCounters = new List<int?>();
        var stepSections = new List<int>();
        var sectionModels = new List<StepSectionModel>(sections.Count);

        foreach (var section in sections)
        {
            // The section is built before its steps are appended. At this point stepNominals.Count
            // is the global index of its first step, and sectionModels.Count is the index it will
            // get when it is added below.
            var sectionModel = new StepSectionModel(
                this,
                sectionModels.Count,
                section.Id,
                section.Name,
                section.Kind,
                stepNominals.Count,
                section.Nominals.Count,
                section.StartBit,
                section.StatesAddress,
                section.StatesType,
                section.CountersAddress,
                section.Nominals.Sum(),
                section.ToleranceMinus ?? StepSectionModel.DefaultToleranceMinus,
                section.TolerancePlus ?? StepSectionModel.DefaultTolerancePlus)
            {
                FirstNumber = section.FirstNumber ?? 1,
            };

            for (var stepIndex = 0; stepIndex < section.Nominals.Count; stepIndex++)
            {
                stepNominals.Add(section.Nominals[stepIndex]);

                // A missing elements table, an entry past its end, or a count of zero or less all
                // give null.
                elements.Add(section.Elements is { } stepElements && stepIndex < stepElements.Count && stepElements[stepIndex] > 0
                    ? stepElements[stepIndex]
                    : null);

                stepKinds.Add(section.Kind);
                // Command bits run on from the section start bit: start bit 8 with three steps
                // gives bits 8, 9 and 10.
                stepBits.Add(section.StartBit + stepIndex);
                stepStates.Add(StepStateSlot.Of(section.StatesAddress, stepIndex, section.StatesType, byteOrder));
                // Each step's counter takes two registers: base 100 gives 100, 102, 104.
                stepCounters.Add(section.CountersAddress is { } counterBase
                    ? counterBase + stepIndex * 2
                    : null);
                // This is recorded before the section is added, so the count here still equals
                // this section's index.
                stepSections.Add(sectionModels.Count);
            }

            sectionModels.Add(sectionModel);
        }

        Sections = sectionModels;
        StepNominals = stepNominals;
        StepKinds = stepKinds;
        StepBits = stepBits;
        StepStates = stepStates;
        StepCounterAddresses = stepCounters;
        StepElements = elements;
        this.stepSections = [.. stepSections];

        // Active and reactive powers come from the input coefficients for each kind and nominal,
        // so they need not equal the nominals.
        var stepCount = stepNominals.Count;
        var active = new long[stepCount];
        var reactive = new long[stepCount];
        for (var step = 0; step < stepCount; step++)
        {
            (active[step], reactive[step]) = coefficients.Powers(stepKinds[step], stepNominals[step]);
        }

        long SumNominals(LoadKind kind) => Enumerable.Range(0, stepNominals.Count)
            .Where(step => stepKinds[step] == kind)
            .Sum(step => stepNominals[step]);

        StepActiveW = active;
        StepReactiveVar = reactive;
        // The order follows LoadKinds.All, not the order of the steps. Kinds with no steps are
        // left out.
        Kinds = LoadKinds.All.Where(stepKinds.Contains).ToArray();
        NominalPowerW = SumNominals(LoadKind.Active);
        // Only active steps are summed here. Active power computed for inductive or capacitive
        // steps is not included.
        CalculatedActivePowerW = Enumerable.Range(0, stepCount)
            .Where(step => stepKinds[step] == LoadKind.Active)
            .Sum(step => active[step]);
        NominalInductiveVar = SumNominals(LoadKind.Inductive);
        NominalCapacitiveVar = SumNominals(LoadKind.Capacitive);

        // The bit count passed is the highest step bit plus one, so bits 8 to 10 give 11. With no
        // steps, DefaultIfEmpty makes it 0.
        Mask = new InputMaskModel(
            mask.Address,
            mask.Unit,
            mask.Size,
            mask.CommandBit,
            stepBits.Select(bit => bit + 1).DefaultIfEmpty().Max());
        // The second mask keeps the unit, size and bit count of Mask and differs only in its
        // address and the absence of a command bit.
        HideMask = mask.HideAddress is { } hideAddress
            ? Mask with { Address = hideAddress, CommandBit = false }
            : null;
    }

    public int Index { get; }

    public string Id { get; }

    public string Name { get; }

    /// <summary>Среда питания: переменный или оперативный постоянный ток.</summary>
    public SupplyKind Supply { get; }

    /// <summary>Номинальные напряжения среды питания установки В.</summary>
    public IReadOnlyList<double> RatedVoltages { get; }

    /// <summary>
    /// Номинальное напряжение, ближайшее к измеренному (на логарифмической шкале), или
    /// null, когда у установки нет таблицы номинальных напряжений.
    /// </summary>
    public double? RatedVoltageFor(double measured) =>
        RatedVoltages.Count == 0 || measured <= 0
            ? null
            : RatedVoltages.MinBy(voltage => Math.Abs(Math.Log(measured / voltage)));

    /// <summary>Количество единиц ступени; null, когда оно не задано в карте.</summary>
    public IReadOnlyList<int?> StepElements { get; }

    /// <summary>Разграничены ли ступени по секциям нагрузки.</summary>
    public bool HasSections { get; }

    /// <summary>Секции ступеней в порядке карты; без таблицы секций — одна подразумеваемая.</summary>
    public IReadOnlyList<StepSectionModel> Sections { get; }

    /// <summary>Номинальные мощности ступеней в порядке карты, Вт или вар.</summary>
    public IReadOnlyList<long> StepNominals { get; }

    /// <summary>Типы ступеней в порядке карты.</summary>
    public IReadOnlyList<LoadKind> StepKinds { get; }

    /// <summary>Активные мощности ступеней в порядке карты, Вт.</summary>
    public IReadOnlyList<long> StepActiveW { get; }

    /// <summary>Реактивные мощности ступеней в порядке карты, вар.</summary>
    public IReadOnlyList<long> StepReactiveVar { get; }

    public int StepCount => StepNominals.Count;

    /// <summary>Типы нагрузки, встречающиеся в карте, в порядке описания.</summary>
    public IReadOnlyList<LoadKind> Kinds { get; }

    public bool HasReactive => Kinds.Any(kind => LoadKinds.IsReactive(kind));

    public bool Has(LoadKind kind) => Kinds.Contains(kind);

    /// <summary>
    /// Номинальная активная мощность установки: сумма номинальных мощностей активных
    /// ступеней, Вт.
    /// </summary>
    public long NominalPowerW { get; }

    /// <summary>
    /// Номинальная активная мощность, рассчитанная по установленным ступеням с
    /// коэффициентами пересчёта входа.
    /// </summary>
    public long CalculatedActivePowerW { get; }

    /// <summary>Номинальная индуктивная реактивная мощность установки, вар.</summary>
    public long NominalInductiveVar { get; }

    /// <summary>Номинальная ёмкостная реактивная мощность установки, вар.</summary>
    public long NominalCapacitiveVar { get; }

    /// <summary>Номинальная реактивная мощность указанного типа, вар; у активной установки нет.</summary>
    public long NominalReactiveVar(LoadKind kind) => kind switch
    {
        LoadKind.Inductive => NominalInductiveVar,
        LoadKind.Capacitive => NominalCapacitiveVar,
        _ => 0,
    };

    /// <summary>Бит выполнения команды каждой ступени в маске.</summary>
    public IReadOnlyList<int> StepBits { get; }

    /// <summary>Место состояния каждой ступени.</summary>
    public IReadOnlyList<StepStateSlot> StepStates { get; }

    /// <summary>Адрес счётчика каждой ступени; null, если вход их не имеет.</summary>
    public IReadOnlyList<int?> StepCounterAddresses { get; }

    /// <summary>Имеет ли вход счётчики ступеней.</summary>
    public bool HasCounters => StepCounterAddresses.Any(address => address is not null);

    public InputMaskModel Mask { get; }

    /// <summary>
    /// Вторая маска входа, без бита команды; null, когда вход её не указывает.
    /// </summary>
    public InputMaskModel? HideMask { get; }

    public InputCoefficients Coefficients { get; }

    public AutoModel? Auto { get; internal set; }

    public IReadOnlyList<ApparatusModel> Apparatus { get; internal set; } = [];

    /// <summary>Секция ступени.</summary>
    public StepSectionModel SectionOf(int step) => Sections[stepSections[step]];

    /// <summary>Номер ступени в секции, как его задаёт карта.</summary>
    public int StepNumber(int step) => step - SectionOf(step).FirstStep + SectionOf(step).FirstNumber;

    /// <summary>
    /// Порядковый номер ступени в секции, счётом с единицы: не обязан совпадать с карточным
    /// <see cref="StepNumber"/>, под который адресуется сообщение об ошибке.
    /// </summary>
    public int StepPosition(int step) => step - SectionOf(step).FirstStep + 1;

    /// <summary>Имя ступени для сообщений об ошибках.</summary>
    public string StepCaption(int step) => HasSections
        ? $"ступень {StepNumber(step)} секции «{SectionOf(step).Name}»"
        : $"ступень {StepNumber(step)}";

    /// <summary>Имена ступеней списком в порядке секций для сообщений об ошибках.</summary>
    public string StepsCaption(IEnumerable<int> steps)
    {
        // Steps are grouped by section, groups follow the section index, and numbers are sorted
        // within a group, giving for example "Секция 1: ступени 1, 2; Секция 2: ступень 5". An
        // empty sequence gives an empty string, and a repeated step repeats its number.
        var parts = steps
            .GroupBy(SectionOf)
            .OrderBy(group => group.Key.Index)
            .Select(group =>
            {
                // Map numbers are used rather than positions, because messages refer to the
                // numbering the map sets.
                var numbers = group.Select(StepNumber).Order().ToArray();
                var names = (numbers.Length == 1 ? "ступень" : "ступени") + " " + string.Join(", ", numbers);
                return HasSections ? $"{group.Key.Name}: {names}" : names;
            });
        return string.Join("; ", parts);
    }

    public string NominalText(int step) => Units.Power(StepNominals[step], StepKinds[step]);

    /// <summary>
    /// Returns the number of mask units that hold the step bits plus an optional command bit,
    /// rounded up. In 16-bit units, 11 bits with a command bit give (11 + 1 + 15) / 16 = 1, and 16
    /// bits with it give 2.
    /// </summary>
    public static int RequiredMaskSize(int bitCount, bool commandBit, MaskUnit unit)
    {
        // No steps need no mask, even when a command bit is requested.
        if (bitCount <= 0)
        {
            return 0;
        }

        var unitBits = MaskUnits.Bits(unit);
        return (bitCount + (commandBit ? 1 : 0) + unitBits - 1) / unitBits;
    }
}

/// <summary>
/// Секция ступеней: название, единый тип ступени и диапазон ступеней входа. Ступени
/// секции идут подряд.
/// </summary>
public sealed class StepSectionModel
{
    /// <summary>
    /// Percent limits used when the section spec leaves its tolerances unset.
    /// </summary>
    public const double DefaultToleranceMinus = 10d;
    public const double DefaultTolerancePlus = 5d;

    /// <summary>Первый номер ступени в секции.</summary>
    public int FirstNumber { get; init; } = 1;

    internal StepSectionModel(
        LoadInputModel input,
        int index,
        string id,
        string name,
        LoadKind kind,
        int firstStep,
        int stepCount,
        int startBit,
        int statesAddress,
        StatesType statesType,
        int? countersAddress,
        long nominal,
        double toleranceMinus = DefaultToleranceMinus,
        double tolerancePlus = DefaultTolerancePlus)
    {
        PowerToleranceMinus = toleranceMinus;
        PowerTolerancePlus = tolerancePlus;
        Input = input;
        Index = index;
        Id = id;
        Name = name;
        Kind = kind;
        FirstStep = firstStep;
        StepCount = stepCount;
        StartBit = startBit;
        StatesAddress = statesAddress;
        StatesType = statesType;
        CountersAddress = countersAddress;
        Nominal = nominal;
    }

    public LoadInputModel Input { get; }

    public int Index { get; }

    public string Id { get; }

    public string Name { get; }

    public LoadKind Kind { get; }

    public int FirstStep { get; }

    public int StepCount { get; }

    public int StartBit { get; }

    public int StatesAddress { get; }

    public StatesType StatesType { get; }

    /// <summary>Адрес счётчиков ступеней; null, если секция их не имеет.</summary>
    public int? CountersAddress { get; }

    /// <summary>Номинальная мощность секции, Вт или вар: сумма номиналов ступеней.</summary>
    public long Nominal { get; }

    /// <summary>Допускаемое отклонение мощности, %, в минус.</summary>
    public double PowerToleranceMinus { get; }

    /// <summary>Допускаемое отклонение мощности, %, в плюс.</summary>
    public double PowerTolerancePlus { get; }

    /// <summary>
    /// Имя оборудования для сообщений об ошибках: «вход/секция», когда вход разбит на
    /// секции, и просто «вход» для участка со сплошной таблицей.
    /// </summary>
    public string Reference => Input.HasSections ? $"{Input.Id}/{Id}" : Input.Id;

    /// <summary>Заголовок секции в сводке: «Участок МТЗ-1 · Секция 1», а для участка без секций — имя входа.</summary>
    public string Title => Input.HasSections ? $"{Input.Name} · {Name}" : Input.Name;

    /// <summary>Относится ли ступень глобального номера к этой секции.</summary>
    public bool Contains(int step) => step >= FirstStep && step < FirstStep + StepCount;

    /// <summary>Назначенное секции оборудование.</summary>
    public IReadOnlyList<ApparatusModel> Apparatus { get; internal set; } = [];
}
