using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Параметры автоматического режима одного входа нагрузки, разобранные по
/// ролям
/// </summary>
public sealed class AutoModel
{
    internal AutoModel(LoadInputModel input, ParameterGroupModel group)
    {
        Input = input;
        Group = group;
        IReadOnlyList<ParameterModel> parameters = group.Parameters;
        // First throws if the group has no AutoOn parameter, so a group must have one before this
        // model is built.
        On = parameters.First(parameter => parameter.Role == ParameterRole.AutoOn);
        // Setpoints without AutoIndex sort before numbered ones, because null compares lowest.
        // Equal numbers keep their group order.
        Setpoints = parameters
            .Where(parameter => parameter.Role == ParameterRole.AutoSetpoint)
            .OrderBy(parameter => parameter.AutoIndex)
            .ToArray();
        // Only the first parameter of each optional role is taken; later duplicates are ignored.
        Active = parameters.FirstOrDefault(
            parameter => parameter.Role == ParameterRole.AutoActive);
        Hysteresis = parameters.FirstOrDefault(
            parameter => parameter.Role == ParameterRole.AutoHysteresis);
        SourceLoad = parameters.FirstOrDefault(
            parameter => parameter.Role == ParameterRole.SourceLoad);
        // Only parameters without a role go here, so a LoadSetpoint or apparatus role in the group
        // appears in no list.
        Others = parameters
            .Where(parameter => parameter.Role == ParameterRole.None)
            .ToArray();
    }

    /// <summary>
    /// Вход нагрузки
    /// </summary>
    public LoadInputModel Input { get; }

    /// <summary>
    /// Группа параметров входа
    /// </summary>
    public ParameterGroupModel Group { get; }

    /// <summary>
    /// Ключ включения режима
    /// </summary>
    public ParameterModel On { get; }

    /// <summary>
    /// Уставки режима в порядке их номеров
    /// </summary>
    public IReadOnlyList<ParameterModel> Setpoints { get; }

    /// <summary>
    /// Номер действующей уставки, когда он описан
    /// </summary>
    public ParameterModel? Active { get; }

    /// <summary>
    /// Гистерезис режима, когда он описан
    /// </summary>
    public ParameterModel? Hysteresis { get; }

    /// <summary>
    /// Нагрузка на источнике, когда она описана
    /// </summary>
    public ParameterModel? SourceLoad { get; }

    /// <summary>
    /// Параметры группы без роли
    /// </summary>
    public IReadOnlyList<ParameterModel> Others { get; }

    /// <summary>
    /// Состояние режима из сырых слов обмена
    /// </summary>
    public AutoData Read(ReadOnlySpan<ushort> words, ByteOrder order)
    {
        double?[] setpoints = new double?[Setpoints.Count];
        for (int i = 0; i < setpoints.Length; i++)
            setpoints[i] = Setpoints[i].Read(words, order);
        int? activeNumber;
        // With no Active parameter, the first setpoint is treated as active.
        if (Active is null)
            activeNumber = 1;
        else
            activeNumber = Active.Read(words, order) is double active
                ? (int)Math.Round(active) + 1
                : null;
        // An unread switch counts as off, and any nonzero value counts as on.
        bool isOn = On.Read(words, order) is double on && on != 0;
        return new AutoData(
            isOn, setpoints, activeNumber,
            Hysteresis?.Read(words, order), SourceLoad?.Read(words, order));
    }
}
