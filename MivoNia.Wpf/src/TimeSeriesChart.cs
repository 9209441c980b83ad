/*
 * Draws one or more time series over a movable time window and lets the user pan, zoom and select
 * with the mouse. When a series has more points in the window than the plot has pixels, its points
 * are averaged into one bucket per pixel. OnRender rebuilds the cached per-series lists only when
 * the series list reference, the window, the width, the band flag or a point count changes. It
 * then draws the value grid, time grid, series, marks, empty text, selection and cursor box. Mouse
 * handlers either move the window through SetView or set manualRange, which overrides the
 * data-derived value scale until a double click clears it. They map pixels using lastPlot and
 * shownRange, which are stored during the last render.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MivoNia.Wpf.Controls;

/// <summary>
/// Независимый временной график с универсальной геометрией и агрегацией.
/// </summary>
public sealed partial class TimeSeriesChart : FrameworkElement
{
    /// <summary>
    /// AxisWidth is the space on the left for value labels, and RightMargin keeps the plot clear of
    /// the right edge. Both also let TimeAt and OnMouseMove estimate the plot width before the
    /// first render.
    /// </summary>
    internal const double AxisWidth = 58, RightMargin = 14;
    /// <summary>
    /// A selection narrower or shorter than MinimumSelection pixels leaves that axis unchanged.
    /// Markers are drawn only when neighbouring points are on average at least DotSpacing pixels
    /// apart.
    /// </summary>
    private const double MinimumSelection = 8, DotSpacing = 7;
    /// <summary>
    /// When ShowPoints is on and the window is at most this long, the cursor box shows milliseconds
    /// in its header.
    /// </summary>
    private static readonly TimeSpan MillisecondsSpan = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Candidate grid steps in ascending order. TimeStep takes the first one long enough for about
    /// 90 px per label, and falls back to the last entry, one day.
    /// </summary>
    private static readonly TimeSpan[] TimeSteps =
    [
        TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(3), TimeSpan.FromHours(6),
        TimeSpan.FromHours(12), TimeSpan.FromDays(1),
    ];

    /// <summary>
    /// Keys of the last cache rebuild. The series list reference alone would miss points appended
    /// to the same lists, so cachedCounts is compared too.
    /// </summary>
    private IReadOnlyList<ChartSeries>? cachedSeries;
    private DateTime cachedStart, cachedEnd;
    private double cachedWidth;
    private bool cachedBand;
    /// <summary>
    /// cachedRange comes from the data, and manualRange replaces it while it is set. shownRange is
    /// the range actually drawn last; wheel zoom, value drag and selection start from it.
    /// </summary>
    private (double Minimum, double Maximum) cachedRange;
    private (double Minimum, double Maximum)? manualRange;
    private (double Minimum, double Maximum) shownRange;
    /// <summary>
    /// Plot rectangle of the last render. It is empty before the first render, and pixel-to-time
    /// helpers then fall back to a width computed from ActualWidth.
    /// </summary>
    private Rect lastPlot;
    /// <summary>
    /// Drag state. The window and value range are captured at mouse down so that each move is
    /// computed from the drag start, not added to the previous move.
    /// </summary>
    private DragMode drag;
    private Point dragOrigin, dragCurrent;
    private DateTime dragStart, dragEnd;
    private (double Minimum, double Maximum) dragRange;
    /// <summary>
    /// Per-series caches indexed like Series: point counts, visible lists, and whether each list
    /// holds raw points rather than bucket aggregates.
    /// </summary>
    private int[] cachedCounts = [];
    private List<ChartPoint>[] cachedVisible = [];
    private bool[] cachedRaw = [];

    /// <summary>
    /// Every property registered through Register or RegisterTwoWay uses AffectsRender, so changing
    /// it triggers a redraw.
    /// </summary>
    public static readonly DependencyProperty SeriesProperty = Register<IReadOnlyList<ChartSeries>?>(nameof(Series), null);
    /// <summary>
    /// DateTime.Now is read when the static fields are initialised, so the default window is the
    /// fifteen minutes before that moment and does not move afterwards. The window binds two-way by
    /// default so that pans and zooms flow back to the source.
    /// </summary>
    public static readonly DependencyProperty ViewStartProperty = RegisterTwoWay(nameof(ViewStart), DateTime.Now.AddMinutes(-15));
    public static readonly DependencyProperty ViewEndProperty = RegisterTwoWay(nameof(ViewEnd), DateTime.Now);
    /// <summary>
    /// Set by mouse moves and cleared on mouse leave; while null, no cursor line or value box is
    /// drawn.
    /// </summary>
    public static readonly DependencyProperty CursorTimeProperty = RegisterTwoWay<DateTime?>(nameof(CursorTime), null);
    public static readonly DependencyProperty GridBrushProperty = Register<Brush>(nameof(GridBrush), Brushes.Gainsboro);
    public static readonly DependencyProperty TextBrushProperty = Register<Brush>(nameof(TextBrush), Brushes.Gray);
    public static readonly DependencyProperty StrongTextBrushProperty = Register<Brush>(nameof(StrongTextBrush), Brushes.Black);
    public static readonly DependencyProperty CursorBrushProperty = Register<Brush>(nameof(CursorBrush), Brushes.DimGray);
    public static readonly DependencyProperty SelectionBrushProperty = Register<Brush>(nameof(SelectionBrush), Brushes.SteelBlue);
    public static readonly DependencyProperty BoxBrushProperty = Register<Brush>(nameof(BoxBrush), Brushes.White);
    public static readonly DependencyProperty BoxBorderBrushProperty = Register<Brush>(nameof(BoxBorderBrush), Brushes.LightGray);
    /// <summary>
    /// Shown when series exist but none has a visible point; with no series at all a fixed prompt
    /// is shown instead.
    /// </summary>
    public static readonly DependencyProperty EmptyTextProperty = Register(nameof(EmptyText), "Нет данных за выбранный период");
    public static readonly DependencyProperty ShowBandProperty = Register(nameof(ShowBand), true);
    /// <summary>
    /// Wheel zoom refuses spans outside MinimumSpan and MaximumSpan, and a selection shorter than
    /// MinimumSpan is widened to it. Drag panning keeps the span and does not check either bound.
    /// </summary>
    public static readonly DependencyProperty MinimumSpanProperty = Register(nameof(MinimumSpan), TimeSpan.FromSeconds(10));
    public static readonly DependencyProperty MaximumSpanProperty = Register(nameof(MaximumSpan), TimeSpan.FromDays(7));
    /// <summary>
    /// Zero turns the limit off. A positive depth makes SetView shift any window that starts
    /// earlier than now minus the depth, keeping its span.
    /// </summary>
    public static readonly DependencyProperty HistoryDepthProperty = Register(nameof(HistoryDepth), TimeSpan.Zero);
    public static readonly DependencyProperty ShowPointsProperty = Register(nameof(ShowPoints), false);
    public static readonly DependencyProperty MarksProperty = Register<IReadOnlyList<ChartMark>?>(nameof(Marks), null);
    /// <summary>
    /// Registered directly, without AffectsRender, because the command is not drawn.
    /// </summary>
    public static readonly DependencyProperty UserViewChangedCommandProperty = DependencyProperty.Register(
        nameof(UserViewChangedCommand), typeof(ICommand), typeof(TimeSeriesChart), new PropertyMetadata(null));

    public TimeSeriesChart()
    {
        Focusable = false;
        // Clipping keeps the cursor box and labels inside the control.
        ClipToBounds = true;
    }

    public IReadOnlyList<ChartSeries> Series
    {
        get => (IReadOnlyList<ChartSeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }
    public DateTime ViewStart
    {
        get => (DateTime)GetValue(ViewStartProperty);
        set => SetValue(ViewStartProperty, value);
    }
    public DateTime ViewEnd
    {
        get => (DateTime)GetValue(ViewEndProperty);
        set => SetValue(ViewEndProperty, value);
    }
    public DateTime? CursorTime
    {
        get => (DateTime?)GetValue(CursorTimeProperty);
        set => SetValue(CursorTimeProperty, value);
    }
    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }
    public Brush StrongTextBrush { get => (Brush)GetValue(StrongTextBrushProperty); set => SetValue(StrongTextBrushProperty, value); }
    public Brush CursorBrush { get => (Brush)GetValue(CursorBrushProperty); set => SetValue(CursorBrushProperty, value); }
    public Brush SelectionBrush { get => (Brush)GetValue(SelectionBrushProperty); set => SetValue(SelectionBrushProperty, value); }
    public Brush BoxBrush { get => (Brush)GetValue(BoxBrushProperty); set => SetValue(BoxBrushProperty, value); }
    public Brush BoxBorderBrush { get => (Brush)GetValue(BoxBorderBrushProperty); set => SetValue(BoxBorderBrushProperty, value); }
    public string EmptyText { get => (string)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }
    /// <summary>Показывать полосу min/max агрегатов вокруг линии среднего.</summary>
    public bool ShowBand { get => (bool)GetValue(ShowBandProperty); set => SetValue(ShowBandProperty, value); }
    public TimeSpan MinimumSpan { get => (TimeSpan)GetValue(MinimumSpanProperty); set => SetValue(MinimumSpanProperty, value); }
    public TimeSpan MaximumSpan { get => (TimeSpan)GetValue(MaximumSpanProperty); set => SetValue(MaximumSpanProperty, value); }
    public TimeSpan HistoryDepth { get => (TimeSpan)GetValue(HistoryDepthProperty); set => SetValue(HistoryDepthProperty, value); }
    /// <summary>Отдельные измерения маркерами. Агрегация по пикселям работает независимо от этой метки.</summary>
    public bool ShowPoints { get => (bool)GetValue(ShowPointsProperty); set => SetValue(ShowPointsProperty, value); }
    public IReadOnlyList<ChartMark> Marks { get => (IReadOnlyList<ChartMark>)GetValue(MarksProperty); set => SetValue(MarksProperty, value); }
    /// <summary>Вызывается при изменении видимого окна действием пользователя.</summary>
    public ICommand? UserViewChangedCommand
    {
        get => (ICommand?)GetValue(UserViewChangedCommandProperty);
        set => SetValue(UserViewChangedCommandProperty, value);
    }

    /// <summary>
    /// Each render draws the background, value grid with labels, the unit, the time grid, the
    /// clipped series and marks, the empty text, the manual-scale hint, the selection and the
    /// cursor, in that order. Later drawings appear on top of earlier ones.
    /// </summary>
    protected override void OnRender(DrawingContext context)
    {
        var width = ActualWidth; var height = ActualHeight;
        // A transparent fill makes the whole area hit-testable, so mouse events arrive even where
        // nothing else is drawn.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        // Below 120×60 only the background is drawn, and lastPlot keeps its value from the
        // previous render.
        if (width < 120 || height < 60) return;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var series = Series ?? [];
        var start = ViewStart; var end = ViewEnd;
        // An empty or reversed window is widened to one second so that X never divides by zero
        // ticks.
        if (end <= start) end = start.AddSeconds(1);
        // The plot leaves 20 px above and 22 px below for the time labels, and is never smaller
        // than 20 px in either direction.
        var plot = new Rect(AxisWidth, 20, Math.Max(20, width - AxisWidth - RightMargin), Math.Max(20, height - 20 - 22));
        lastPlot = plot;
        var pixels = (int)Math.Max(1, plot.Width);
        // One bucket covers the window divided by the plot width, and is at least one tick. For
        // example, 15 minutes over 900 px gives one second per bucket.
        var bucket = TimeSpan.FromTicks(Math.Max(1L, (end - start).Ticks / pixels));
        // Points further apart than this break the line. It is at least three seconds or three
        // buckets; with one-second buckets that is three seconds.
        var gap = TimeSpan.FromTicks(Math.Max(TimeSpan.FromSeconds(3).Ticks, bucket.Ticks * 3));
        var counts = series.Select(item => item.Points.Count).ToArray();
        var showBand = ShowBand;
        if (!ReferenceEquals(series, cachedSeries) || start != cachedStart || end != cachedEnd || width != cachedWidth
            || showBand != cachedBand || !counts.AsSpan().SequenceEqual(cachedCounts))
        {
            cachedRaw = new bool[series.Count];
            // Aggregate writes each series' raw flag straight into cachedRaw through its out
            // parameter.
            cachedVisible = series.Select((item, index) => Aggregate(
                item.Points, start, end, bucket, pixels, SeriesGap(item, gap), out cachedRaw[index])).ToArray();
            // The smallest allowed value span is the largest MinimumValueSpan among the series, or
            // 0 when there are none.
            cachedRange = DataRange(cachedVisible, showBand, series.Count == 0 ? 0 : series.Max(item => item.MinimumValueSpan));
            cachedSeries = series; cachedStart = start; cachedEnd = end; cachedWidth = width; cachedCounts = counts; cachedBand = showBand;
        }
        var visible = cachedVisible;
        // The manual scale wins over the data range. The result is also stored in shownRange for
        // the mouse handlers.
        var range = shownRange = manualRange ?? cachedRange;
        var gridPen = new Pen(GridBrush, 1);
        gridPen.Freeze();
        double? lastLabel = null;
        // Integer ticks are used only when every series reports IntegerValues; an empty list never
        // counts as integer.
        var integer = series.Count > 0 && series.All(item => item.IntegerValues);
        // One tick is planned per 26 px of plot height, but never fewer than 2 or more than 6.
        foreach (var value in Ticks(range, Math.Clamp((int)(plot.Height / 26), 2, 6), integer))
        {
            var y = Y(value);
            context.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            var label = Text(Format(value, range), 11, dpi);
            // A label closer than its own height to the last drawn label is skipped, but its grid
            // line is still drawn.
            if (lastLabel is null || Math.Abs(lastLabel.Value - y) >= label.Height)
            {
                context.DrawText(label, new Point(plot.Left - label.Width - 6, y - label.Height / 2));
                lastLabel = y;
            }
        }
        var units = series.Select(item => item.Unit).Distinct().ToArray();
        // The unit label appears only when all series share exactly one distinct, non-empty unit.
        if (units is [{ Length: > 0 } unit])
        {
            var label = Text(unit, 11, dpi);
            context.DrawText(label, new Point(plot.Left - 6 - label.Width, 2));
        }
        var step = TimeStep(end - start, plot.Width);
        // The first tick is the next whole multiple of step after start. A start that lies exactly
        // on a multiple is skipped, since it coincides with the plot border. For example, start
        // 10:00:07 with a 5 s step gives 10:00:10.
        var tick = new DateTime((start.Ticks / step.Ticks + 1) * step.Ticks, start.Kind);
        while (tick < end)
        {
            var x = X(tick);
            context.DrawLine(gridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            var label = Text(tick.ToString(TickFormat(step, tick), CultureInfo.CurrentCulture), 11, dpi);
            // Labels are shifted so they stay within the horizontal extent of the plot.
            context.DrawText(label, new Point(Math.Clamp(x - label.Width / 2, plot.Left, Math.Max(plot.Left, plot.Right - label.Width)), plot.Bottom + 4));
            tick += step;
        }
        context.DrawRectangle(null, gridPen, plot);
        // Clipping keeps series and marks out of the axis areas. The clip is popped before the
        // empty text, hint, selection and cursor are drawn.
        context.PushClip(new RectangleGeometry(plot));
        var dots = ShowPoints;
        for (var i = 0; i < series.Count; i++)
        {
            var itemGap = SeriesGap(series[i], gap);
            // Markers appear only when ShowPoints is on, the series is shown unaggregated, and its
            // points are spaced widely enough.
            var markPoints = dots && cachedRaw[i] && Sparse(visible[i], itemGap, X);
            DrawSeries(context, series[i], visible[i], itemGap, showBand, markPoints, X, Y);
        }
        foreach (var mark in Marks ?? [])
        {
            // Marks outside the window are skipped; marks exactly on its bounds are drawn.
            if (mark.Time < start || mark.Time > end) continue;
            var x = X(mark.Time);
            var brush = new SolidColorBrush(mark.Color);
            brush.Freeze();
            var pen = new Pen(brush, 1) { DashStyle = new DashStyle([4, 3], 0) };
            pen.Freeze();
            context.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            var label = new FormattedText(mark.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, brush, dpi);
            // The label goes right of the line unless it would pass the plot's right edge, in
            // which case it goes left.
            var left = x + 4 + label.Width <= plot.Right ? x + 4 : x - 4 - label.Width;
            var top = mark.Top ? plot.Top + 3 : plot.Bottom - label.Height - 3;
            context.DrawRectangle(BoxBrush, null, new Rect(left - 2, top, label.Width + 4, label.Height));
            context.DrawText(label, new Point(left, top));
        }
        context.Pop();
        // This is also true when there are no series, because the visible array is then empty.
        if (visible.All(points => points.Count == 0))
        {
            var empty = Text(series.Count == 0 ? "Добавьте величину на график" : EmptyText, 13, dpi);
            context.DrawText(empty, new Point(plot.Left + (plot.Width - empty.Width) / 2, plot.Top + (plot.Height - empty.Height) / 2));
        }
        if (IsValueScaleManual)
        {
            var label = Text("масштаб значений задан вручную · двойной щелчок — по данным", 11, dpi);
            context.DrawText(label, new Point(plot.Right - label.Width - 6, plot.Top + 3));
        }
        if (drag == DragMode.Select) DrawSelection(context, plot);
        DrawCursor(context, series, visible, plot, X, dpi);

        // X and Y map linearly into the plot using the values captured in this render. Y guards a
        // zero-height range with 1e-12, and times outside the window map outside the plot, where
        // the clip hides them.
        double X(DateTime time) => plot.Left + plot.Width * (time - start).Ticks / (end - start).Ticks;
        double Y(double value) => plot.Bottom - plot.Height * (value - range.Minimum) / Math.Max(1e-12, range.Maximum - range.Minimum);
    }

    /// <summary>
    /// Step series never break on time jumps. Other series break at the larger of the window gap
    /// and three sampling intervals: an Interval of 5 s with a 3 s gap gives 15 s.
    /// </summary>
    private static TimeSpan SeriesGap(ChartSeries series, TimeSpan gap)
        => series.IsStep ? TimeSpan.MaxValue
            : series.Interval.Ticks * 3 <= gap.Ticks ? gap : series.Interval * 3;

    /// <summary>
    /// Walks the points once and splits them into runs wherever Avg is not finite or two points are
    /// more than gap apart. Each run adds one figure to the line geometry and to the band geometry.
    /// The band is filled with the series colour at alpha 46 of 255; the line is stroked at 1.6 px.
    /// </summary>
    private static void DrawSeries(DrawingContext context, ChartSeries series, IReadOnlyList<ChartPoint> points, TimeSpan gap, bool showBand, bool dots, Func<DateTime, double> x, Func<double, double> y)
    {
        if (points.Count == 0) return;
        var brush = new SolidColorBrush(series.Color);
        brush.Freeze();
        var pen = new Pen(brush, 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        var band = new StreamGeometry();
        var line = new StreamGeometry();
        using (var bandContext = band.Open())
        using (var lineContext = line.Open())
        {
            var segment = -1;
            // The loop runs one step past the last point so that the final open run is closed by
            // the same code as the others.
            for (var index = 0;; index++)
            {
                // A run [segment, index) ends at the end of the list, at a non-finite point, or
                // before a time jump larger than gap.
                var gapAhead = index == points.Count || !double.IsFinite(points[index].Avg)
                    || index > 0 && points[index].Time - points[index - 1].Time > gap;
                if (gapAhead && segment >= 0)
                {
                    if (series.IsStep) AddStepSegment(bandContext, lineContext, points, segment, index, x, y);
                    else AddSegment(bandContext, lineContext, points, segment, index, x, y);
                    segment = -1;
                }
                // After a run closes, the current point starts a new one if it is finite, so a
                // point that follows a jump begins the next figure.
                if (index < points.Count && double.IsFinite(points[index].Avg) && segment < 0) segment = index;
                if (index == points.Count) break;
            }
        }
        band.Freeze();
        line.Freeze();
        if (showBand)
        {
            var faint = new SolidColorBrush(Color.FromArgb(46, series.Color.R, series.Color.G, series.Color.B));
            faint.Freeze();
            context.DrawGeometry(faint, null, band);
        }
        context.DrawGeometry(null, pen, line);
        // Without markers the method stops here; with them, every finite point gets a 2.4 px dot.
        if (!dots) return;
        foreach (var point in points)
            if (double.IsFinite(point.Avg))
                context.DrawEllipse(brush, null, new Point(x(point.Time), y(point.Avg)), 2.4, 2.4);
    }

    /// <summary>
    /// Averages the pixel distance between consecutive points, ignoring pairs split by a gap. For
    /// example, points 10 px apart return true and 5 px apart return false. With no qualifying pair
    /// it returns false.
    /// </summary>
    private static bool Sparse(IReadOnlyList<ChartPoint> points, TimeSpan gap, Func<DateTime, double> x)
    {
        double distance = 0;
        var count = 0;
        for (var i = 1; i < points.Count; i++)
        {
            if (points[i].Time - points[i - 1].Time > gap) continue;
            distance += x(points[i].Time) - x(points[i - 1].Time);
            count++;
        }
        return count > 0 && distance / count >= DotSpacing;
    }

    /// <summary>
    /// The line figure is open and unfilled. A run of one point gets a 1.5 px horizontal stub so it
    /// stays visible. The band is a closed polygon that runs along High from left to right and back
    /// along Low from right to left.
    /// </summary>
    private static void AddSegment(StreamGeometryContext band, StreamGeometryContext line, IReadOnlyList<ChartPoint> points, int from, int to, Func<DateTime, double> x, Func<double, double> y)
    {
        line.BeginFigure(new Point(x(points[from].Time), y(points[from].Avg)), false, false);
        for (var i = from + 1; i < to; i++) line.LineTo(new Point(x(points[i].Time), y(points[i].Avg)), true, true);
        if (to - from == 1)
        {
            var point = new Point(x(points[from].Time), y(points[from].Avg));
            line.LineTo(new Point(point.X + 1.5, point.Y), true, false);
        }
        band.BeginFigure(new Point(x(points[from].Time), y(High(points[from]))), true, true);
        for (var i = from + 1; i < to; i++) band.LineTo(new Point(x(points[i].Time), y(High(points[i]))), true, false);
        for (var i = to - 1; i >= from; i--) band.LineTo(new Point(x(points[i].Time), y(Low(points[i]))), true, false);
    }

    /// <summary>
    /// Each value is held until the next point's time, so the line makes a horizontal step followed
    /// by a vertical one. The last value extends to the time of the point that ended the run, or,
    /// at the end of the list, to the last point's own time, and always by at least 1.5 px. The
    /// band is one rectangle per point, skipped when less than half a pixel tall.
    /// </summary>
    private static void AddStepSegment(StreamGeometryContext band, StreamGeometryContext line, IReadOnlyList<ChartPoint> points, int from, int to, Func<DateTime, double> x, Func<double, double> y)
    {
        var edge = to < points.Count ? x(points[to].Time) : x(points[to - 1].Time);
        line.BeginFigure(new Point(x(points[from].Time), y(points[from].Avg)), false, false);
        for (var i = from + 1; i < to; i++)
        {
            var next = x(points[i].Time);
            line.LineTo(new Point(next, y(points[i - 1].Avg)), true, true);
            line.LineTo(new Point(next, y(points[i].Avg)), true, true);
        }
        var last = new Point(x(points[to - 1].Time), y(points[to - 1].Avg));
        line.LineTo(new Point(Math.Max(edge, last.X + 1.5), last.Y), true, false);
        for (var i = from; i < to; i++)
        {
            var left = x(points[i].Time);
            var right = i + 1 < to ? x(points[i + 1].Time) : Math.Max(edge, left + 1.5);
            var high = y(High(points[i]));
            var low = y(Low(points[i]));
            if (Math.Abs(low - high) < .5) continue;
            band.BeginFigure(new Point(left, high), true, true);
            band.LineTo(new Point(right, high), true, false);
            band.LineTo(new Point(right, low), true, false);
            band.LineTo(new Point(left, low), true, false);
        }
    }

    /// <summary>
    /// The fill is a clone at 12 % opacity, so the brush held by SelectionBrush is not changed. The
    /// border uses the brush as is, with a dash.
    /// </summary>
    private void DrawSelection(DrawingContext context, Rect plot)
    {
        var rect = SelectionRect(plot);
        var fill = SelectionBrush.CloneCurrentValue();
        fill.Opacity = .12;
        fill.Freeze();
        var pen = new Pen(SelectionBrush, 1) { DashStyle = DashStyles.Dash };
        pen.Freeze();
        context.DrawRectangle(fill, pen, rect);
    }

    private void DrawCursor(DrawingContext context, IReadOnlyList<ChartSeries> series, IReadOnlyList<ChartPoint>[] visible, Rect plot, Func<DateTime, double> x, double dpi)
    {
        // Nothing is drawn when the cursor is null or outside the current window.
        if (CursorTime is not { } time || time < ViewStart || time > ViewEnd) return;
        var cx = x(time);
        var pen = new Pen(CursorBrush, 1) { DashStyle = DashStyles.Dash };
        pen.Freeze();
        context.DrawLine(pen, new Point(cx, plot.Top), new Point(cx, plot.Bottom));
        // During any drag only the cursor line is drawn, without the value box.
        if (series.Count == 0 || drag != DragMode.None) return;
        var formattedRows = new List<(Color Color, FormattedText Text)>();
        for (var i = 0; i < series.Count; i++)
        {
            // Step series show the value held at the cursor time; others show the nearest point.
            // Values come from the visible lists, so they are bucket aggregates when a series is
            // aggregated.
            var point = series[i].IsStep ? Held(visible[i], time) : Nearest(visible[i], time);
            if (point is not { } value) continue;
            var format = series[i].ValueText ?? FormatValue;
            var average = double.IsFinite(value.Avg) ? format(value.Avg) : "—";
            // The min…max part is added only when the band is on and the point spans a real
            // interval.
            var range = ShowBand && double.IsFinite(value.Min) && double.IsFinite(value.Max) && value.Max > value.Min
                ? $"  ({format(value.Min)}…{format(value.Max)})" : string.Empty;
            var unit = series[i].Unit.Length > 0 ? " " + series[i].Unit : string.Empty;
            formattedRows.Add((series[i].Color, Text($"{series[i].Title}: {average}{unit}{range}", 12, dpi, StrongTextBrush)));
        }
        var formatText = ShowPoints && ViewEnd - ViewStart <= MillisecondsSpan
            ? "dd.MM.yyyy HH:mm:ss,fff" : "dd.MM.yyyy HH:mm:ss";
        var header = Text(time.ToString(formatText, CultureInfo.CurrentCulture), 11, dpi);
        // The box is as wide as the header or the widest row plus 16 px for the colour dot,
        // whichever is larger, plus 16 px padding.
        var width = Math.Max(header.Width, formattedRows.Count == 0 ? 0 : formattedRows.Max(row => row.Text.Width) + 16) + 16;
        var height = header.Height + formattedRows.Sum(row => row.Text.Height + 2) + 12;
        // The box flips to the left of the cursor when it would cross the plot's right edge, and
        // is then kept at least 2 px inside the left edge.
        var left = cx + 12 + width > plot.Right ? cx - 12 - width : cx + 12;
        // The box normally sits 6 px below the plot top, but moves up if it would run past the
        // bottom, and never above 0.
        var top = Math.Max(0, Math.Min(plot.Top + 6, ActualHeight - height - 2));
        var rect = new Rect(Math.Max(plot.Left + 2, left), top, width, height);
        context.DrawRoundedRectangle(BoxBrush, new Pen(BoxBorderBrush, 1), rect, 6, 6);
        context.DrawText(header, new Point(rect.X + 8, rect.Y + 5));
        var y = rect.Y + 6 + header.Height;
        foreach (var row in formattedRows)
        {
            context.DrawEllipse(new SolidColorBrush(row.Color), null, new Point(rect.X + 12, y + row.Text.Height / 2), 4, 4);
            context.DrawText(row.Text, new Point(rect.X + 22, y));
            y += row.Text.Height + 2;
        }
    }

    /// <summary>
    /// Wheel up shrinks the range to 0.8 of its size and wheel down grows it to 1.25. With Ctrl the
    /// value scale zooms around the value under the pointer. Otherwise the time window zooms so
    /// that the time under the pointer keeps its relative position. For example, 10:00–10:10 with
    /// the pointer at 10:05 zooms in to 10:01–10:09.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        var factor = e.Delta > 0 ? .8 : 1.25;
        var position = e.GetPosition(this);
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            manualRange = Zoom(shownRange, LevelAt(position.Y), factor);
            InvalidateVisual();
        }
        else
        {
            var span = TimeSpan.FromTicks((long)((ViewEnd - ViewStart).Ticks * factor));
            // A span outside the limits cancels the zoom rather than being clamped to them.
            if (span >= MinimumSpan && span <= MaximumSpan)
            {
                var center = TimeAt(position.X);
                var share = (double)(center - ViewStart).Ticks / Math.Max(1L, (ViewEnd - ViewStart).Ticks);
                var start = center - TimeSpan.FromTicks((long)(span.Ticks * share));
                SetView(start, start + span);
            }
        }
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Handled) return;
        var position = e.GetPosition(this);
        // A double left click returns the value scale to the data range. The first click of the
        // pair has already started a time drag, which ends on mouse up.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            manualRange = null;
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        var modifiers = Keyboard.Modifiers;
        // Shift+Left selects, Ctrl+Left drags values, plain Left pans time, and Middle does both;
        // other buttons do nothing.
        var mode = e.ChangedButton == MouseButton.Left
            ? modifiers.HasFlag(ModifierKeys.Shift) ? DragMode.Select
            : modifiers.HasFlag(ModifierKeys.Control) ? DragMode.Values : DragMode.Time
            : e.ChangedButton == MouseButton.Middle ? DragMode.Both : DragMode.None;
        // Without mouse capture no drag starts, so moves outside the control would not reach
        // OnMouseMove.
        if (mode == DragMode.None || !CaptureMouse()) return;
        // The starting window and the range drawn last are saved so that each move is computed
        // from them.
        drag = mode; dragOrigin = dragCurrent = position; dragStart = ViewStart; dragEnd = ViewEnd; dragRange = shownRange;
        Cursor = mode switch { DragMode.Time => Cursors.SizeWE, DragMode.Values => Cursors.SizeNS, DragMode.Both => Cursors.SizeAll, _ => Cursors.Cross };
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (drag == DragMode.None) return;
        var mode = drag;
        // The mode is cleared before the capture is released, so the LostMouseCapture raised by
        // the release finds no drag and does nothing.
        drag = DragMode.None;
        ReleaseMouseCapture();
        Cursor = null;
        if (mode == DragMode.Select) ApplySelection();
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// When capture is lost by other means, the drag is dropped without applying a selection.
    /// Changes already made by panning stay.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (drag == DragMode.None) return;
        drag = DragMode.None; Cursor = null; InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var position = e.GetPosition(this);
        // dragCurrent is updated on every move; SelectionRect reads it both while drawing and when
        // the selection is applied.
        dragCurrent = position;
        var plotWidth = lastPlot.Width > 0 ? lastPlot.Width : Math.Max(1, ActualWidth - AxisWidth - RightMargin);
        var plotHeight = Math.Max(1, lastPlot.Height);
        if (drag is DragMode.Time or DragMode.Both)
        {
            // Dragging right by a quarter of the plot width moves the window a quarter of its span
            // earlier, so the content follows the pointer.
            var shift = TimeSpan.FromTicks((long)(-(position.X - dragOrigin.X) / plotWidth * (dragEnd - dragStart).Ticks));
            SetView(dragStart + shift, dragEnd + shift);
        }
        if (drag is DragMode.Values or DragMode.Both)
        {
            // Moving down by a fraction of the plot height raises the range by that fraction of
            // its span, so the content also moves down with the pointer.
            manualRange = Shift(dragRange, (position.Y - dragOrigin.Y) / plotHeight);
            InvalidateVisual();
        }
        if (drag == DragMode.Select) InvalidateVisual();
        // The cursor follows the pointer whether or not a drag is in progress, clamped to the
        // window by TimeAt.
        SetCurrentValue(CursorTimeProperty, (DateTime?)TimeAt(position.X));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // While dragging, the captured mouse keeps the cursor visible even outside the control.
        if (drag == DragMode.None) SetCurrentValue(CursorTimeProperty, null);
    }

    /// <summary>
    /// Each axis is applied on its own. A box at least 8 px wide sets the time window, and one at
    /// least 8 px tall sets the value scale. A window shorter than MinimumSpan is widened around
    /// its centre.
    /// </summary>
    private void ApplySelection()
    {
        var rect = SelectionRect(lastPlot);
        var horizontal = rect.Width >= MinimumSelection;
        var vertical = rect.Height >= MinimumSelection;
        if (horizontal)
        {
            var start = TimeAt(rect.Left);
            var end = TimeAt(rect.Right);
            if (end - start < MinimumSpan)
            {
                var center = start + (end - start) / 2;
                start = center - MinimumSpan / 2;
                end = center + MinimumSpan / 2;
            }
            SetView(start, end);
        }
        if (vertical)
        {
            var bottom = ValueAt(rect.Bottom);
            var top = ValueAt(rect.Top);
            // The scale is set only when the top of the box maps to a larger value than the
            // bottom.
            if (top > bottom) manualRange = (bottom, top);
        }
    }

    /// <summary>
    /// Normalises the box for any drag direction and clamps it to the plot.
    /// </summary>
    private Rect SelectionRect(Rect plot)
    {
        var left = Math.Clamp(Math.Min(dragOrigin.X, dragCurrent.X), plot.Left, plot.Right);
        var right = Math.Clamp(Math.Max(dragOrigin.X, dragCurrent.X), plot.Left, plot.Right);
        var top = Math.Clamp(Math.Min(dragOrigin.Y, dragCurrent.Y), plot.Top, plot.Bottom);
        var bottom = Math.Clamp(Math.Max(dragOrigin.Y, dragCurrent.Y), plot.Top, plot.Bottom);
        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// A HistoryDepth limit shifts a window that starts too early forward to the limit, keeping its
    /// span. Both bounds are written with SetCurrentValue so existing bindings stay, and only then
    /// does the command run.
    /// </summary>
    private void SetView(DateTime start, DateTime end)
    {
        if (HistoryDepth > TimeSpan.Zero)
        {
            var oldest = DateTime.Now - HistoryDepth;
            if (start < oldest) { end = oldest + (end - start); start = oldest; }
        }
        SetCurrentValue(ViewStartProperty, start);
        SetCurrentValue(ViewEndProperty, end);
        if (UserViewChangedCommand is { } command && command.CanExecute(null))
            command.Execute(null);
    }

    /// <summary>
    /// Maps an x position to a time, clamping the result into the current window.
    /// </summary>
    private DateTime TimeAt(double x)
    {
        var left = lastPlot.Width > 0 ? lastPlot.Left : AxisWidth;
        var width = lastPlot.Width > 0 ? lastPlot.Width : Math.Max(1, ActualWidth - AxisWidth - RightMargin);
        var share = Math.Clamp((x - left) / width, 0, 1);
        return ViewStart + TimeSpan.FromTicks((long)((ViewEnd - ViewStart).Ticks * share));
    }

    /// <summary>
    /// Returns 0 at the plot bottom and 1 at the top, or 0.5 before any plot exists.
    /// </summary>
    private double LevelAt(double y) => lastPlot.Height > 0 ? Math.Clamp((lastPlot.Bottom - y) / lastPlot.Height, 0, 1) : .5;
    private double ValueAt(double y) => shownRange.Minimum + (shownRange.Maximum - shownRange.Minimum) * LevelAt(y);
    /// <summary>
    /// Keeps the value at the pivot at the same height. For example, range 0–100, level 0.25 and
    /// factor 0.8 give 5–85, where 25 is still a quarter of the way up. The span never falls below
    /// 1e-9.
    /// </summary>
    private static (double Minimum, double Maximum) Zoom((double Minimum, double Maximum) range, double level, double factor)
    {
        var span = range.Maximum - range.Minimum;
        var pivot = range.Minimum + span * level;
        var next = Math.Max(span * factor, 1e-9);
        var minimum = pivot - next * level;
        return (minimum, minimum + next);
    }
    /// <summary>
    /// Moves both ends by the same share of the span, keeping its size.
    /// </summary>
    private static (double Minimum, double Maximum) Shift((double Minimum, double Maximum) range, double share)
    {
        var shift = (range.Maximum - range.Minimum) * share;
        return (range.Minimum + shift, range.Maximum + shift);
    }

    /// <summary>
    /// Expects points sorted by time, since the bounds come from a binary search. One point just
    /// outside each end of the window is kept if it lies within edge, so lines reach the plot
    /// borders. If the slice has no more points than pixels, it is returned as is with raw set to
    /// true.
    /// </summary>
    private static List<ChartPoint> Aggregate(IReadOnlyList<ChartPoint> points, DateTime from, DateTime to, TimeSpan bucket, int pixels, TimeSpan edge, out bool raw)
    {
        var result = new List<ChartPoint>();
        raw = true;
        if (points.Count == 0) return result;
        var first = LowerBound(points, from);
        // For step series edge is TimeSpan.MaxValue, so the last point before the window is always
        // kept and its value is held into view.
        if (first > 0 && from - points[first - 1].Time <= edge) first--;
        var end = LowerBound(points, to.AddTicks(1));
        if (end < points.Count && points[end].Time - to <= edge) end++;
        if (end - first <= pixels)
        {
            for (var i = first; i < end; i++) result.Add(points[i]);
            return result;
        }
        raw = false;
        // The long.MinValue sentinel makes the first Flush do nothing.
        var current = long.MinValue;
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        var sum = 0D;
        var count = 0;
        var members = 0;
        ChartPoint single = default;
        DateTime time = default;
        for (var i = first; i < end; i++)
        {
            var point = points[i];
            // Points are grouped by whole buckets counted from DateTime ticks, and each group is
            // stamped at the middle of its bucket. For example, with 1 s buckets, points at .2, .5
            // and .9 with averages 1, 2 and 3 become one point at .5 with average 2.
            var index = point.Time.Ticks / bucket.Ticks;
            if (index != current)
            {
                Flush();
                current = index;
                time = new DateTime(index * bucket.Ticks + bucket.Ticks / 2, point.Time.Kind);
            }
            // members counts every point, finite or not, and single keeps the last point seen, so
            // a bucket holding one point passes it through unchanged.
            members++; single = point;
            if (!double.IsFinite(point.Avg)) continue;
            min = Math.Min(min, Low(point));
            max = Math.Max(max, High(point));
            sum += point.Avg;
            count++;
        }
        Flush();
        return result;

        void Flush()
        {
            if (current == long.MinValue) return;
            // A bucket holding only non-finite points becomes an all-NaN point, which DrawSeries
            // treats as a break in the line.
            result.Add(members == 1 ? single : count > 0
                ? new ChartPoint(time, min, sum / count, max)
                : new ChartPoint(time, double.NaN, double.NaN, double.NaN));
            min = double.PositiveInfinity; max = double.NegativeInfinity; sum = 0; count = 0; members = 0;
        }
    }

    /// <summary>
    /// Returns the first index whose time is not before the given time, or Count when every point
    /// is earlier.
    /// </summary>
    private static int LowerBound(IReadOnlyList<ChartPoint> points, DateTime time)
    {
        int low = 0, high = points.Count;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (points[middle].Time < time) low = middle + 1; else high = middle;
        }
        return low;
    }

    /// <summary>
    /// Compares the nearest later point with the point just before it. On a tie the later point
    /// wins.
    /// </summary>
    private static ChartPoint? Nearest(IReadOnlyList<ChartPoint> points, DateTime time)
    {
        if (points.Count == 0) return null;
        var index = LowerBound(points, time);
        if (index >= points.Count) index = points.Count - 1;
        if (index > 0 && (time - points[index - 1].Time).Duration() < (points[index].Time - time).Duration()) index--;
        return points[index];
    }

    /// <summary>
    /// Adding one tick makes the search inclusive, so this returns the last point at or before the
    /// time, or null when every point is later.
    /// </summary>
    private static ChartPoint? Held(IReadOnlyList<ChartPoint> points, DateTime time)
    {
        var index = LowerBound(points, time.AddTicks(1)) - 1;
        return index >= 0 ? points[index] : null;
    }

    /// <summary>
    /// With no finite value the range is 0–1. A span below minimumSpan is widened around its
    /// centre. Flat data gets ±max(2 % of the value, 0.5), so 200 gives 196–204. Other data is
    /// padded by 6 %, so 10–20 gives 9.4–20.6.
    /// </summary>
    internal static (double Minimum, double Maximum) DataRange(IReadOnlyList<ChartPoint>[] visible, bool band, double minimumSpan = 0)
    {
        double minimum = double.PositiveInfinity, maximum = double.NegativeInfinity;
        foreach (var points in visible)
            foreach (var point in points)
            {
                if (!double.IsFinite(point.Avg)) continue;
                minimum = Math.Min(minimum, band ? Low(point) : point.Avg);
                maximum = Math.Max(maximum, band ? High(point) : point.Avg);
            }
        if (!double.IsFinite(minimum)) return (0, 1);
        if (minimumSpan > 0 && maximum - minimum < minimumSpan)
        {
            var center = (minimum + maximum) / 2;
            return (center - minimumSpan / 2, center + minimumSpan / 2);
        }
        if (maximum - minimum < 1e-9)
        {
            var half = Math.Max(Math.Abs(maximum) * .02, .5);
            return (minimum - half, maximum + half);
        }
        var pad = (maximum - minimum) * .06;
        return (minimum - pad, maximum + pad);
    }

    internal static double[] Ticks((double Minimum, double Maximum) range, int count, bool integer = false)
    {
        // For example, range 0–10 with a count of 4 gives a raw step of 2.5, which rounds to 2, so
        // the ticks are 0, 2, 4, 6, 8 and 10.
        var step = NiceStep((range.Maximum - range.Minimum) / count);
        if (integer) step = Math.Max(1, Math.Round(step));
        var first = Math.Ceiling(range.Minimum / step) * step;
        var values = new List<double>();
        // The small tolerance still includes a tick that lies on the maximum despite rounding
        // error. At most 20 ticks are produced, and values within rounding error of zero are
        // snapped to 0.
        for (var value = first; value <= range.Maximum + step * 1e-9 && values.Count < 20; value += step)
            values.Add(Math.Abs(value) < step * 1e-9 ? 0 : value);
        // When no whole-number tick fits, as for the range 0.2–0.8, the ticks are recomputed
        // without the integer rule.
        if (values.Count == 0 && integer) return Ticks(range, count, false);
        return values.Count > 0 ? values.ToArray() : [range.Minimum];
    }

    /// <summary>
    /// Rounds to 1, 2, 5 or 10 times a power of ten. For example, 0.37 has fraction 3.7 and becomes
    /// 0.5. A non-positive or non-finite input returns 1.
    /// </summary>
    private static double NiceStep(double raw)
    {
        if (raw <= 0 || !double.IsFinite(raw)) return 1;
        var power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var fraction = raw / power;
        var step = fraction < 1.5 ? 1 : fraction < 3 ? 2 : fraction < 7 ? 5 : 10;
        return step * power;
    }

    internal static TimeSpan TimeStep(TimeSpan span, double width)
    {
        // Asks for one label per about 90 px. For example, 15 minutes over 900 px wants 90 s per
        // label and gets 2 minutes.
        var wanted = span.Ticks / Math.Max(1D, width / 90D);
        return TimeSteps.FirstOrDefault(step => step.Ticks >= wanted, TimeSteps[^1]);
    }

    internal static string TickFormat(TimeSpan step, DateTime tick)
    {
        // Day steps, and midnight ticks with steps of a minute or more, show the date instead of
        // the time.
        if (step >= TimeSpan.FromDays(1) || tick.TimeOfDay == TimeSpan.Zero && step >= TimeSpan.FromMinutes(1)) return "dd.MM";
        if (step >= TimeSpan.FromMinutes(1)) return "HH:mm";
        if (step >= TimeSpan.FromSeconds(1)) return "HH:mm:ss";
        return "HH:mm:ss,f";
    }

    private static string Format(double value, (double Minimum, double Maximum) range)
    {
        var span = range.Maximum - range.Minimum;
        // The narrower the value range, the more decimals the axis labels keep.
        var pattern = span >= 50 ? "0" : span >= 5 ? "0.#" : span >= .5 ? "0.##" : "0.###";
        return value.ToString(pattern, CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Values in the cursor box get fewer decimals the larger their magnitude.
    /// </summary>
    private static string FormatValue(double value) => value.ToString(Math.Abs(value) >= 100 ? "0.#" : Math.Abs(value) >= 1 ? "0.##" : "0.###", CultureInfo.CurrentCulture);
    /// <summary>
    /// Low and High include Avg, so the band always contains the line. They fall back to Avg when
    /// Min or Max is not finite.
    /// </summary>
    private static double Low(ChartPoint point) => double.IsFinite(point.Min) ? Math.Min(point.Min, point.Avg) : point.Avg;
    private static double High(ChartPoint point) => double.IsFinite(point.Max) ? Math.Max(point.Max, point.Avg) : point.Avg;
    private FormattedText Text(string text, double size, double dpi, Brush? brush = null) => new(
        text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush ?? TextBrush, dpi);

    private static DependencyProperty Register<T>(string name, T defaultValue) => DependencyProperty.Register(
        name, typeof(T), typeof(TimeSeriesChart), new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));
    private static DependencyProperty RegisterTwoWay<T>(string name, T defaultValue) => DependencyProperty.Register(
        name, typeof(T), typeof(TimeSeriesChart), new FrameworkPropertyMetadata(
            defaultValue, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Both pans time and shifts values in the same drag; Select draws a box that is applied on
    /// mouse up.
    /// </summary>
    private enum DragMode { None, Time, Values, Both, Select }
}
