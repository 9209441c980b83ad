/*
 * Small helper classes for the static TrialProtocolBuilder, each holding fields that its one-line
 * methods read. Some turn trial step results, indicators, equipment and cell measurements into
 * rows of ReportCell. Others test or project trial samples relative to a fast window's step index,
 * command time or start time. IndicatorRows.number and SteadyRows.sub are incremented inside Row
 * and Subtitle, so the order of calls decides the numbers printed.
 */
using System.Globalization;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Reports.Protocol;

public static partial class TrialProtocolBuilder
{
	private sealed partial class ag
	{
		/// <summary>
		/// Pairs every indicator of the step with that step, so a row can later reach the step's
		/// discharge data; WithoutStep pairs with null instead, which IndicatorRows.Row reads
		/// through ?. as no autonomy.
		/// </summary>
		internal IEnumerable<(IndicatorResult Indicator, TrialStepResult Step)> WithStep(TrialStepResult step) => step.Indicators.Select((IndicatorResult indicator) => (indicator, step));

		internal (IndicatorResult Indicator, TrialStepResult Step) WithoutStep(IndicatorResult indicator) => (indicator, null);

		internal bool IsNearLimit((IndicatorResult Indicator, TrialStepResult Step) item) => item.Indicator.NearLimit;

		/// <summary>
		/// Reads .Value of both nullable means, so a step lacking either throws
		/// InvalidOperationException.
		/// </summary>
		internal (double Current, double Voltage) DcPoint(TrialStepResult step) => (step.Steady.MeanIdc.Value, step.Steady.MeanUdc.Value);

		/// <summary>
		/// Throws InvalidOperationException when the row has no level.
		/// </summary>
		internal double Level(NormRow row) => row.Level.Value;

		internal double Current((double Current, double Voltage) item) => item.Current;

		/// <summary>
		/// Current and duration each go to ProtocolText.Number with one decimal, joined as
		/// "&lt;current&gt; А × &lt;duration&gt; с".
		/// </summary>
		internal string StageText(StartStage stage) => ProtocolText.Number(stage.CurrentA, 1) + " А × " + ProtocolText.Number(stage.DurationS, 1) + " с";

		/// <summary>
		/// True only for discharge capacity, discharge autonomy and final voltage.
		/// </summary>
		internal bool IsDischargeIndicator(IndicatorResult item) => item.Indicator is TrialIndicator.DischargeCapacity or TrialIndicator.DischargeAutonomy or TrialIndicator.FinalVoltage;

		internal double Frequency(TrialSample sample) => sample.F;

		internal bool IsFrequencyDeviation(IndicatorResult item) => item.Indicator == TrialIndicator.FrequencyDeviation;

		/// <summary>
		/// A new three-item array each call, in the order AB, BC, CA.
		/// </summary>
		internal IEnumerable<double> LineVoltages(TrialSample sample) => new double[] { sample.Uab, sample.Ubc, sample.Uca };

		internal double WindowFrequency(TrialSample sample) => sample.F;

		/// <summary>
		/// Drops points whose value is NaN or infinite; the time is not checked.
		/// </summary>
		internal bool IsFinitePoint((double Time, double Value) point) => double.IsFinite(point.Value);

		internal double DcVoltage(TrialSample sample) => sample.Udc;

		internal double DcCurrent(TrialSample sample) => sample.Idc;

		/// <summary>
		/// DcCurrent, DcCurrentPeak and DcCurrentMean all return Idc unchanged.
		/// </summary>
		internal double DcCurrentPeak(TrialSample sample) => sample.Idc;

		internal double DcCurrentMean(TrialSample sample) => sample.Idc;
	}

	/// <summary>
	/// Builds seven-cell equipment rows; description, bank and day must be set first, day being the
	/// date Expired is checked against.
	/// </summary>
	private sealed class EquipmentRows
	{
		public TrialDescription description;

		public TrialEquipment bank;

		/// <summary>
		/// Used verbatim in the module row; no "(истёк)" suffix is added here, only its tone turns
		/// Failed.
		/// </summary>
		public string bankUntil;

		public DateOnly day;

		/// <summary>
		/// Accuracy class and error columns are dashes; the group name is appended only when
		/// GroupName is not blank; with a null bank, Or gets null and the tone stays Normal.
		/// </summary>
		internal IReadOnlyList<ReportCell> ModuleRow(TrialModule module) => [new ReportCell("нагрузочный комплекс", Tone.Normal, false), new ReportCell(string.IsNullOrWhiteSpace(description.GroupName) ? module.Name : module.Name + " (группа «" + description.GroupName + "»)", Tone.Normal, false), new ReportCell(Or(module.Serial), Tone.Normal, false), new ReportCell("—", Tone.Normal, false), new ReportCell("—", Tone.Normal, false), new ReportCell(Or(bank?.Certificate), Tone.Normal, false), new ReportCell(bankUntil, bank?.Expired(day) ?? false ? Tone.Failed : Tone.Normal, false)];

		/// <summary>
		/// Compares references, so only the very instance held in bank is rejected, not an equal
		/// copy.
		/// </summary>
		internal bool IsNotBank(TrialEquipment item) => !ReferenceEquals(item, bank);

		internal IReadOnlyList<ReportCell> EquipmentRow(TrialEquipment item)
		{
			DateOnly? validUntil = item.ValidUntil;
			string until;
			if (validUntil.HasValue)
			{
				DateOnly date = validUntil.GetValueOrDefault();
				until = date.ToString("dd.MM.yyyy", TextFormat.Culture);
			}
			else
			{
				until = "—";
			}
			// The same Expired check sets the Failed tone and adds " (истёк)" to the date text, or
			// to "—" when there is no date.
			Tone tone = item.Expired(day) ? Tone.Failed : Tone.Normal;
			if (item.Expired(day))
			{
				until += " (истёк)";
			}
			// Same column order as ModuleRow: kind, name, serial, accuracy, errors, certificate,
			// validity.
			return [new ReportCell(ProtocolText.Equipment(item.Kind), Tone.Normal, false), new ReportCell(item.Name, Tone.Normal, false), new ReportCell(Or(item.SerialNumber), Tone.Normal, false), new ReportCell(Or(item.AccuracyClass), Tone.Normal, false), new ReportCell(ProtocolText.Errors(item, description.Passport), Tone.Normal, false), new ReportCell(Or(item.Certificate), Tone.Normal, false), new ReportCell(until, tone, false)];
		}
	}

	/// <summary>
	/// number is incremented before each row is built, so starting at 0 yields 1, 2, 3; reusing the
	/// instance continues the count.
	/// </summary>
	private sealed class IndicatorRows
	{
		public int number;

		public TransientMethod method;

		public Context context;

		internal IReadOnlyList<ReportCell> Row((IndicatorResult Indicator, TrialStepResult Step) item)
		{
			number++;
			NormRow norm = item.Indicator.Norm;
			// Falls back to "—" when there is no norm or its reference is empty.
			string reference = norm != null && !string.IsNullOrEmpty(norm.Reference) ? norm.Reference : "—";
			// The verdict gets "¹" when NearLimit is set, and only a failed verdict sets the third
			// flag; autonomy is false when the step or its discharge is null.
			return [new ReportCell(number.ToString(CultureInfo.InvariantCulture), Tone.Normal, false), new ReportCell(item.Indicator.Caption, Tone.Normal, false), new ReportCell(reference, Tone.Normal, false), new ReportCell(ProtocolText.MethodClause(item.Indicator.Indicator, method, context.Description.Passport, item.Step?.Discharge?.Autonomy ?? false), Tone.Normal, false), new ReportCell(item.Indicator.Norm?.Describe() ?? "—", Tone.Normal, false), new ReportCell(ProtocolText.Value(item.Indicator), Tone.Normal, false), new ReportCell(ProtocolText.Verdict(item.Indicator.Verdict) + (item.Indicator.NearLimit ? "¹" : string.Empty), ProtocolText.VerdictTone(item.Indicator.Verdict), item.Indicator.Verdict == TrialVerdict.Failed), new ReportCell(SummaryNote(item.Indicator, item.Step), Tone.Muted, false)];
		}
	}

	private sealed class SteadyRows
	{
		public string prefix;

		public int sub;

		public Context context;

		/// <summary>
		/// Pre-increments sub: with prefix "5" and sub 0 the calls give "5.1. …", then "5.2. …".
		/// </summary>
		internal string Subtitle(string title) => $"{prefix}.{++sub}. {title}";

		internal IReadOnlyList<ReportCell> Row(TrialStepResult step)
		{
			SteadyStats steady = step.Steady;
			// An early-finished step shows its window duration and, in the next line, a Warning
			// tone; IdleCaption then gets the text.
			string text = IdleCaption(context, step, step.FinishedEarly ? (step.Caption + " (досрочно, окно " + TrialText.Duration(steady.WindowS) + ")") : step.Caption);
			// StepIndex is zero-based, so 0 prints as 1; the three phase cells come from MeanU by
			// index 0, 1, 2, and the current cell is the mean of MeanI.
			return [new ReportCell((step.StepIndex + 1).ToString(CultureInfo.InvariantCulture), Tone.Normal, false), new ReportCell(text, step.FinishedEarly ? Tone.Warning : Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanP, 1), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanQ, 1), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanPowerFactor, 3), Tone.Normal, false), new ReportCell(Phase(steady.MeanU, 0), Tone.Normal, false), new ReportCell(Phase(steady.MeanU, 1), Tone.Normal, false), new ReportCell(Phase(steady.MeanU, 2), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(Mean(steady.MeanI), 1), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanF, 2), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.VoltageDeviation, 1), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.FrequencyDeviation, 1), Tone.Normal, false)];
		}
	}

	private sealed class CellRows
	{
		public List<double?> before;

		public List<double?> after;

		public List<double?> density;

		public int decimals;

		public bool withDensity;

		public int densityDecimals;

		public List<string> lines;

		internal IReadOnlyList<ReportCell> Row(int index)
		{
			double? beforeValue = fy(before, index);
			double? afterValue = fy(after, index);
			// The change is after minus before and only when both exist; for before 2.10 and after
			// 2.05, FixedSigned gets -0.05.
			List<ReportCell> cells = [new ReportCell((index + 1).ToString(CultureInfo.InvariantCulture), Tone.Normal, false), new ReportCell(beforeValue.HasValue ? ProtocolText.Fixed(beforeValue.GetValueOrDefault(), decimals) : "—", Tone.Normal, false), new ReportCell(afterValue.HasValue ? ProtocolText.Fixed(afterValue.GetValueOrDefault(), decimals) : "—", Tone.Normal, false), new ReportCell((!beforeValue.HasValue || !afterValue.HasValue) ? "—" : ProtocolText.FixedSigned(afterValue.GetValueOrDefault() - beforeValue.GetValueOrDefault(), decimals), Tone.Normal, false)];
			if (withDensity)
			{
				double? densityValue = fy(density, index);
				// A missing density gives an empty cell, not "—" as in the other columns.
				cells.Add(new ReportCell(densityValue.HasValue ? ProtocolText.Fixed(densityValue.GetValueOrDefault(), densityDecimals) : string.Empty, Tone.Normal, false));
			}
			return cells;
		}

		internal void AddSummary(string what, IReadOnlyList<double?> values, int digits, string unit)
		{
			List<(int Cell, double Value)> list = CellVoltages.Numbered(values).ToList();
			// No measured values means no summary line is added.
			if (list.Count == 0)
			{
				return;
			}
			(int Cell, double Value) lowest = list.MinBy(((int Cell, double Value) item) => item.Value);
			(int Cell, double Value) highest = list.MaxBy(((int Cell, double Value) item) => item.Value);
			double mean = list.Average(((int Cell, double Value) item) => item.Value);
			// Mean has one extra digit; values 2.10, 2.05, 2.12 with two digits give lowest 2.05,
			// highest 2.12, mean 2.09 at three digits, spread 0.07.
			lines.Add($"{what}: измерено {list.Count}; наименьшее {ProtocolText.Fixed(lowest.Value, digits)} {unit} (№ {lowest.Cell}), наибольшее {ProtocolText.Fixed(highest.Value, digits)} {unit} (№ {highest.Cell}), среднее {ProtocolText.Fixed(mean, digits + 1)} {unit}, разброс {ProtocolText.Fixed(highest.Value - lowest.Value, digits)} {unit}.");
		}
	}

	private sealed class DcRows
	{
		public Context context;

		public double setpoint;

		internal IReadOnlyList<ReportCell> Row(TrialStepResult step)
		{
			SteadyStats steady = step.Steady;
			string text = IdleCaption(context, step, step.FinishedEarly ? (step.Caption + " (досрочно, окно " + TrialText.Duration(steady.WindowS) + ")") : step.Caption);
			// Missing DC means become NaN before formatting; a step without a target current shows
			// "—"; the range cell joins minimum and maximum with "…".
			return [new ReportCell((step.StepIndex + 1).ToString(CultureInfo.InvariantCulture), Tone.Normal, false), new ReportCell(text, step.FinishedEarly ? Tone.Warning : Tone.Normal, false), new ReportCell(step.TargetA.HasValue ? ProtocolText.Fixed(step.TargetA.GetValueOrDefault(), 1) : "—", Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanIdc.GetValueOrDefault(double.NaN), 1), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanUdc.GetValueOrDefault(double.NaN), 2), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MinUdc.GetValueOrDefault(double.NaN), 2) + "…" + ProtocolText.Fixed(steady.MaxUdc.GetValueOrDefault(double.NaN), 2), Tone.Normal, false), new ReportCell(ProtocolText.Fixed(steady.MeanP, 2), Tone.Normal, false), new ReportCell(ProtocolText.FixedSigned(DcMath.SetpointDeviation(steady, setpoint), 2), Tone.Normal, false)];
		}
	}

	private sealed class StartWindowFilter
	{
		public TrialStepResult step;

		/// <summary>
		/// Needs both the same step index and a caption exactly equal to "запуск двигателя".
		/// </summary>
		internal bool IsStart(TrialFastWindow item) => item.StepIndex == step.StepIndex && item.Caption == "запуск двигателя";
	}

	private sealed class WindowFilter
	{
		public TrialFastWindow window;

		internal bool IsStep(TrialStepResult item) => item.StepIndex == window.StepIndex;

		/// <summary>
		/// Keeps samples strictly before the command time whose frequency is finite.
		/// </summary>
		internal bool IsBeforeCommand(TrialSample sample) => sample.TimeS < window.CommandS && double.IsFinite(sample.F);
	}

	private sealed class TransientWindow
	{
		public TrialFastWindow window;

		public int index;

		public TrialStepResult step;

		public double start;

		public Func<TrialSample, bool> afterStart;

		internal bool IsStep(TrialStepResult item) => item.StepIndex == window.StepIndex;

		/// <summary>
		/// A negative index gives null; otherwise the index-th indicator of that kind on the step,
		/// or null when there are fewer.
		/// </summary>
		internal IndicatorResult Indicator(TrialIndicator indicator) => index < 0 ? null : step.Indicators.Where((IndicatorResult item) => item.Indicator == indicator).ElementAtOrDefault(index);

		/// <summary>
		/// The 1E-06 margin keeps a sample lying a hair before start through floating rounding.
		/// </summary>
		internal bool IsAfterStart(TrialSample sample) => sample.TimeS >= start - 1E-06;
	}

	private sealed class EnvelopePoints
	{
		public NormEnvelope envelope;

		public TransientWindow outer;

		/// <summary>
		/// Time is relative to the window start; the value is what EnvelopeMath.Worst returns for
		/// the envelope.
		/// </summary>
		internal (double Time, double Value) Point(TrialSample sample) => (sample.TimeS - outer.start, EnvelopeMath.Worst(envelope, sample));
	}

	private sealed class StatsWindow
	{
		public TrialFastWindow window;

		public int index;

		public TrialStepResult step;

		public TransientStats stats;

		internal bool IsStep(TrialStepResult item) => item.StepIndex == window.StepIndex;

		internal IndicatorResult Indicator(TrialIndicator indicator) => index < 0 ? null : step.Indicators.Where((IndicatorResult item) => item.Indicator == indicator).ElementAtOrDefault(index);

		/// <summary>
		/// A one-second span before the command: command at 10.0 keeps 9.0 ≤ t &lt; 10.0.
		/// </summary>
		internal bool IsPreCommand(TrialSample sample) => sample.TimeS < window.CommandS && sample.TimeS >= window.CommandS - 1.0;

		/// <summary>
		/// Compares with stats.StartS directly, without the 1E-06 margin used elsewhere.
		/// </summary>
		internal bool IsAfterStart(TrialSample sample) => sample.TimeS >= stats.StartS;
	}

	private sealed class DirectWindow
	{
		public double start;

		/// <summary>
		/// Only direct samples at or after start, with the same 1E-06 margin.
		/// </summary>
		internal bool IsDirectAfterStart(TrialSample sample) => sample.TimeS >= start - 1E-06 && sample.IsDirect;

		/// <summary>
		/// Shifts time to start: start 3.2 and a sample at 3.7 give 0.5.
		/// </summary>
		internal (double Time, double Voltage) Point(TrialSample sample) => (sample.TimeS - start, sample.Udc);
	}
}
