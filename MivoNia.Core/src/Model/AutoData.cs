using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Состояние обобщённого автоматического режима, взятое из регистров прибора;
/// значение пусто, когда его параметр не описан или не прочитан
/// </summary>
/// <param name="IsOn">Ключ АВТО включён</param>
/// <param name="Setpoints">
/// Уставки режима в порядке номеров; пусто у непрочитанной
/// </param>
/// <param name="ActiveNumber">
/// Номер действующей уставки, с единицы: прочитанное значение, увеличенное на
/// единицу, или первая, когда номер не описан
/// </param>
/// <param name="Hysteresis">Гистерезис обобщённого режима</param>
/// <param name="SourceLoad">Нагрузка на источнике</param>
public sealed record AutoData(
    bool IsOn,
    IReadOnlyList<double?> Setpoints,
    int? ActiveNumber,
    double? Hysteresis,
    double? SourceLoad)
{
    /// <summary>
    /// Значение уставки с выбранным номером; пусто, когда номер не определён
    /// или не ведёт к записанной уставке
    /// </summary>
    public double? ActiveSetpoint =>
        ActiveNumber is int number
        && number >= 1
        && number <= Setpoints.Count
            ? Setpoints[number - 1]
            : null;
}
