namespace MivoNia.Wpf.Controls;

/// <summary>Точка тренда: время, заданное и фактическое значение.</summary>
public readonly record struct TrendPoint(DateTime Time, double Setpoint, double Actual);
