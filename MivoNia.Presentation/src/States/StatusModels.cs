using MivoNia.Core;
using MivoNia.Core.Codes;

namespace MivoNia.Presentation.States;

/// <summary>Запрос подтверждения действия через общий диалог панели.</summary>
public sealed record Confirmation(
    string Title,
    string Text,
    string Button,
    bool Danger = false);

/// <summary>
/// Готовое представление положения коммутационного аппарата, расчёта или
/// элемента схемы. Один и тот же представленный эквивалент используется плиткой
/// аппарата, иконками состояния на холсте и журналом. До прихода данных
/// он показывает «Нет данных».
/// </summary>
public sealed record ApparatusLook
{
    /// <summary>Есть ли у прибора хоть один сигнал положения.</summary>
    public bool HasData { get; init; }

    /// <summary>Короткий текст положения: «Включён», «Отключён», «Нет данных».</summary>
    public string PositionText { get; init; } = "Нет данных";

    /// <summary>Тон положения для цвета значка.</summary>
    public Tone PositionTone { get; init; }

    /// <summary>Код положения: для решения без разбора текста.</summary>
    public ApparatusPosition? Position { get; init; }

    /// <summary>Подтверждено ли заземление: <see langword="false"/> — нет, <see langword="null"/> — нет данных.</summary>
    public bool? Earthed { get; init; }

    /// <summary>Аппарат движется: набирает пружину, идёт команда или сигнал прихода пока ложен.</summary>
    public bool Switching { get; init; }

    /// <summary>Состояние для подписи: положение вместе с признаком заземления.</summary>
    public string StateText { get; init; } = "Нет данных";

    /// <summary>
    /// Тон плитки: определяет цвет левого края и заливку.
    /// </summary>
    public Tone Tone { get; init; }

    /// <summary>Короткая подпись состояния на плитке.</summary>
    public string StatusText { get; init; } = "—";

    /// <summary>
    /// Keeps the default Tone, like PositionTone and Tone, until data sets it.
    /// </summary>
    public Tone StatusTone { get; init; }

    /// <summary>
    /// Explains the "—" status shown before any data arrives.
    /// </summary>
    public string StatusToolTip { get; init; } = "Нет данных от устройства";

    /// <summary>Технические данные на раскладном экране.</summary>
    public string Details { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to the same no-data text as PositionText and StateText, so every caption agrees
    /// before data.
    /// </summary>
    public string ShortText { get; init; } = "Нет данных";

    public string VoltageText { get; init; } = string.Empty;

    public string VoltageToolTip { get; init; } = string.Empty;

    /// <summary>
    /// Empty until a command applies. ShowCommand and CanCommand default to false, so nothing is
    /// offered before data.
    /// </summary>
    public string CommandText { get; init; } = string.Empty;

    public bool CanCommand { get; init; }

    /// <summary>Подсказка к команде, например почему она недоступна.</summary>
    public string CommandToolTip { get; init; } = string.Empty;

    /// <summary>
    /// Reads no data by default while IsLocked defaults to false, so the flag alone does not mean
    /// the lock state is known.
    /// </summary>
    public string BlockText { get; init; } = "Нет данных";

    /// <summary>Заблокирован ли аппарат защитами и блокировками.</summary>
    public bool IsLocked { get; init; }

    /// <summary>Показывать ли сами команды.</summary>
    public bool ShowCommand { get; init; }
}
