using System.Windows.Media;

namespace MivoNia.Wpf.Controls;

/// <summary>
/// Вертикальная пунктирная отметка на <see cref="TimeSeriesChart"/> с подписью у верхнего
/// (<paramref name="Top"/>) или нижнего края графика.
/// </summary>
public readonly record struct ChartMark(DateTime Time, string Label, Color Color, bool Top);
