using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;

namespace MivoNia.Presentation.States;

/// <summary>
/// Проекция состояния ступени: цвет, подпись и подсказка.
/// </summary>
/// <param name="StateText">Текст состояния.</param>
/// <param name="Tone">Тон.</param>
/// <param name="CounterText">Счётчик отключений.</param>
/// <param name="ToolTip">Подсказка.</param>
/// <param name="HideMenuText">Пункт меню скрытия и возврата ступени.</param>
/// <param name="HideToolTip">Подсказка пункта меню.</param>
public sealed record StepLook(string? StateText, Tone Tone, string? CounterText, string? ToolTip, string? HideMenuText, string? HideToolTip);

/// <summary>
/// Проекция состояния ступени в тон и подпись.
/// </summary>
public static class StepLooks
{
    /// <summary>
    /// Подготовленный вид ступени.
    /// </summary>
    /// <param name="step">Ступень после проекции состояния фиксации.</param>
    /// <param name="pending">Идёт выполнение команды; иначе — true включается, false отключается.</param>
    /// <param name="hidden">Ступень скрыта оператором из цикла: виден свой тон и честный текст состояния с пометкой о скрытии.</param>
    /// <param name="hideBlock">Причина, почему ступень нельзя скрыть; пункт меню становится недоступным.</param>
    /// <returns>Подпись, скрытие, подсказка и пункт меню.</returns>
    public static StepLook Of(StepData? step, bool? pending = null, bool hidden = false, string? hideBlock = null)
    {
        // A null step is shown as NoData.
        StepState state = step?.State ?? StepState.NoData;
        // Pending replaces only the text; tone below still comes from the reported state.
        string text = pending is { } on ? (on ? "Включается…" : "Отключается…") : StateTexts.ToText(state);
        // None (hidden), Success (on), Neutral (off) and Info (no data) apply only to the four normal
        // states. Any other state stays Danger even when hidden by the operator.
        Tone tone = state is StepState.NoData or StepState.Off or StepState.On or StepState.Hidden
            ? hidden || state == StepState.Hidden ? Tone.None : state == StepState.On ? Tone.Success : state == StepState.Off ? Tone.Neutral : Tone.Info
            : Tone.Danger;
        // Tooltip priority is hidden, then pending, then state. A pending command on a hidden step
        // still shows the hidden hint.
        string toolTip = hidden
            ? "Скрыта оператором: не включается ни ПЛК, ни программой. Правый щелчок — «Вернуть ступень»."
            : pending is not null
                ? "Команда передана, ожидается отработка ПЛК"
                : state switch { StepState.Off => "Включить ступень", StepState.On => "Отключить ступень", _ => $"Ступень недоступна для управления: {text}" };
        // A missing counter gives an empty string, not null. Any hideBlock replaces the menu hint
        // for both hide and restore.
        return new(text, tone, step?.Counter is { } count ? $"отключений: {count}" : string.Empty, toolTip, hidden ? "Вернуть ступень" : "Скрыть ступень", hideBlock
            ?? (hidden ? "Ступень снова участвует в подборе и может включаться" : "Ступень не будет включаться — ни ПЛК, ни программой; включённую ПЛК отключит, нагрузка восполнится другими ступенями"));
    }

    /// <summary>
    /// Состояние векторного квадратика шаблона для состояния ступени.
    /// </summary>
    /// <param name="state">Состояние ступени.</param>
    /// <returns>Состояние квадратика: включено, отключено, без данных, скрыто оператором или неисправность.</returns>
    public static StepSquareState Square(StepState state) => state switch
    {
        StepState.On => StepSquareState.On,
        StepState.Off => StepSquareState.Off,
        StepState.Hidden => StepSquareState.Hidden,
        StepState.NoData => StepSquareState.NoData,
        _ => StepSquareState.Fault,
    };

    /// <summary>
    /// Подсказка квадратика: имя ступени с номинальной нагрузкой и строчное текстовое состояние.
    /// </summary>
    /// <param name="input">Данные о контактах энергосистемы.</param>
    /// <param name="step">Номер ступени с единицы.</param>
    /// <param name="state">Состояние ступени.</param>
    /// <returns>Подсказка квадратика пиктограммы.</returns>
    public static string SquareToolTip(LoadInputModel input, int step, StepState state)
    {
        // StepCaption must return at least one character, because caption[0] is read without a
        // length check.
        string caption = input.StepCaption(step);
        return $"{char.ToUpperInvariant(caption[0])}{caption[1..]}, {input.NominalText(step)}: {Lower(StateTexts.ToText(state))}";
    }

    /// <summary>
    /// Текст состояния со строчной первой буквой.
    /// </summary>
    /// <param name="text">Текст состояния.</param>
    /// <returns>Текст состояния в строку подсказки.</returns>
    private static string Lower(string text) => text.Length == 0 ? text : string.Concat(char.ToLowerInvariant(text[0]), text[1..]);
}
