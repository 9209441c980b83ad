using System.Windows.Media;

namespace MivoNia.Wpf.Controls;

/// <summary>Одна величина на <see cref="TimeSeriesChart"/>: точки по возрастанию времени и то, как их рисовать.</summary>
public sealed class ChartSeries
{
    public string Title { get; init; } = string.Empty;
    /// <summary>Единица; показывается у оси, только когда она одна у всех величин графика.</summary>
    public string Unit { get; init; } = string.Empty;
    public Color Color { get; init; } = Colors.SteelBlue;
    public IReadOnlyList<ChartPoint> Points { get; init; } = [];
    /// <summary>Ступенчатая линия: значение держится до следующей точки, линия не разрывается.</summary>
    public bool IsStep { get; init; }
    /// <summary>Шаг записи; линия рвётся на перерывах больше трёх шагов. Zero — только по ширине пикселя.</summary>
    public TimeSpan Interval { get; init; }
    /// <summary>Наименьший размах шкалы значений, чтобы шум не растягивался на весь график.</summary>
    public double MinimumValueSpan { get; init; }
    /// <summary>Только целые значения (коды): деления шкалы целые.</summary>
    public bool IntegerValues { get; init; }
    /// <summary>Текст значения в подсказке курсора; null — число по умолчанию.</summary>
    public Func<double, string>? ValueText { get; init; }
}
