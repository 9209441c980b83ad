using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Счётчик часов на модуле устройства. Значение считается в единицах
/// <see cref="UnitMinutes"/> (допустимые — <see cref="Units"/>).
/// </summary>
public sealed record ClockCounterModel(int Address, RegisterType Type, int UnitMinutes)
{
    /// <summary>Шаг отметки в минутах.</summary>
    public const int MarkMinutes = 10;

    public static readonly int[] Units = [1, 10];

    public int Width => RegisterTypes.Width(Type);

    /// <summary>
    /// With 1-minute units every tenth value is a mark; with 10-minute units every value is.
    /// </summary>
    public bool IsMark(uint value) => value % (uint)(MarkMinutes / UnitMinutes) == 0;
}
