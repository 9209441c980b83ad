using MivoNia.Core.Model;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Health;

/// <summary>
/// Состояние одной ступени, определяемой вводом, секцией и номером.
/// </summary>
public sealed class StepHealthRecord
{
	public const int MaxMeasurements = 50;

	public string Input { get; set; } = string.Empty;
	public string Section { get; set; } = string.Empty;
	public int Step { get; set; }
	public string Kind { get; set; } = "R";
	public long Nominal { get; set; }
	public DateTimeOffset Since { get; set; }
	public long SwitchOns { get; set; }
	public long Faults { get; set; }
	public DateTimeOffset? LastFault { get; set; }
	public string? LastFaultText { get; set; }
	public long? PlcCounter { get; set; }
	public List<StepHealthMeasurement> Measurements { get; set; } = [];

	/// <summary>
	/// An unrecognised Kind counts as active load.
	/// </summary>
	public LoadKind LoadKind => LoadKinds.TryParse(Kind, out var kind) ? kind : LoadKind.Active;

	/// <summary>
	/// Input and section are compared case-insensitively, and the step number exactly.
	/// </summary>
	public bool Is(string input, string section, int step) =>
		Input.Equals(input, StringComparison.OrdinalIgnoreCase) &&
		Section.Equals(section, StringComparison.OrdinalIgnoreCase) &&
		Step == step;

	public void Add(StepHealthMeasurement measurement)
	{
		Measurements.Add(measurement);
		// Drops the oldest entries so that at most MaxMeasurements remain, with the oldest first
		// in the list.
		if (Measurements.Count > MaxMeasurements) Measurements.RemoveRange(0, Measurements.Count - MaxMeasurements);
	}
}

public sealed class StepHealthMeasurement
{
	public DateTimeOffset Time { get; set; }
	public bool On { get; set; }
	public double Measured { get; set; }
	public double Reduced { get; set; }
	public double Expected { get; set; }
	public double Ratio { get; set; }
	public double Voltage { get; set; }
	public double NominalVoltage { get; set; }
	public double Frequency { get; set; }
	public bool Combined { get; set; }
	[JsonIgnore]
	public string SwitchText => Combined ? "по сочетанию" : On ? "включение" : "отключение";
}

public sealed record HealthDelta(double Reduced, double Measured, double Voltage, double Frequency);

/// <summary>Допуск как отношение 0..1: 10 % выходит как 0.1.</summary>
public readonly record struct StepTolerance(double Minus, double Plus)
{
	/// <summary>
	/// The default band is −10 %…+5 %, so Low is 0.9 and High is 1.05.
	/// </summary>
	public static StepTolerance Default { get; } = new(0.1, 0.05);
	public static StepTolerance Of(StepSectionModel section) =>
		new(section.PowerToleranceMinus / 100.0, section.PowerTolerancePlus / 100.0);
	public double Low => 1 - Minus;
	public double High => 1 + Plus;
	public string Text => $"−{(Minus * 100).ToString("0.##", TextFormat.Culture)}…+{(Plus * 100).ToString("0.##", TextFormat.Culture)} %";
}

/// <summary>
/// Сводка по серии измерений ступени. Серия сравнивается не только с последним значением,
/// а ещё и со своей устойчивой базой: последние пять отсчётов дают среднее, а три самых
/// свежих — медиану, поэтому разовый перекос показания не опрокидывает весь отчёт.
/// </summary>
public sealed record StepHealthSummary(
	StepHealthMeasurement? Last,
	double? Mean5,
	double? Median3,
	StepHealthStatus Status,
	int Count)
{
	public static StepHealthSummary Empty { get; } = new(null, null, null, StepHealthStatus.Unknown, 0);
	/// <summary>Подтверждено не менее чем двумя измерениями.</summary>
	public bool IsConfirmed => Count >= 2;
	/// <summary>Устойчивая база серии: медиана трёх первых измерений (при четырёх и более).</summary>
	public double? Baseline { get; init; }
	/// <summary>Серия только что снижена относительно своей устойчивой базы.</summary>
	public bool Dropped { get; init; }
	/// <summary>
	/// Описание недостающих элементов ступени, если известно число исправных элементов.
	/// </summary>
	public string? Missing { get; init; }

	public static StepHealthSummary Of(StepHealthRecord record) =>
		Of(record, StepTolerance.Default);

	/// <summary>
	/// Сравнение серии измерений с допуском. <paramref name="elements"/> — число исправных
	/// элементов; <c>null</c> — только по мощности.
	/// </summary>
	public static StepHealthSummary Of(StepHealthRecord record, StepTolerance tolerance, int? elements = null)
	{
		var items = record.Measurements;
		// An empty series yields Unknown with a count of zero.
		if (items.Count == 0) return Empty;
		var mean5 = items.TakeLast(5).Average(item => item.Ratio);
		// With fewer than three measurements, this is the median of those present; two values are
		// averaged.
		var median3 = Median(items.TakeLast(3).Select(item => item.Ratio));
		var status = HealthMath.Status(median3, tolerance);
		// The baseline is the median of the first three stored ratios and exists only from four
		// measurements on, so the latest reading is never part of it; once old entries are
		// trimmed, it follows the oldest ones still kept.
		var baseline = items.Count >= 4 ? Median(items.Take(3).Select(item => item.Ratio)) : (double?)null;
		var dropped = false;
		if (baseline is { } before)
		{
			// Only a series still within tolerance is downgraded, and only when both latest ratios
			// are at least 0.05 below the baseline: baseline 1.00 with 0.94 and 0.93 becomes
			// Reduced, while a single low reading does not.
			if (status == StepHealthStatus.Normal && items.TakeLast(2).All(item => item.Ratio <= before - 0.05))
			{
				dropped = true;
				status = StepHealthStatus.Reduced;
			}
		}
		// Missing elements are estimated only for Normal or Reduced series, and only when the
		// number of working elements is given.
		var missing = elements is { } count && status is StepHealthStatus.Normal or StepHealthStatus.Reduced
			? HealthMath.MissingElements(median3, count, tolerance, baseline)
			: null;
		return new StepHealthSummary(items[^1], mean5, median3, status, items.Count)
		{
			Baseline = baseline,
			Dropped = dropped,
			Missing = missing
		};
	}

	private static double Median(IEnumerable<double> values)
	{
		var sorted = values.Order().ToArray();
		return sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
	}
}

/// <summary>
/// Испытательный отсчёт: мощность, напряжение, частота. Частота необязательна.
/// </summary>
public readonly record struct HealthSample(double Power, double Voltage, double Frequency = 0);

/// <summary>Полноценные фактические сведения <b>или</b> причина, почему отсчёт отброшен.</summary>
public sealed record HealthEvaluation(StepHealthMeasurement? Measurement, string? Rejected)
{
	public static HealthEvaluation Reject(string reason) => new(null, reason);
}
