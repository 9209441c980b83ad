/*
 * Renders a norm corridor as a shaded band between its upper and lower bounds over time, with
 * measured samples drawn as a line and dots on top. Every property is registered to affect
 * rendering, so any change re-runs OnRender. OnRender derives an EnvelopeScale from both the
 * envelope and the samples and maps times and values into a fixed-margin plot rectangle through
 * two local functions. Outline and Line both index the first point, so OnRender calls them only
 * after confirming the envelope has points. Grid lines and labels are drawn unclipped; the
 * corridor, samples and selection marks are clipped to the plot until the final Pop.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MivoNia.Core;
using MivoNia.Core.Trials;

namespace MivoNia.Wpf.Controls;

public readonly record struct EnvelopeSample(double TimeS, double Value);

public sealed class EnvelopeChart : FrameworkElement
{
    private const double LabelSize = 11;

    public static readonly DependencyProperty EnvelopeProperty = Register<NormEnvelope?>("Envelope", null);

    public static readonly DependencyProperty SamplesProperty = Register<IReadOnlyList<EnvelopeSample>?>("Samples", null);

    /// <summary>
    /// The default of minus one, or any index outside the envelope's points, draws no selection
    /// mark.
    /// </summary>
    public static readonly DependencyProperty SelectedPointProperty = Register("SelectedPoint", -1);

    public static readonly DependencyProperty CorridorBrushProperty = Register<Brush>(
        "CorridorBrush", new SolidColorBrush(Color.FromRgb(0xE2, 0x4B, 0x4A)));

    public static readonly DependencyProperty SampleBrushProperty = Register<Brush>(
        "SampleBrush", new SolidColorBrush(Color.FromRgb(0x37, 0x8A, 0xDD)));

    public static readonly DependencyProperty GridBrushProperty = Register<Brush>("GridBrush", Brushes.Gainsboro);
    public static readonly DependencyProperty TextBrushProperty = Register<Brush>("TextBrush", Brushes.Gray);
    public static readonly DependencyProperty EmptyTextProperty = Register("EmptyText", "Огибающая не задана");

    public NormEnvelope? Envelope
    {
        get => (NormEnvelope?)GetValue(EnvelopeProperty);
        set => SetValue(EnvelopeProperty, value);
    }

    public IReadOnlyList<EnvelopeSample>? Samples
    {
        get => (IReadOnlyList<EnvelopeSample>?)GetValue(SamplesProperty);
        set => SetValue(SamplesProperty, value);
    }

    public int SelectedPoint
    {
        get => (int)GetValue(SelectedPointProperty);
        set => SetValue(SelectedPointProperty, value);
    }

    public Brush CorridorBrush { get => (Brush)GetValue(CorridorBrushProperty); set => SetValue(CorridorBrushProperty, value); }
    public Brush SampleBrush { get => (Brush)GetValue(SampleBrushProperty); set => SetValue(SampleBrushProperty, value); }
    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public string EmptyText { get => (string)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }

    protected override void OnRender(DrawingContext context)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Below this size the margins leave no usable plot, so nothing is drawn.
        if (width < 80 || height < 50)
        {
            return;
        }

        // A transparent background makes the whole control area hit-testable, not only the drawn
        // strokes.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var envelope = Envelope;
        // An envelope that reports any problems is treated like a missing one, and only the
        // centered empty text is shown.
        if (envelope is null || envelope.Points.Count == 0 || envelope.Problems().Count > 0)
        {
            const double size = 12;
            var text = Text(EmptyText, size, dpi);
            context.DrawText(text, new Point((width - text.Width) / 2, (height - text.Height) / 2));
            return;
        }

        var samples = Samples ?? [];
        var scale = EnvelopeScale.For(envelope, samples.Select(sample => (sample.TimeS, sample.Value)));
        // Margins are 44 on the left for value labels, 8 on top, 12 on the right and 34 below for
        // time labels. Each side stays at least 10, so tiny controls still get a positive
        // rectangle.
        var plot = new Rect(44, 8, Math.Max(10, width - 44 - 12), Math.Max(10, height - 20 - 14));
        var gridPen = new Pen(GridBrush, 1);
        gridPen.Freeze();

        double LeftX(double time) => plot.Left + plot.Width * scale.Position(time);
        // Values are normalized to the scale range and clamped slightly beyond it. Outliers
        // therefore land just past the edge, where the clip hides them, instead of far off screen.
        double TopY(double value) => plot.Bottom - plot.Height * Math.Clamp((value - scale.Low) / (scale.High - scale.Low), -0.02, 1.02);
        // Aims for one value line about every 22 pixels of height, between 2 and 8 lines.
        var valueStep = TrendChart.Step(scale.High - scale.Low, Math.Clamp((int)(plot.Height / 22), 2, 8));
        var digits = valueStep >= 1 ? 0 : valueStep >= 0.1 ? 1 : 2;
        // Starts at the first multiple of the step at or above Low, and the tiny epsilons absorb
        // rounding. For Low 0.3, High 2.1 and step 0.5, lines fall at 0.5, 1.0, 1.5 and 2.0,
        // printed with one decimal digit.
        for (var value = Math.Ceiling(scale.Low / valueStep - 1e-9) * valueStep; value <= scale.High + valueStep * 1e-9; value += valueStep)
        {
            var y = TopY(value);
            context.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var label = Text(
                TextFormat.Number(Math.Abs(value) < valueStep * 1e-9 ? 0 : value, digits), LabelSize, dpi);
            context.DrawText(label, new Point(plot.Left - label.Width - 6, y - label.Height / 2));
        }

        // Requests roughly one time tick per 70 pixels, between 2 and 10. Only strong ticks get
        // the full pen and a label.
        foreach (var (time, strong, labelText) in scale.Ticks(Math.Clamp((int)(plot.Width / 70), 2, 10)))
        {
            var x = LeftX(time);
            context.DrawLine(strong ? gridPen : new Pen(GridBrush, 0.5), new Point(x, plot.Top), new Point(x, plot.Bottom));
            if (strong)
            {
                var label = Text(labelText, LabelSize, dpi);
                // Keeps the label inside the plot horizontally. Math.Max stops the upper bound
                // falling below the lower one when a label is wider than the plot, a case in which
                // Math.Clamp throws.
                context.DrawText(label, new Point(Math.Clamp(x - label.Width / 2, plot.Left - 4, Math.Max(plot.Left - 4, plot.Right - label.Width)), plot.Bottom + 3));
            }
        }

        context.DrawText(Text("с", LabelSize, dpi), new Point(plot.Right + 3, plot.Bottom + 3));
        context.PushClip(new RectangleGeometry(plot));

        var upper = Outline(envelope, scale, point => point.Upper);
        var lower = Outline(envelope, scale, point => point.Lower);
        var area = new StreamGeometry();
        using (var writer = area.Open())
        {
            // The band runs forward along the upper bound and back along the reversed lower bound,
            // closing into one filled, unstroked shape. Its edges are stroked separately below.
            writer.BeginFigure(new Point(LeftX(upper[0].TimeS), TopY(upper[0].Value)), true, true);
            foreach (var point in upper.Skip(1))
            {
                writer.LineTo(new Point(LeftX(point.TimeS), TopY(point.Value)), isStroked: false, isSmoothJoin: false);
            }

            foreach (var point in Enumerable.Reverse(lower))
            {
                writer.LineTo(new Point(LeftX(point.TimeS), TopY(point.Value)), isStroked: false, isSmoothJoin: false);
            }
        }
        area.Freeze();
        // The fill is a clone, so lowering its opacity leaves the property's brush untouched; its
        // default instance is shared by every chart.
        var fill = CorridorBrush.Clone();
        fill.Opacity = 0.10;
        fill.Freeze();
        context.DrawGeometry(fill, null, area);
        var corridorPen = new Pen(CorridorBrush, 2) { LineJoin = PenLineJoin.Round };
        corridorPen.Freeze();
        context.DrawGeometry(null, corridorPen, Line(upper, LeftX, TopY));
        context.DrawGeometry(null, corridorPen, Line(lower, LeftX, TopY));
        // Drops non-finite values and samples later than the scale end. The remaining times pass
        // through scale.Clamp before drawing.
        var inside = samples.Where(sample => double.IsFinite(sample.Value) && sample.TimeS <= scale.End).ToList();
        if (inside.Count > 0)
        {
            var samplePen = new Pen(SampleBrush, 1.5) { LineJoin = PenLineJoin.Round };
            samplePen.Freeze();
            context.DrawGeometry(
                null, samplePen, Line(inside.Select(sample => (scale.Clamp(sample.TimeS), sample.Value)).ToList(), LeftX, TopY));
            // Smaller dots keep series of more than 150 samples readable.
            var dot = inside.Count > 150 ? 2 : 3;
            foreach (var sample in inside)
            {
                context.DrawEllipse(SampleBrush, null, new Point(LeftX(scale.Clamp(sample.TimeS)), TopY(sample.Value)), dot, dot);
            }
        }

        if (SelectedPoint >= 0 && SelectedPoint < envelope.Points.Count)
        {
            var point = envelope.Points[SelectedPoint];
            var markPen = new Pen(TextBrush, 2);
            markPen.Freeze();
            var x = LeftX(scale.Clamp(point.TimeS));
            context.DrawEllipse(null, markPen, new Point(x, TopY(point.Upper)), 6, 6);
            context.DrawEllipse(null, markPen, new Point(x, TopY(point.Lower)), 6, 6);
        }

        context.Pop();
    }

    /// <summary>
    /// Builds one bound as a list that starts at scale.Start with the first point's value and ends
    /// at scale.End with the last point's value, so the corridor spans the whole axis.
    /// </summary>
    private static List<(double TimeS, double Value)> Outline(
        NormEnvelope envelope, EnvelopeScale scale, Func<EnvelopePoint, double> value)
    {
        var outline = new List<(double TimeS, double Value)> { (scale.Start, value(envelope.Points[0])) };
        outline.AddRange(
            envelope.Points.Select(point => (scale.Clamp(point.TimeS), value(point))));
        outline.Add((scale.End, value(envelope.Points[^1])));
        return outline;
    }

    /// <summary>
    /// Builds a frozen, open polyline through the points. The list must hold at least one point,
    /// which each caller ensures.
    /// </summary>
    private static StreamGeometry Line(
        IReadOnlyList<(double TimeS, double Value)> points, Func<double, double> x, Func<double, double> y)
    {
        var geometry = new StreamGeometry();
        using (var writer = geometry.Open())
        {
            writer.BeginFigure(new Point(x(points[0].TimeS), y(points[0].Value)), isFilled: false, isClosed: false);
            for (var index = 1; index < points.Count; index++)
            {
                writer.LineTo(new Point(x(points[index].TimeS), y(points[index].Value)), isStroked: true, isSmoothJoin: true);
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Text uses TextBrush and the element's pixels-per-dip so glyphs match the monitor's scaling.
    /// </summary>
    private FormattedText Text(string text, double size, double dpi) => new(
        text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, TextBrush, dpi);

    private static DependencyProperty Register<T>(string name, T defaultValue)
        => DependencyProperty.Register(name, typeof(T), typeof(EnvelopeChart), new FrameworkPropertyMetadata(
            defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
}
