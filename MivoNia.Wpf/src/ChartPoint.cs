namespace MivoNia.Wpf.Controls;

/// <summary>
/// Точка графика <see cref="TimeSeriesChart"/>: время и минимум, среднее и максимум за интервал.
/// У одиночного измерения все три значения равны; NaN в среднем разрывает линию.
/// </summary>
public readonly record struct ChartPoint(DateTime Time, double Min, double Avg, double Max);
