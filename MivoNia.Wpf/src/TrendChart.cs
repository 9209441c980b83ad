/*
 * Draws a time-window line chart of each TrendPoint's Actual value, with its Setpoint optionally
 * overlaid as a stepped line, on value gridlines and time-age labels. OnRender first fixes the
 * value range through Range and a tick spacing through Step. It then draws the grid, the labels
 * and the optional dashed band lines, and finally the series through DrawSeries, clipped to the
 * plot area. Every dependency property is registered with AffectsRender, so changing any of them
 * redraws the chart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MivoNia.Core;

namespace MivoNia.Wpf.Controls;

public sealed class TrendChart : FrameworkElement
{
    public IReadOnlyList<TrendPoint> Points
    {
        get => (IReadOnlyList<TrendPoint>)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }
    public double WindowSeconds
    {
        get => (double)GetValue(WindowSecondsProperty);
        set => SetValue(WindowSecondsProperty, value);
    }
    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }
    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }
    public double HysteresisLow
    {
        get => (double)GetValue(HysteresisLowProperty);
        set => SetValue(HysteresisLowProperty, value);
    }
    public double HysteresisHigh
    {
        get => (double)GetValue(HysteresisHighProperty);
        set => SetValue(HysteresisHighProperty, value);
    }
    public bool ShowSetpoint
    {
        get => (bool)GetValue(ShowSetpointProperty);
        set => SetValue(ShowSetpointProperty, value);
    }
    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }
    public Brush SetpointBrush
    {
        get => (Brush)GetValue(SetpointBrushProperty);
        set => SetValue(SetpointBrushProperty, value);
    }
    public Brush ActualBrush
    {
        get => (Brush)GetValue(ActualBrushProperty);
        set => SetValue(ActualBrushProperty, value);
    }
    public Brush GridBrush
    {
        get => (Brush)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }
    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }
    public Brush WarnBrush
    {
        get => (Brush)GetValue(WarnBrushProperty);
        set => SetValue(WarnBrushProperty, value);
    }

    protected override void OnRender(DrawingContext context)
    {
        double width = ActualWidth, height = ActualHeight;
        // Below 60×40 pixels nothing is drawn, not even the background.
        if (width < 60 || height < 40) return;
        // A transparent fill makes the whole element area hit-testable in WPF, not just the drawn
        // strokes.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        IReadOnlyList<TrendPoint> points = Points ?? Array.Empty<TrendPoint>();
        var (minimum, maximum) = Range(points);
        // Margins are 46 px on the left for the value labels, 8 px on the right, 6 px on top and
        // 28 px below for the time labels; the plot never shrinks below 10×10.
        var plot = new Rect(46, 6, Math.Max(10, width - 46 - 8), Math.Max(10, height - 18 - 10));
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var grid = new Pen(GridBrush, 1);
        const double textSize = 11;
        // The step aims at about one gridline interval per 20 px of plot height, kept between 2
        // and 6; for example, a plot 100 px high asks for 5.
        double step = Step(maximum - minimum, Math.Clamp((int)(plot.Height / 20), 2, 6));
        int decimals = step >= 1 ? 0 : step >= .1 ? 1 : step >= .01 ? 2 : 3;
        // Adds a decimal when the step has one more digit than the first guess gives; for example,
        // 2.5 starts at 0 decimals, 2.5 is not a whole number, so it becomes 1.
        if (Math.Abs(step * Math.Pow(10, decimals) - Math.Round(step * Math.Pow(10, decimals))) > 1e-6) decimals++;
        // Starts at the first multiple of the step at or above the minimum. For example, a minimum
        // of −3 with a step of 2.5 gives ceiling(−1.2)·2.5 = −2.5. The tiny epsilons keep exact
        // endpoints from being lost to rounding.
        for (double value = Math.Ceiling(minimum / step - 1e-9) * step; value <= maximum + step * 1e-9; value += step)
        {
            // Snaps values that rounding left near zero to exactly 0, so the label reads as plain
            // zero.
            double label = Math.Abs(value) < step * 1e-9 ? 0 : value;
            double y = plot.Bottom - plot.Height * (label - minimum) / (maximum - minimum);
            context.DrawLine(grid, new Point(plot.Left, y), new Point(plot.Right, y));
            FormattedText text = Text(TextFormat.Number(label, decimals), textSize, dpi);
            context.DrawText(text, new Point(plot.Left - text.Width - 6, y - text.Height / 2));
        }
        double window = Math.Max(1, WindowSeconds);
        // Age labels are spaced about a third of the window apart; a 15 s window gives labels at
        // 0, 5, 10 and 15 seconds back.
        int seconds = (int)Math.Max(1, Math.Round(window / 3));
        for (int age = 0; age <= window; age += seconds)
        {
            double x = plot.Right - plot.Width * age / window;
            FormattedText text = Text(age == 0 ? "0 с" : $"−{age} с", textSize, dpi);
            // Clamps each label horizontally so it stays inside the plot's width.
            context.DrawText(text, new Point(Math.Clamp(x - text.Width / 2, plot.Left, Math.Max(plot.Left, plot.Right - text.Width)), plot.Bottom + 3));
        }
        // The band lines appear only when both bounds are finite, so the NaN defaults hide them.
        if (double.IsFinite(HysteresisLow) && double.IsFinite(HysteresisHigh))
        {
            var band = new Pen(WarnBrush, 1.2) { DashStyle = DashStyles.Dash };
            context.DrawLine(band, new Point(plot.Left, Y(HysteresisLow)), new Point(plot.Right, Y(HysteresisLow)));
            context.DrawLine(band, new Point(plot.Left, Y(HysteresisHigh)), new Point(plot.Right, Y(HysteresisHigh)));
        }
        if (points.Count == 0) return;
        // The newest time is taken from the last point, so X places that point at the right edge
        // and earlier points further left by their age in seconds.
        DateTime now = points[^1].Time;
        // Clipping hides points older than the window and values pushed past the edges; Pop below
        // removes it.
        context.PushClip(new RectangleGeometry(plot));
        double X(DateTime time, DateTime now) => plot.Right - plot.Width * (now - time).TotalSeconds / window;
        // Normalised values are clamped to −0.02..1.02, so out-of-range data lies just past the
        // edge and is clipped, and the 1e-9 floor prevents a division by zero.
        double Y(double value) => plot.Bottom - plot.Height * Math.Clamp((value - minimum) / Math.Max(1e-9, maximum - minimum), -0.02, 1.02);
        // The setpoint is drawn first, so the actual line is painted over it.
        if (ShowSetpoint)
            DrawSeries(context, points, p => p.Setpoint, new Pen(SetpointBrush, 2), true, now, X, Y);
        DrawSeries(context, points, p => p.Actual, new Pen(ActualBrush, 2), false, now, X, Y);
        context.Pop();
    }
    /// <summary>
    /// Picks a round step of 1, 2, 2.5 or 5 times a power of ten that covers span/count. For
    /// example, span 12 with count 5 gives raw 2.4 and returns 2.5, while span 37 gives raw 7.4 and
    /// returns 10. An invalid span or count returns 1.
    /// </summary>
    internal static double Step(double span, int count)
    {
        if (span <= 0 || !double.IsFinite(span) || count < 1) return 1;
        double raw = span / count, magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        foreach (double value in new[] { 1, 2, 2.5, 5 }) if (value * magnitude >= raw * .999999999) return value * magnitude;
        return 10 * magnitude;
    }
    /// <summary>
    /// Uses Minimum and Maximum as set only when both are finite and ordered. Otherwise it fills
    /// each missing bound from the finite data: the low bound is at most 0 and the high bound is at
    /// least 1, with 10% headroom. For example, actual values from 20 to 50 give (0, 55).
    /// </summary>
    private (double Minimum, double Maximum) Range(IReadOnlyList<TrendPoint> points)
    {
        double minimum = Minimum, maximum = Maximum;
        if (double.IsFinite(minimum) && double.IsFinite(maximum) && maximum > minimum) return (minimum, maximum);
        // Setpoints count toward the range only while they are shown, and with no finite value the
        // data collapses to a single 0.
        double[] values = points.SelectMany(point => new[] { point.Actual, ShowSetpoint ? point.Setpoint : double.NaN }).Where(double.IsFinite).DefaultIfEmpty(0).ToArray();
        double low = double.IsFinite(minimum) ? minimum : Math.Min(0, values.Min());
        double high = double.IsFinite(maximum) ? maximum : Math.Max(1, values.Max() * 1.1);
        // If the bounds would leave an empty or inverted range, the top becomes low + 1.
        return (low, high <= low ? low + 1 : high);
    }
    /// <summary>
    /// Builds one unfilled, open StreamGeometry for the chosen series. In stepped mode each point
    /// is reached by a horizontal segment at the previous Y and then a vertical one.
    /// </summary>
    private static void DrawSeries(DrawingContext context, IReadOnlyList<TrendPoint> points, Func<TrendPoint, double> selector, Pen pen, bool stepped, DateTime now, Func<DateTime, DateTime, double> x, Func<double, double> y)
    {
        var geometry = new StreamGeometry();
        using (StreamGeometryContext stream = geometry.Open())
        {
            bool open = false;
            double lastY = 0;
            foreach (TrendPoint point in points)
            {
                double value = selector(point);
                // A non-finite value ends the current figure, so the next finite point starts a
                // new one and the line shows a gap.
                if (!double.IsFinite(value)) { open = false; continue; }
                var current = new Point(x(point.Time, now), y(value));
                if (!open) { stream.BeginFigure(current, false, false); open = true; }
                else
                {
                    if (stepped) stream.LineTo(new Point(current.X, lastY), true, false);
                    stream.LineTo(current, true, false);
                }
                lastY = current.Y;
            }
        }
        // Freezing makes the geometry immutable before drawing, which lets WPF skip change
        // tracking for it.
        geometry.Freeze();
        context.DrawGeometry(null, pen, geometry);
    }
    private FormattedText Text(string text, double size, double dpi) => new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, TextBrush, dpi);
    private static DependencyProperty Register<T>(string name, T defaultValue) => DependencyProperty.Register(name, typeof(T), typeof(TrendChart), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The default is null, which OnRender treats as an empty list.
    /// </summary>
    public static readonly DependencyProperty PointsProperty = Register<IReadOnlyList<TrendPoint>>(nameof(Points), null!);
    public static readonly DependencyProperty WindowSecondsProperty = Register(nameof(WindowSeconds), 15.0);
    /// <summary>
    /// NaN defaults for both bounds make Range choose the scale from the data.
    /// </summary>
    public static readonly DependencyProperty MinimumProperty = Register(nameof(Minimum), double.NaN);
    public static readonly DependencyProperty MaximumProperty = Register(nameof(Maximum), double.NaN);
    public static readonly DependencyProperty HysteresisLowProperty = Register(nameof(HysteresisLow), double.NaN);
    public static readonly DependencyProperty HysteresisHighProperty = Register(nameof(HysteresisHigh), double.NaN);
    public static readonly DependencyProperty ShowSetpointProperty = Register(nameof(ShowSetpoint), true);
    public static readonly DependencyProperty UnitProperty = Register(nameof(Unit), "кВт");
    public static readonly DependencyProperty SetpointBrushProperty = Register<Brush>(nameof(SetpointBrush), Brushes.Teal);
    public static readonly DependencyProperty ActualBrushProperty = Register<Brush>(nameof(ActualBrush), Brushes.SteelBlue);
    public static readonly DependencyProperty GridBrushProperty = Register<Brush>(nameof(GridBrush), Brushes.Gainsboro);
    public static readonly DependencyProperty TextBrushProperty = Register<Brush>(nameof(TextBrush), Brushes.Gray);
    public static readonly DependencyProperty WarnBrushProperty = Register<Brush>(nameof(WarnBrush), Brushes.Orange);
}
