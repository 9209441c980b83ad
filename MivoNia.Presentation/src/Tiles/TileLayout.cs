namespace MivoNia.Presentation.Tiles;

/// <summary>
/// Сохраняемое положение и настройки плитки на панели.
/// </summary>
public sealed class TileLayout
{
    /// <summary>
    /// Вид плитки.
    /// </summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// Столбец.
    /// </summary>
    public int Column { get; set; }

    /// <summary>
    /// Строка.
    /// </summary>
    public int Row { get; set; }

    /// <summary>
    /// Ширина в ячейках.
    /// </summary>
    public int Width { get; set; } = 1;

    /// <summary>
    /// Высота в ячейках.
    /// </summary>
    public int Height { get; set; } = 1;

    /// <summary>
    /// Величина.
    /// </summary>
    public string? Quantity { get; set; }

    /// <summary>
    /// Ориентация.
    /// </summary>
    public string? Orientation { get; set; }

    /// <summary>
    /// Источник.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// Представление.
    /// </summary>
    public string? View { get; set; }

    /// <summary>
    /// Кнопки быстрых уставок.
    /// </summary>
    public List<QuickSetpointValue>? Buttons { get; set; }

    /// <summary>
    /// Действие по нажатию.
    /// </summary>
    public string? Press { get; set; }

    /// <summary>
    /// Норма.
    /// </summary>
    public double? Norm { get; set; }

    /// <summary>
    /// Показ в тысячах.
    /// </summary>
    public bool? Thousands { get; set; }

    /// <summary>
    /// Окно, с.
    /// </summary>
    public int? Seconds { get; set; }

    /// <summary>
    /// Полная копия плитки вместе с кнопками.
    /// </summary>
    /// <returns>Копия.</returns>
    public TileLayout Clone() => new()
    {
        Kind = Kind,
        Column = Column,
        Row = Row,
        Width = Width,
        Height = Height,
        Quantity = Quantity,
        Orientation = Orientation,
        Source = Source,
        View = View,
        Buttons = Buttons?.Select(button => new QuickSetpointValue { Kw = button.Kw, Kvar = button.Kvar }).ToList(),
        Press = Press,
        Norm = Norm,
        Thousands = Thousands,
        Seconds = Seconds,
    };
}

/// <summary>
/// Значение быстрой уставки.
/// </summary>
public sealed class QuickSetpointValue
{
    /// <summary>
    /// Активная мощность, кВт.
    /// </summary>
    public double Kw { get; set; }

    /// <summary>
    /// Реактивная мощность, квар.
    /// </summary>
    public double Kvar { get; set; }
}
