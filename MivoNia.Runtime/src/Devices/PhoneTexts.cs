namespace MivoNia.Runtime.Devices;

/// <summary>
/// Тексты для управления с телефона через модуль.
/// </summary>
public static class PhoneTexts
{
    /// <summary>
    /// This matches the prefix that Action puts in place of the operator one.
    /// </summary>
    public const string Subject = "Телефон (Wi-Fi модема)";
    /// <summary>
    /// This is the same text as the reason in CommandConditions.NobodyElse.
    /// </summary>
    public const string ControlBusy = "К порту управления модуля подключён другой клиент — с телефона только просмотр.";
    /// <summary>
    /// This is the same text as the shared port reason in CommandConditions.NobodyElse.
    /// </summary>
    public const string SharedBusy = "К общему порту модуля подключился другой клиент — с телефона только просмотр.";
    public const string NoCounters = "Прошивка модуля не сообщает число подключений — с телефона только просмотр.";

    /// <summary>
    /// Время жизни.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Действие оператора — от имени телефона.
    /// </summary>
    /// <param name="text">Текст.</param>
    /// <returns>Текст для таблицы «Управление».</returns>
    public static string Action(string text) => text.StartsWith("Оператор: ", StringComparison.Ordinal)
        ? "Телефон (Wi-Fi модема): " + text["Оператор: ".Length..]
        : text;
}
