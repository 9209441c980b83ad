using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Регистр с заводским номером прибора
/// </summary>
/// <param name="Address">Адрес в регистрах обмена, с нуля</param>
/// <param name="Type">Тип регистра обмена</param>
/// <param name="Digits">Число десятичных цифр номера</param>
public sealed record SerialRegisterModel(
    int Address,
    RegisterType Type,
    int Digits)
{
    /// <summary>
    /// Число регистров, занятых значением
    /// </summary>
    public int Width => RegisterTypes.Width(Type);

    /// <summary>
    /// Заводской номер в виде текста
    /// </summary>
    public string Format(uint value) => ModuleIdentity.FormatSerial(value, Digits);
}
