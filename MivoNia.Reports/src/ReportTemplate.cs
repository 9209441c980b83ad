/*
 * Обобщённая модель отчёта: блоки, из которых собираются документы
 * разных форматов.
 */

using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Reports.Protocol;

namespace MivoNia.Reports;

/// <summary>
/// Документ отчёта: заголовок, данные и таблицы. Все строки готовы к печати.
/// </summary>
public sealed class ReportDocument
{
    /// <summary>
    /// Text properties are init-only and start empty, so they are fixed once the document is built.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Organization { get; init; } = string.Empty;
    public string Address { get; init; } = string.Empty;
    public string Details { get; init; } = string.Empty;
    public string Footer { get; init; } = string.Empty;
    /// <summary>
    /// The list cannot be replaced, only filled. Blocks are added after construction, so a document
    /// still changes through this list.
    /// </summary>
    public List<ReportBlock> Blocks { get; } = new List<ReportBlock>();

    /// <summary>Картинка фирменного блока.</summary>
    public byte[]? Brand { get; init; }

    /// <summary>Логотип заказчика.</summary>
    public byte[]? ClientLogo { get; init; }

    /// <summary>Надпись поверх страниц отчёта.</summary>
    public string? Watermark { get; init; }

    /// <summary>Надпись на черновике отчёта.</summary>
    public const string DemoWatermark = "ДЕМО";

    /// <summary>Заголовок выводится по центру.</summary>
    public bool CenteredTitle { get; init; }

    /// <summary>Тема документа.</summary>
    public string Subject { get; init; } = string.Empty;

    /// <summary>Автор документа.</summary>
    public string Author { get; init; } = string.Empty;
}

/// <summary>
/// Блок отчёта.
/// </summary>
public abstract record ReportBlock;

/// <summary>Заголовок раздела.</summary>
public sealed record ReportHeading(string Text, int Level = 1) : ReportBlock;

/// <summary>Абзац текста в цвете тона; курсивом или с отступом слева — пояснения и приложения.</summary>
public sealed record ReportParagraph(string Text, Tone Tone = Tone.None,
    bool Bold = false, bool Small = false, bool Italic = false, bool Indent = false) : ReportBlock;

/// <summary>Блок с парами «Подпись — Значение».</summary>
public sealed record ReportFields(IReadOnlyList<ReportField> Rows) : ReportBlock;

/// <summary>Строка блока полей: значение окрашено тоном.</summary>
public sealed record ReportField(string Label, string Value, Tone Tone = Tone.None);

/// <summary>Графа таблицы: заголовок, относительная ширина и выравнивание.</summary>
public sealed record ReportColumn(string Header, double Weight,
    ReportAlign Align = ReportAlign.Left);

/// <summary>Ячейка таблицы. Определяет цвет и начертание значения.</summary>
public sealed record ReportCell(string Text, Tone Tone = Tone.None, bool Bold = false)
{
    /// <summary>Порядковый номер.</summary>
    public ReportCell(int number) : this(number.ToString(CultureInfo.InvariantCulture)) { }

    /// <summary>Вывод по показателю — словами протокола и в тоне вывода; «не соответствует» — жирным.</summary>
    public ReportCell(TrialVerdict verdict)
        : this(ProtocolText.Verdict(verdict), ProtocolText.VerdictTone(verdict), verdict == TrialVerdict.NotConforms) { }
}
