namespace MivoNia.Core.Codes;

/// <summary>
/// Сводная таблица кодов внутри конфигурации: соответствие кодов варианта описания
/// и машинных ключей в обе стороны, чтобы ни форма, ни проверка не зависели
/// от исходного текста варианта описания.
/// </summary>
public sealed class CodeTableModel
{
    /// <summary>
    /// Code to meaning, filled only for values whose role matches a key in CodeKeys. Codes that are
    /// not mapped resolve to UnknownCode.
    /// </summary>
    private readonly Dictionary<ushort, StepState> steps = new();
    private readonly Dictionary<ushort, ControlMode> control = new();
    private readonly Dictionary<ushort, PhaseOrder> phase = new();
    /// <summary>
    /// Wiring has no machine enum, so the code maps straight to the value's text.
    /// </summary>
    private readonly Dictionary<ushort, string> wiring = new();

    /// <summary>
    /// Reverse maps from meaning to code, used by TryGetCode. A meaning with no code leaves
    /// TryGetCode false.
    /// </summary>
    private readonly Dictionary<StepState, ushort> stepCodes = new();
    private readonly Dictionary<ControlMode, ushort> controlCodes = new();
    private readonly Dictionary<PhaseOrder, ushort> phaseCodes = new();

    /// <summary>Создаёт таблицу по перечислениям справочника из варианта описания.</summary>
    public CodeTableModel(IReadOnlyList<EnumTypeModel> types)
    {
        // ToDictionary throws on a repeated Id. Ids are compared ordinally and are case-sensitive.
        Types = types.ToDictionary(type => type.Id, StringComparer.Ordinal);

        // Only the first type with each role is used, and others with the same role are ignored.
        // When a role is absent, its maps stay empty.
        Build(types.FirstOrDefault(type => type.Role == CodeKeys.StepRole), CodeKeys.Step, steps, stepCodes);
        Build(types.FirstOrDefault(type => type.Role == CodeKeys.ControlModeRole), CodeKeys.Control, control, controlCodes);
        Build(types.FirstOrDefault(type => type.Role == CodeKeys.PhaseOrderRole), CodeKeys.Phase, phase, phaseCodes);

        var wiringType = types.FirstOrDefault(type => type.Role == CodeKeys.MeterWiringRole);
        // A missing wiring type gives no names and an empty WiringCodes.
        foreach (var value in wiringType?.Values ?? [])
        {
            // TryAdd keeps the first text for a repeated code.
            wiring.TryAdd(value.Code, value.Text);
        }

        // Unlike the wiring map, this list keeps every value, including repeated codes, in
        // description order.
        WiringCodes = [.. (wiringType?.Values ?? []).Select(value => (value.Text, value.Code))];
    }

    /// <summary>Перечисления варианта описания по идентификатору.</summary>
    public IReadOnlyDictionary<string, EnumTypeModel> Types { get; }

    /// <summary>Схемы подключения, подтверждённые вариантом описания, в порядке описания.</summary>
    public IReadOnlyList<(string Caption, ushort Code)> WiringCodes { get; }

    /// <summary>Перечисление по идентификатору или <c>null</c>.</summary>
    /// <param name="id">Идентификатор перечисления.</param>
    public EnumTypeModel? Find(string? id) => id is not null && Types.TryGetValue(id, out var type)
        ? type
        : null;

    /// <summary>Смысл кода состояния или <see cref="StepState.UnknownCode"/>.</summary>
    /// <param name="code">Код состояния из варианта описания.</param>
    public StepState Step(ushort code) => steps.TryGetValue(code, out var state) ? state : StepState.UnknownCode;

    /// <summary>Смысл кода режима управления или <see cref="ControlMode.UnknownCode"/>.</summary>
    /// <param name="code">Код режима управления из варианта описания.</param>
    public ControlMode Control(ushort code) => control.TryGetValue(code, out var mode) ? mode : ControlMode.UnknownCode;

    /// <summary>Смысл кода чередования фаз или <see cref="PhaseOrder.UnknownCode"/>.</summary>
    /// <param name="code">Код чередования фаз из варианта описания.</param>
    public PhaseOrder Phase(ushort code) => phase.TryGetValue(code, out var order) ? order : PhaseOrder.UnknownCode;

    /// <summary>Подпись схемы подключения по коду или <c>null</c>.</summary>
    /// <param name="code">Код схемы подключения из варианта описания.</param>
    public string? WiringName(ushort code) => wiring.TryGetValue(code, out var name) ? name : null;

    /// <summary>Возвращает код, в котором вариант описания записал указанное состояние ступени.</summary>
    /// <param name="state">Состояние ступени, код которого нужен.</param>
    /// <param name="code">Код состояния из варианта описания или 0.</param>
    public bool TryGetCode(StepState state, out ushort code) => stepCodes.TryGetValue(state, out code);

    /// <summary>Возвращает код, в котором вариант описания записал указанный режим управления.</summary>
    /// <param name="mode">Режим управления, код которого нужен.</param>
    /// <param name="code">Код режима управления из варианта описания или 0.</param>
    public bool TryGetCode(ControlMode mode, out ushort code) => controlCodes.TryGetValue(mode, out code);

    /// <summary>Возвращает код, в котором вариант описания записал указанную последовательность фаз.</summary>
    /// <param name="order">Последовательность фаз, код которой нужен.</param>
    /// <param name="code">Код последовательности фаз из варианта описания или 0.</param>
    public bool TryGetCode(PhaseOrder order, out ushort code) => phaseCodes.TryGetValue(order, out code);

    /// <summary>
    /// Required flags are not checked here. A required key that is missing simply has no entry.
    /// </summary>
    private static void Build<TState>(
        EnumTypeModel? type,
        IReadOnlyList<CodeKey<TState>> keys,
        Dictionary<ushort, TState> byCode,
        Dictionary<TState, ushort> byState)
        where TState : struct, Enum
    {
        if (type is null)
        {
            return;
        }

        // Keys are applied in CodeKeys order, and each role is looked up with an ordinal,
        // first-match search.
        foreach (var key in keys)
        {
            var value = type.WithRole(key.Key);
            if (value is not null)
            {
                // Indexers overwrite. If two keys' values share a code, the later key wins in
                // byCode while byState keeps both. For example, "off" and "hidden" both at code 0
                // make Step(0) return Hidden, and TryGetCode(Off) still gives 0.
                byCode[value.Code] = key.State;
                byState[key.State] = value.Code;
            }
        }
    }
}
