using MivoNia.Core.Codes;

namespace MivoNia.Core.Model;

/// <summary>
/// One read of a device: the raw state code, the alarm and blocking bits found set, and the
/// readings in the model's order.
/// </summary>
public sealed class ApparatusData
{
    internal ApparatusData(ApparatusModel model, ushort code,
        IReadOnlyList<AlarmBitModel> activeAlarms, IReadOnlyList<InterlockModel> activeInterlocks,
        IReadOnlyList<double?> values)
    {
        Model = model;
        Code = code;
        // Resolved once here. A null result marks a code the enum does not define and drives
        // IsUnknownCode, Position, Status and every text.
        Value = model.StateEnum.Find(code);
        ActiveAlarms = activeAlarms;
        ActiveInterlocks = activeInterlocks;
        Values = values;
    }

    public ApparatusModel Model { get; }

    public ushort Code { get; }

    /// <summary>The code as the model defines it, null for codes the programme does not know.</summary>
    public EnumValueModel? Value { get; }

    /// <summary>
    /// Alarm bits set at the device's location, see <see cref="ApparatusModel.Alarms"/>.
    /// </summary>
    public IReadOnlyList<AlarmBitModel> ActiveAlarms { get; }

    /// <summary>The PLC's blocking bits set at this location, see <see cref="ApparatusModel.Interlocks"/>.</summary>
    public IReadOnlyList<InterlockModel> ActiveInterlocks { get; }

    /// <summary>
    /// Reads of <see cref="ApparatusModel.Values"/>, in the same order: null where the register
    /// did not report a value. <see cref="ApparatusModel.ValueIndex"/> gives the position of a
    /// role.
    /// </summary>
    public IReadOnlyList<double?> Values { get; }

    public bool IsUnknownCode => Value is null;

    /// <summary>
    /// An unknown code has no position, so it reports Unknown rather than a guess.
    /// </summary>
    public ApparatusPosition Position => Value?.Position ?? ApparatusPosition.Unknown;

    /// <summary>An active alarm or an unknown code outranks any other reading of the device.</summary>
    public ApparatusStatus Status => ActiveAlarms.Count > 0 ? ApparatusStatus.Alarm : Value?.Status ?? ApparatusStatus.Alarm;

    /// <summary>The enum's command for this state.</summary>
    public ApparatusCommand? AvailableCommand => Value?.Command;

    /// <summary>The code's text.</summary>
    public string StateText => Value?.Text ?? $"Неизвестный код {Code}";

    /// <summary>The status indicator's text: an active alarm overrides the state.</summary>
    public string StatusText
    {
        get
        {
            // Alarms are checked before the unknown code, so a device with both shows "Авария".
            if (ActiveAlarms.Count > 0)
                return "Авария";
            if (Value is null)
                return $"Неизвестный код {Code}";
            // A code's own short text wins over the text derived from its status. An Info state
            // shows its full text.
            return Value.Short ?? Value.Status switch
            {
                ApparatusStatus.Normal => "Норма",
                ApparatusStatus.Info => Value.Text,
                ApparatusStatus.Locked => "Блокировка",
                ApparatusStatus.Alarm => "Авария",
                _ => "Не определено",
            };
        }
    }

    /// <summary>
    /// An unknown code shows its number, as "Код 17", instead of a view-specific position.
    /// </summary>
    public string PositionText => Value is null
        ? $"Код {Code}"
        : ApparatusViews.PositionText(Model.View, Position);

    /// <summary>True while an earthing blocking bit of the device is set.</summary>
    public bool IsEarthed => ActiveInterlocks.Any(interlock => interlock.IsEarthing);

    /// <summary>
    /// Whether the device is earthed, <c>null</c> for devices without an earthing switch.
    /// </summary>
    public bool? Earthed => Model.Earthing is null ? null : IsEarthed;

    /// <summary>
    /// The read of a role in <see cref="Values"/>, <c>null</c> for a role the model does not
    /// declare or for a value it did not report.
    /// </summary>
    public double? ValueOf(string role)
    {
        var index = Model.ValueIndex(role);
        // An undeclared role gives -1 and null. Values must be as long as Model.Values, or a
        // declared role indexes past the end.
        return index < 0 ? null : Values[index];
    }
}
