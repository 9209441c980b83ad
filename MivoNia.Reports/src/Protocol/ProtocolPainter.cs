/*
 * Renders trial protocol charts as PNG byte arrays with SkiaSharp. Each public chart method turns
 * its data into one or more Panel objects holding lines, bands, zones, levels, markers and legend
 * entries, then hands them to Render. Render sizes a white bitmap from centimetres, derives one
 * shared x axis from every panel's lines, stacks the panels vertically and encodes the image. The
 * chart methods return null instead of an image when there are fewer than two samples or points,
 * or no finite x value. The two typefaces are loaded once and shared, while fonts, paints and
 * paths are created per call and disposed after use.
 */
using MivoNia.Core;
using MivoNia.Core.Trials;
using SkiaSharp;

namespace MivoNia.Reports.Protocol;

public sealed partial class ProtocolPainter : IProtocolGraphics
{
	/// <summary>
	/// Render lays out in units of 96 per inch and scales the canvas by Dpi/96, about 2.29, so the
	/// bitmap has 220 pixels per inch.
	/// </summary>
	private const float Dpi = 220;
	private const float FontSize = 10.5f;
	/// <summary>
	/// Left gutter in layout units: every plot area starts this far from the left edge, and
	/// RightMargin stays free on the right.
	/// </summary>
	private const float AxisWidth = 46f;
	private const float RightMargin = 10f;
	private const float TitleHeight = 16f;
	private const float AxisHeight = 18f;
	private const float PanelGap = 8f;
	private const float BrandDpi = 600f;
	private const float BrandHeight = 85f;
	private const float WordmarkScale = 1.3f;
	private const float WordmarkLeft = 88.5f;
	private const float BrandWidth = 432f;

	/// <summary>
	/// Lazy, so the font bytes are read and parsed once, on first measurement or drawing, and then
	/// shared by every Font call.
	/// </summary>
	private static readonly Lazy<SKTypeface> RegularFace = new(() => Typeface(false));
	private static readonly Lazy<SKTypeface> BoldFace = new(() => Typeface(true));

	private static readonly SKColor TextColor = new(26, 31, 38);
	private static readonly SKColor MutedColor = new(91, 103, 120);
	private static readonly SKColor GridColor = new(227, 232, 238);
	private static readonly SKColor FrameColor = new(201, 209, 219);
	private static readonly SKColor VoltageColor = new(31, 95, 175);
	private static readonly SKColor FrequencyColor = new(46, 125, 50);
	private static readonly SKColor PowerColor = new(55, 71, 79);
	private static readonly SKColor ReactiveColor = new(122, 92, 200);
	private static readonly SKColor SetpointColor = new(224, 142, 11);
	private static readonly SKColor NormColor = new(198, 40, 40);
	private static readonly SKColor BandColor = new(46, 125, 50);
	private static readonly SKColor ExitColor = new(178, 94, 0);
	private static readonly SKColor ReturnColor = new(27, 94, 32);
	private static readonly SKColor BrandColor = new(0, 69, 134);
	/// <summary>
	/// Centre of the emblem's coordinate space; every Octagon is built around it, so octagons of
	/// different radii are concentric.
	/// </summary>
	private static readonly SKPoint MarkCenter = new(42.3f, 42.2f);

	/// <summary>
	/// The radius is the distance from MarkCenter to each vertex. Vertices start at 45° and step
	/// 45°, so with y pointing down the second vertex lies straight below the centre.
	/// </summary>
	internal static SKPath Octagon(float radius) => Build(builder => {
		const float turn = 45 * MathF.PI / 180;
		const float edge = 2 * MathF.PI / 8;
		for (var side = 0; side < 8; side++)
		{
			var angle = turn + side * edge;
			var point = new SKPoint(MarkCenter.X + radius * MathF.Cos(angle),
				MarkCenter.Y + radius * MathF.Sin(angle));
			if (side == 0) builder.MoveTo(point);
			else builder.LineTo(point);
		}
		builder.Close();
	});

	/// <summary>
	/// Builds a quadrilateral bar along the unit vector along, from RightMargin (10) units behind
	/// center to 40 units ahead, and width units wide across it.
	/// </summary>
	internal static SKPath MarkSlash(SKPoint center, SKPoint along, SKPoint across, float width) => Build(builder =>
	{
		builder.MoveTo(center.X - along.X * RightMargin - across.X * width / 2, center.Y - along.Y * RightMargin - across.Y * width / 2);
		builder.LineTo(center.X + along.X * 40 - across.X * width / 2, center.Y + along.Y * 40 - across.Y * width / 2);
		builder.LineTo(center.X + along.X * 40 + across.X * width / 2, center.Y + along.Y * 40 + across.Y * width / 2);
		builder.LineTo(center.X - along.X * RightMargin + across.X * width / 2, center.Y - along.Y * RightMargin + across.Y * width / 2);
		builder.Close();
	});

	/// <summary>
	/// SKPath.Op returns null when the boolean operation fails, so the failure surfaces as an
	/// exception instead of a null path.
	/// </summary>
	internal static SKPath Combine(SKPath first, SKPath second, SKPathOp operation) =>
		first.Op(second, operation) ?? throw new InvalidOperationException("Знак MIVONIA не построен.");

	private const string Wordmark =
		"M87,12.6 H94 V33.6 H117 V40.6 H95 A8,8 0 0 1 87,32.6 Z " +
		"M129.5,12.6 H152.5 A8.5,8.5 0 0 1 161,21.1 V32.1 A8.5,8.5 0 0 1 152.5,40.6 H129.5 A8.5,8.5 0 0 1 121,32.1 V21.1 A8.5,8.5 0 0 1 129.5,12.6 Z " +
		"M130,19.6 H152 A2,2 0 0 1 154,21.6 V31.6 A2,2 0 0 1 152,33.6 H130 A2,2 0 0 1 128,31.6 V21.6 A2,2 0 0 1 130,19.6 Z " +
		"M183.3,12.6 H186.7 L209.6,40.6 H200.2 L197.8,36.6 H172.4 L169,40.6 H159.9 Z M185,20.5 L191.8,29.7 H178.2 Z " +
		"M211,12.6 H242.5 A8.5,8.5 0 0 1 251,21.1 V32.1 A8.5,8.5 0 0 1 242.5,40.6 H211 Z M218,19.6 H242 A1.5,1.5 0 0 1 243.5,21.1 V32.1 A1.5,1.5 0 0 1 242,33.6 H218 Z " +
		"M262.5,12.6 H294 V19.6 H262 V22.6 H294 V30.6 H262 V33.6 H294 V40.6 H262.5 A8.5,8.5 0 0 1 254,32.1 V21.1 A8.5,8.5 0 0 1 262.5,12.6 Z " +
		"M304.5,12.6 H327.5 A8.5,8.5 0 0 1 336,21.1 V33.6 H342 V40.6 H304.5 A8.5,8.5 0 0 1 296,32.1 V21.1 A8.5,8.5 0 0 1 304.5,12.6 Z " +
		"M306,19.6 H327 A1.5,1.5 0 0 1 328.5,21.1 V32.1 A1.5,1.5 0 0 1 327,33.6 H306 A2,2 0 0 1 304,31.6 V21.6 A2,2 0 0 1 306,19.6 Z";

	/// <summary>
	/// Builds an octagonal ring (radii 28 and 17.75) with a 15.6-wide slanted gap cut through it. A
	/// 9.6-wide bar along the same axis is clipped to a wider ring (31.4 to 14) and joined in, so
	/// it sits in the gap with 3 units of clearance on each side. Intermediate paths are disposed
	/// and the caller owns the returned path.
	/// </summary>
	private static SKPath Mark()
	{
		var along = new SKPoint(0.6f, 0.8f);
		var across = new SKPoint(-0.8f, 0.6f);
		var slashCenter = new SKPoint(56.27f, 55.53f);
		using var outer = Octagon(28f);
		using var inner = Octagon(17.75f);
		using var ring = Combine(outer, inner, SKPathOp.Difference);
		using var cut = MarkSlash(slashCenter, along, across, 15.6f);
		using var cutRing = Combine(ring, cut, SKPathOp.Difference);
		using var seal = Octagon(31.4f);
		using var hole = Octagon(14f);
		using var band = Combine(seal, hole, SKPathOp.Difference);
		using var slash = MarkSlash(slashCenter, along, across, 9.6f);
		using var stroke = Combine(slash, band, SKPathOp.Intersect);
		return Combine(cutRing, stroke, SKPathOp.Union);
	}

	public byte[] Transition(TransitionChartData data, double widthCm, double heightCm)
	{
		// One sample cannot form a line, so no image is produced.
		if (data.Samples.Count < 2) return null;
		if (data.Direct) return DirectTransition(data, widthCm, heightCm);
		// Time is measured from the command moment, so values before the command are negative and
		// the step happens at t = 0.
		var t = data.Samples.Select(s => s.TimeS - data.CommandS).ToArray();
		var (min, avg, max) = Voltages(data.Samples, data.PhaseVoltages);

		var voltage = new Panel(data.PhaseVoltages ? "U фазное, В" : "U, В");
		voltage.Bands.Add(new Band(t, min, max, VoltageColor, 0.16));
		voltage.Lines.Add(new Line(t, avg, VoltageColor, WordmarkScale));
		voltage.Legend.Add((data.PhaseVoltages ? "U — среднее фазных, полоса — разброс" : "U — среднее линейных, полоса — разброс",
			VoltageColor));
		// The tolerance zone, median ± MAD, is drawn only from the command moment (0) to the last
		// sample, not over the pre-command part.
		if (data.VoltageBand is (var vMedian, var vMad))
			voltage.Zones.Add(new Zone(0, t[^1], vMedian - vMad, vMedian + vMad));
		if (data.VoltageLimit is { } vLimit) voltage.Levels.Add(vLimit);
		AddMarks(voltage, data.VoltageMarks);

		var frequency = new Panel("f, Гц");
		frequency.Lines.Add(new Line(t, data.Samples.Select(s => s.F).ToArray(), FrequencyColor, WordmarkScale));
		if (data.FrequencyBand is (var fMedian, var fMad))
			frequency.Zones.Add(new Zone(0, t[^1], fMedian - fMad, fMedian + fMad));
		if (data.FrequencyLimit is { } fLimit) frequency.Levels.Add(fLimit);
		AddMarks(frequency, data.FrequencyMarks);

		var power = PowerPanel(t, data.Samples);
		// A step at t = 0. With FromKw 50, ToKw 100 and t from -5 to 20, it runs at 50 from -5 to
		// 0, jumps to 100 at 0 and holds to 20. Inserting at index 0 puts this line and its legend
		// entry first.
		power.Lines.Insert(0, new Line(new[] { t[0], 0, 0, t[^1] },
			new[] { data.FromKw, data.FromKw, data.ToKw, data.ToKw }, SetpointColor, 1.1f));
		power.Legend.Insert(0, ("задано", SetpointColor));

		return Render(widthCm, heightCm, new[] { voltage, frequency, power }, "t, с", true);
	}

	/// <summary>
	/// Variant for direct-current trials: voltage comes from Udc without a phase band, and the
	/// middle panel shows current with the FromA → ToA step at t = 0 instead of frequency.
	/// </summary>
	private static byte[] DirectTransition(TransitionChartData data, double widthCm, double heightCm)
	{
		var t = data.Samples.Select(s => s.TimeS - data.CommandS).ToArray();
		var voltage = new Panel("U, В");
		voltage.Lines.Add(new Line(t, data.Samples.Select(s => s.Udc).ToArray(), VoltageColor, WordmarkScale));
		voltage.Legend.Add(("U — вольтметр Щ01П", VoltageColor));
		if (data.VoltageBand is (var median, var mad)) voltage.Zones.Add(new Zone(0, t[^1], median - mad, median + mad));
		if (data.VoltageLimit is { } limit) voltage.Levels.Add(limit);
		AddMarks(voltage, data.VoltageMarks);
		var current = CurrentPanel(t, data.Samples);
		current.Lines.Insert(0, new Line(new[] { t[0], 0, 0, t[^1] }, new[] { data.FromA, data.FromA, data.ToA, data.ToA }, SetpointColor, 1.1f));
		current.Legend.Insert(0, ("задано", SetpointColor));
		return Render(widthCm, heightCm, new[] { voltage, current, PowerPanel(t, data.Samples) }, "t, с", true);
	}

	/// <summary>
	/// Shared by the direct-current charts; callers insert a setpoint line ahead of the measured
	/// current when they have one.
	/// </summary>
	private static Panel CurrentPanel(double[] x, IReadOnlyList<TrialSample> samples) => new("I, А")
	{
		Lines = { new Line(x, samples.Select(s => s.Idc).ToArray(), FrequencyColor, WordmarkScale) },
		Legend = { ("I — амперметры Щ01П", FrequencyColor) }
	};

	public byte[] Trend(TrendChartData data, double widthCm, double heightCm)
	{
		if (data.Samples.Count < 2) return null;
		// Runs longer than 3 hours (10800 s) are plotted in hours, shorter ones in minutes. A
		// 4-hour run (14400 s) ends at x = 4, and a 2-hour run ends at x = 120.
		var hours = data.Samples[^1].TimeS - data.StartS > 10800;
		var x = data.Samples.Select(s => (s.TimeS - data.StartS) / (hours ? 3600 : 60)).ToArray();
		var axisTitle = hours ? "t, ч" : "t, мин";
		if (data.Direct)
		{
			var voltage = new Panel("U, В");
			voltage.Lines.Add(new Line(x, data.Samples.Select(s => s.Udc).ToArray(), VoltageColor, 1.1f));
			if (data.EndVoltageV is { } end)
			{
				voltage.Levels.Add(end);
				voltage.Legend.Add(($"конечное {TextFormat.Number(end, 2, null)} В", NormColor));
			}
			var current = CurrentPanel(x, data.Samples);
			// A current target takes precedence; the power setpoint further down is drawn only
			// when there is no positive current target.
			if (data.TargetA > 0)
			{
				current.Lines.Insert(0, new Line(new[] { x[0], x[^1] }, new[] { data.TargetA, data.TargetA }, SetpointColor, 1.1f));
				current.Legend.Insert(0, ("задано", SetpointColor));
			}
			var power = PowerPanel(x, data.Samples);
			if (data.TargetA <= 0 && data.TargetKw > 0)
			{
				power.Lines.Insert(0, new Line(new[] { x[0], x[^1] }, new[] { data.TargetKw, data.TargetKw }, SetpointColor, 1.1f));
				power.Legend.Insert(0, ("задано", SetpointColor));
			}
			return Render(widthCm, heightCm, new[] { voltage, current, power }, axisTitle, false);
		}
		var (min, avg, max) = Voltages(data.Samples, data.PhaseVoltages);

		var voltagePanel = new Panel(data.PhaseVoltages ? "U фазное, В" : "U, В");
		voltagePanel.Bands.Add(new Band(x, min, max, VoltageColor, 0.16));
		voltagePanel.Lines.Add(new Line(x, avg, VoltageColor, 1.1f));
		voltagePanel.Legend.Add((data.PhaseVoltages ? "U — среднее фазных, полоса — разброс" : "U — среднее линейных, полоса — разброс",
			VoltageColor));

		var frequency = new Panel("f, Гц");
		frequency.Lines.Add(new Line(x, data.Samples.Select(s => s.F).ToArray(), FrequencyColor, 1.1f));

		var powerPanel = PowerPanel(x, data.Samples);
		if (data.TargetKw > 0)
		{
			powerPanel.Lines.Insert(0, new Line(new[] { x[0], x[^1] },
				new[] { data.TargetKw, data.TargetKw }, SetpointColor, 1.1f));
			powerPanel.Legend.Insert(0, ("задано", SetpointColor));
		}

		return Render(widthCm, heightCm, new[] { voltagePanel, frequency, powerPanel }, axisTitle, false);
	}

	public byte[] Characteristic(CharacteristicChartData data, double widthCm, double heightCm)
	{
		// Non-finite points are dropped and the rest sorted by current, so the curve runs left to
		// right and its vertices match the dots.
		var points = data.Points
			.Where(p => double.IsFinite(p.CurrentA) && double.IsFinite(p.VoltageV))
			.OrderBy(p => p.CurrentA)
			.ToList();
		if (points.Count < 2) return null;
		var x = points.Select(p => p.CurrentA).ToArray();
		var panel = new Panel("U, В");
		// The zone starts at 0, or at the smallest current if that is negative, so the band
		// reaches the vertical axis even when the lowest measured current is above zero.
		if (data.Band is (var low, var high))
			panel.Zones.Add(new Zone(Math.Min(0, x[0]), x[^1], low, high));
		if (data.SetpointV > 0)
		{
			panel.Lines.Add(new Line(new[] { Math.Min(0, x[0]), x[^1] },
				new[] { data.SetpointV, data.SetpointV }, SetpointColor, 1));
			panel.Legend.Add(("уставка", SetpointColor));
		}
		var y = points.Select(p => p.VoltageV).ToArray();
		panel.Lines.Add(new Line(x, y, VoltageColor, WordmarkScale));
		// Dots reuse the Line record; Thickness 2.6 serves as the point size for the same
		// coordinates as the curve.
		panel.Dots.Add(new Line(x, y, VoltageColor, 2.6f));
		panel.Legend.Add(("U — установившиеся режимы", VoltageColor));
		if (data.Band != null)
			panel.Legend.Add(("полоса нормы", BandColor));
		return Render(widthCm, heightCm, new[] { panel }, "I, А", false);
	}

	public byte[] Discharge(DischargeChartData data, double widthCm, double heightCm)
	{
		if (data.Samples.Count < 2) return null;
		// Same hours-or-minutes rule as Trend: more than 10800 s from StartS switches the axis to
		// hours.
		var hours = data.Samples[^1].TimeS - data.StartS > 10800;
		var t = data.Samples.Select(s => (s.TimeS - data.StartS) / (hours ? 3600 : 60)).ToArray();
		var panel = new Panel("U, В");
		panel.Lines.Add(new Line(t, data.Samples.Select(s => s.Udc).ToArray(), VoltageColor, 1.1f));
		// Added without a check, so a discharge chart always carries the end-voltage level.
		panel.Levels.Add(data.EndVoltageV);
		return Render(widthCm, heightCm, new[] { panel }, hours ? "t, ч" : "t, мин", false);
	}

	public byte[] EngineStart(StartChartData data, double widthCm, double heightCm)
	{
		if (data.Samples.Count < 2) return null;
		var t = data.Samples.Select(s => s.TimeS - data.StartS).ToArray();
		var voltage = new Panel("U, В");
		voltage.Lines.Add(new Line(t, data.Samples.Select(s => s.Udc).ToArray(), VoltageColor, WordmarkScale));
		voltage.Legend.Add(("U — вольтметр Щ01П", VoltageColor));
		foreach (var level in data.Levels) voltage.Levels.Add(level);
		if (data.Levels.Count > 0)
			voltage.Legend.Add(("уровни ГОСТ Р 54073, п. 5.2.2.4", NormColor));
		// The marker is placed only when the profile end lies after the start time, at its offset
		// in seconds.
		if (data.ProfileEndS > data.StartS)
			voltage.Marks.Add(new Marker(data.ProfileEndS - data.StartS, $"конец профиля тока {TextFormat.Fixed(data.ProfileEndS - data.StartS, 1, null)} с", ReturnColor, false));
		var current = CurrentPanel(t, data.Samples);
		if (data.Setpoint.Count > 1)
		{
			// Profile times are clamped to the sampled range. With samples covering 0 to 30 s, a
			// profile point at 35 s is drawn at 30 s.
			var profile = data.Setpoint
				.Select(point => (X: Math.Clamp(point.TimeS - data.StartS, t[0], t[^1]), point.CurrentA))
				.ToList();
			current.Lines.Insert(0, new Line(
				profile.Select(point => point.X).ToArray(),
				profile.Select(point => point.CurrentA).ToArray(),
				SetpointColor, 1.1f));
			current.Legend.Insert(0, ("задано", SetpointColor));
		}
		return Render(widthCm, heightCm, new[] { voltage, current }, "t, с", true);
	}

	/// <summary>
	/// Adds up to two markers. A band exit gets a marker flagged Top, a return gets one with Top
	/// false, and each is added only when its X is set.
	/// </summary>
	private static void AddMarks(Panel panel, BandMarks marks)
	{
		if (marks == null) return;
		if (marks.ExitX is { } exitX)
			panel.Marks.Add(new Marker(exitX, $"выход из полосы {Seconds(marks.ExitS)}", ExitColor, true));
		if (marks.ReturnX is { } returnX)
			panel.Marks.Add(new Marker(returnX, $"возврат в полосу {Seconds(marks.ReturnS)}", ReturnColor, false));
		// Returns an empty string when the seconds value is absent, so a marker may still be drawn
		// with a bare label.
		string Seconds(double? value) => value is { } s ? $"{TextFormat.Fixed(s, 2, null)} с" : string.Empty;
	}

	private static Panel PowerPanel(double[] x, IReadOnlyList<TrialSample> samples)
	{
		// The title mentions Q when any sample has a finite Q, but the Q line itself needs at
		// least one finite value above 0.5 in magnitude.
		var panel = new Panel(samples.Any(s => double.IsFinite(s.Q)) ? "P, кВт · Q, квар" : "P, кВт");
		panel.Lines.Add(new Line(x, samples.Select(s => s.P).ToArray(), PowerColor, WordmarkScale));
		panel.Legend.Add(("P", PowerColor));
		var q = samples.Select(s => s.Q).ToArray();
		if (q.Any(value => double.IsFinite(value) && Math.Abs(value) > 0.5))
		{
			panel.Lines.Add(new Line(x, q, ReactiveColor, 1.1f));
			panel.Legend.Add(("Q", ReactiveColor));
		}
		return panel;
	}

	/// <summary>
	/// For each sample, takes the minimum, mean and maximum of its three line or phase voltages,
	/// ignoring non-finite readings. A sample with none yields NaN in all three arrays, which
	/// breaks the drawn line and is skipped by the band.
	/// </summary>
	private static (double[] Min, double[] Avg, double[] Max) Voltages(
		IReadOnlyList<TrialSample> samples, bool phase)
	{
		var min = new double[samples.Count];
		var avg = new double[samples.Count];
		var max = new double[samples.Count];
		for (var i = 0; i < samples.Count; i++)
		{
			var s = samples[i];
			var values = (phase
					? new[] { s.PhaseVoltage(0), s.PhaseVoltage(1), s.PhaseVoltage(2) }
					: new[] { s.Uab, s.Ubc, s.Uca })
				.Where(double.IsFinite).ToArray();
			min[i] = values.Length == 0 ? double.NaN : values.Min();
			avg[i] = values.Length == 0 ? double.NaN : values.Average();
			max[i] = values.Length == 0 ? double.NaN : values.Max();
		}
		return (min, avg, max);
	}

	private static byte[] Render(double widthCm, double heightCm, IReadOnlyList<Panel> panels, string axisTitle,
		bool markZero = false)
	{
		// Centimetres to layout units at 96 per inch: 16 cm gives about 604.7 units, and at the
		// 220 DPI scale about 1386 pixels.
		var width = (float)(widthCm / 2.54 * 96.0);
		var height = (float)(heightCm / 2.54 * 96.0);
		// The x range comes only from panel Lines, not from Bands or Dots, so every chart needs at
		// least one line for the axis.
		var x = panels.SelectMany(panel => panel.Lines.SelectMany(line => line.X)).Where(double.IsFinite).ToList();
		if (x.Count == 0) return null;

		double xMin = x.Min(), xMax = x.Max();
		// A zero-width range would divide by zero in PlotX and Ticks, so it is widened to one
		// unit.
		if (xMax - xMin < 1e-9) xMax = xMin + 1;
		var ticks = Ticks(xMin, xMax, 8);
		var plotWidth = width - AxisWidth - RightMargin;
		float PlotX(double value) => (float)(AxisWidth + (value - xMin) / (xMax - xMin) * plotWidth);

		const float scale = Dpi / 96f;
		using var surface = SKSurface.Create(new SKImageInfo((int)Math.Round(width * scale),
			(int)Math.Round(height * scale), SKColorType.Rgba8888, SKAlphaType.Premul));
		var canvas = surface.Canvas;
		canvas.Clear(SKColors.White);
		canvas.Scale(scale);
		// Panels share the height left after the axis row and the gaps. At 10 cm (about 378 units)
		// with three panels, each gets (378 − 18 − 16) / 3 ≈ 114.7.
		var panelHeight = (float)((height - AxisHeight - PanelGap * (panels.Count - 1)) / panels.Count);

		for (var index = 0; index < panels.Count; index++)
		{
			var panel = panels[index];
			var top = (float)(index * (panelHeight + PanelGap));
			// The plot sits below a TitleHeight strip and is never shorter than RightMargin (10),
			// even for very small images. markZero is forwarded to DrawPanel unchanged.
			var plot = SKRect.Create(AxisWidth, top + TitleHeight, plotWidth,
				Math.Max(RightMargin, panelHeight - TitleHeight));
			DrawPanel(canvas, panel, plot, ticks, PlotX, markZero);
		}

		var axisY = (float)(height - AxisHeight + 3);
		foreach (var tick in ticks)
		{
			var text = Format(tick, ticks);
			// Tick labels are centred on their tick but clamped so they never start left of 0 or
			// run past the right edge.
			var left = Math.Clamp(PlotX(tick) - Width(text) / 2, 0, (float)(width - Width(text)));
			DrawText(canvas, text, left, axisY, MutedColor);
		}
		DrawText(canvas, axisTitle, 4, axisY, MutedColor);
		return Png(surface);
	}

	/// <summary>
	/// Non-finite points end the current run and the next finite point starts a new one with
	/// MoveTo, so gaps in the data stay gaps instead of being bridged. If X and Y differ in length,
	/// the extra values are ignored.
	/// </summary>
	private static void DrawLine(SKCanvas canvas, Line line, Func<double, float> x, Func<double, float> y)
	{
		using var path = Build(builder =>
		{
			var started = false;
			for (var i = 0; i < line.X.Length && i < line.Y.Length; i++)
			{
				if (!double.IsFinite(line.X[i]) || !double.IsFinite(line.Y[i]))
				{
					started = false;
					continue;
				}
				if (!started)
				{
					builder.MoveTo(x(line.X[i]), y(line.Y[i]));
					started = true;
				}
				else
					builder.LineTo(x(line.X[i]), y(line.Y[i]));
			}
		});
		using var paint = Stroke(line.Color, line.Thickness);
		canvas.DrawPath(path, paint);
	}

	/// <summary>
	/// Unlike DrawLine, indices with any non-finite value are dropped and the remaining points are
	/// joined, so the band bridges gaps. The outline runs forward along High and back along Low,
	/// closing into one filled polygon.
	/// </summary>
	private static void DrawBand(SKCanvas canvas, Band band, Func<double, float> x, Func<double, float> y)
	{
		var points = Enumerable.Range(0, band.X.Length)
			.Where(i => double.IsFinite(band.X[i]) && double.IsFinite(band.Low[i]) &&
				double.IsFinite(band.High[i])).ToList();
		if (points.Count < 2) return;
		using var path = Build(builder =>
		{
			builder.MoveTo(x(band.X[points[0]]), y(band.High[points[0]]));
			foreach (var i in points.Skip(1)) builder.LineTo(x(band.X[i]), y(band.High[i]));
			foreach (var i in points.AsEnumerable().Reverse()) builder.LineTo(x(band.X[i]), y(band.Low[i]));
			builder.Close();
		});
		// Opacity 0.16 becomes alpha (byte)(0.16 × 255) = 40.
		using var paint = Fill(band.Color.WithAlpha((byte)(band.Opacity * 255)));
		canvas.DrawPath(path, paint);
	}

	/// <summary>
	/// Chooses a round step of 1, 2, 2.5, 5 or 10 times a power of ten, the smallest that is at
	/// least range/count. For −5 to 20 with count 8: raw 3.125, magnitude 1, step 5, ticks −5, 0, 5
	/// … 20. The range must be positive, which Render guarantees.
	/// </summary>
	private static List<double> Ticks(double min, double max, int count)
	{
		var raw = (max - min) / Math.Max(1, count);
		var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
		var normalized = new[] { 1.0, 2, 2.5, 5, 10 }.Select(f => f * magnitude).First(v => v >= raw);
		var ticks = new List<double>();
		// Starts at the first multiple of the step not below min. The small tolerance keeps max
		// itself when floating-point accumulation lands just above it.
		for (var v = Math.Ceiling(min / normalized) * normalized; v <= max + normalized * 1e-9; v += normalized)
			ticks.Add(Math.Abs(v) < normalized * 1e-9 ? 0 : v);
		return ticks;
	}

	/// <summary>
	/// Decimals come from the value's magnitude (0 from 100 up, 1 from 10, otherwise 2), raised if
	/// needed to what EnvelopeScale.Decimals gives for the tick step, so neighbouring labels stay
	/// distinct.
	/// </summary>
	private static string Format(double value, IReadOnlyList<double> ticks)
	{
		var abs = Math.Abs(value);
		var decimals = abs >= 100 ? 0 : abs >= 10 ? 1 : 2;
		var step = ticks.Count > 1 ? ticks[1] - ticks[0] : 1;
		return TrialText.Number(value, Math.Max(decimals, EnvelopeScale.Decimals(step)));
	}

	/// <summary>
	/// The font bytes are copied into SKData, so the typeface does not depend on the lifetime of
	/// the source array.
	/// </summary>
	private static SKTypeface Typeface(bool bold) =>
		SKTypeface.FromData(SKData.CreateCopy(ReportFontFiles.Get(bold, false)), 0)
		?? throw new InvalidOperationException("Шрифт протокола не загружен.");

	/// <summary>
	/// Returns a new SKFont each time; every caller disposes it.
	/// </summary>
	private static SKFont Font(bool bold) => new(bold ? BoldFace.Value : RegularFace.Value, FontSize)
	{
		Subpixel = true,
		Edging = SKFontEdging.Antialias,
	};

	private static float Width(string text, bool bold = false)
	{
		using var font = Font(bold);
		return font.MeasureText(text);
	}

	private static float LineHeight()
	{
		using var font = Font(false);
		return font.Spacing;
	}

	private static void DrawText(SKCanvas canvas, string text, float left, float top, SKColor color, bool bold = false)
	{
		using var font = Font(bold);
		using var paint = new SKPaint { Color = color, IsAntialias = true };
		// Skia's ascent is negative, so subtracting it moves the baseline down and top becomes the
		// top edge of the text.
		canvas.DrawText(text, left, top - font.Metrics.Ascent, SKTextAlign.Left, font, paint);
	}

	/// <summary>
	/// Runs the drawing callback on a temporary builder and detaches the finished path; the caller
	/// owns and disposes it.
	/// </summary>
	private static SKPath Build(Action<SKPathBuilder> draw)
	{
		using var builder = new SKPathBuilder();
		draw(builder);
		return builder.Detach();
	}

	private static SKPaint Fill(SKColor color) => new()
	{
		Color = color,
		IsAntialias = true,
		Style = SKPaintStyle.Fill,
	};

	/// <summary>
	/// When dashed, dashes scale with thickness: at 1.1, 4.4 on and 3.3 off.
	/// </summary>
	private static SKPaint Stroke(SKColor color, float thickness, bool dashed = false) => new()
	{
		Color = color,
		IsAntialias = true,
		Style = SKPaintStyle.Stroke,
		StrokeWidth = thickness,
		StrokeJoin = SKStrokeJoin.Round,
		PathEffect = dashed ? SKPathEffect.CreateDash(new[] { 4 * thickness, 3 * thickness }, 0) : null,
	};

	/// <summary>
	/// Encodes a snapshot of the whole surface and copies it into a managed array, so nothing
	/// native remains referenced after disposal.
	/// </summary>
	private static byte[] Png(SKSurface surface)
	{
		using var image = surface.Snapshot();
		using var data = image.Encode(SKEncodedImageFormat.Png, 100);
		return data.ToArray();
	}

	/// <summary>
	/// A polyline in data coordinates; X and Y are paired by index and NaN entries split it.
	/// </summary>
	private sealed record Line(double[] X, double[] Y, SKColor Color, float Thickness);

	private sealed record Band(double[] X, double[] Low, double[] High, SKColor Color, double Opacity);

	/// <summary>
	/// A rectangle in data coordinates: x from From to To, y from Low to High.
	/// </summary>
	private sealed record Zone(double From, double To, double Low, double High);

	/// <summary>
	/// A vertical marker at data position X; exits are added with Top true and returns with Top
	/// false.
	/// </summary>
	private sealed record Marker(double X, string Label, SKColor Color, bool Top);

	/// <summary>
	/// Holds everything drawn in one stacked plot. The chart methods fill its lists, and list order
	/// sets the order of lines and legend entries.
	/// </summary>
	private sealed class Panel
	{
		public Panel(string title)
		{
			Title = title;
			Lines = [];
			Bands = [];
			Levels = [];
			Zones = [];
			Marks = [];
			Legend = [];
			Dots = [];
		}

		public string Title { get; }
		public List<Line> Lines { get; }
		public List<Band> Bands { get; }
		public List<double> Levels { get; }
		public List<Zone> Zones { get; }
		public List<Marker> Marks { get; }
		public List<(string Text, SKColor Color)> Legend { get; }
		public List<Line> Dots { get; }
	}
}
