/*
 * Draws named lanes of events on a shared time axis between ViewStart and ViewEnd, with grid
 * labels, interval bars, point marks and a dashed cursor line. OnRender computes the plot
 * rectangle and marks overcrowded lanes, and stores both in lastPlot and denseLanes. The mouse
 * handlers then reuse those two fields to map pointer positions back to times and items, so hit
 * testing follows the last render. The wheel zooms around the pointer, a left drag pans, and a
 * click without movement either zooms into a dense lane or runs ItemActivatedCommand on the
 * nearest item. Every user view change goes through SetView.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MivoNia.Wpf.Controls;

/// <summary>Времяшкала интервалов: дорожки-события по общему X, выбор области, лупа и курсор.</summary>
public sealed class EventTimeline : FrameworkElement
{
    /// <summary>
    /// Only Lanes also affects measure, because the control's height depends on the lane count;
    /// every property made by Register affects render.
    /// </summary>
    public static readonly DependencyProperty LanesProperty = Register<IReadOnlyList<TimelineLane>?>(nameof(Lanes), null, measure: true);
    public static readonly DependencyProperty ItemsProperty = Register<IReadOnlyList<TimelineItem>?>(nameof(Items), null);
    /// <summary>
    /// A static initializer runs once, so this default window is the 15 minutes ending when the
    /// type was first initialised, not when an instance is created.
    /// </summary>
    public static readonly DependencyProperty ViewStartProperty = RegisterTwoWay(nameof(ViewStart), DateTime.Now.AddMinutes(-15));
    public static readonly DependencyProperty ViewEndProperty = RegisterTwoWay(nameof(ViewEnd), DateTime.Now);
    /// <summary>
    /// Two-way so a bound source sees the time under the pointer, which OnMouseMove and
    /// OnMouseLeave write.
    /// </summary>
    public static readonly DependencyProperty CursorTimeProperty = RegisterTwoWay<DateTime?>(nameof(CursorTime), null);
    public static readonly DependencyProperty GridBrushProperty = Register<Brush>(nameof(GridBrush), Brushes.Gainsboro);
    public static readonly DependencyProperty TextBrushProperty = Register<Brush>(nameof(TextBrush), Brushes.Gray);
    public static readonly DependencyProperty StrongTextBrushProperty = Register<Brush>(nameof(StrongTextBrush), Brushes.Black);
    public static readonly DependencyProperty CursorBrushProperty = Register<Brush>(nameof(CursorBrush), Brushes.DimGray);
    public static readonly DependencyProperty BoxBrushProperty = Register<Brush>(nameof(BoxBrush), Brushes.White);
    public static readonly DependencyProperty BoxBorderBrushProperty = Register<Brush>(nameof(BoxBorderBrush), Brushes.LightGray);
    /// <summary>
    /// MinimumSpan and MaximumSpan limit wheel zoom; the dense-lane click uses only MinimumSpan,
    /// and dragging keeps the current span.
    /// </summary>
    public static readonly DependencyProperty MinimumSpanProperty = Register(nameof(MinimumSpan), TimeSpan.FromSeconds(10));
    public static readonly DependencyProperty MaximumSpanProperty = Register(nameof(MaximumSpan), TimeSpan.FromDays(7));
    public static readonly DependencyProperty UserViewChangedCommandProperty = DependencyProperty.Register(nameof(UserViewChangedCommand), typeof(ICommand), typeof(EventTimeline));
    public static readonly DependencyProperty ItemActivatedCommandProperty = DependencyProperty.Register(nameof(ItemActivatedCommand), typeof(ICommand), typeof(EventTimeline));
    /// <summary>
    /// Pixel height of one lane row; Top and Bottom are the margins above and below the lanes, with
    /// Bottom holding the tick labels.
    /// </summary>
    private const double LaneHeight = 20;
    private const double Top = 4;
    private const double Bottom = 20;
    /// <summary>
    /// Hit tolerance in pixels, converted to a time span in ItemsAt.
    /// </summary>
    private const double HitSlop = 4;
    /// <summary>
    /// A lane counts as dense when it has more visible items than one per 4 pixels of plot width.
    /// </summary>
    private const double DenseSpacing = 4;
    /// <summary>
    /// Pixel width of one density cell in DrawDensity.
    /// </summary>
    private const double DensityCell = 3;
    /// <summary>
    /// Divisor applied to the span when a click lands in a dense lane.
    /// </summary>
    private const double DenseZoom = 20;
    /// <summary>
    /// Plot rectangle from the last render that got past the early return; TimeAt, ItemsAt and
    /// IsDense all depend on it.
    /// </summary>
    private Rect lastPlot;
    private Point? hover;
    /// <summary>
    /// moved turns true once the pointer travels more than 3 pixels while pressed, which separates
    /// a pan from a click.
    /// </summary>
    private bool dragging;
    private bool moved;
    private Point dragOrigin;
    /// <summary>
    /// Snapshot of the view at mouse-down, so each pan step is measured from the origin rather than
    /// accumulated.
    /// </summary>
    private DateTime dragStart;
    private DateTime dragEnd;
    /// <summary>Дорожки, где событий столько, что каждое слилось бы в сплошную линию req.md P11.4.</summary>
    private bool[] denseLanes = Array.Empty<bool>();

    public EventTimeline()
    {
        Focusable = false;
        // При сдвиге видимая область выходит за пределы контрола, но рисовать туда не следует.
        ClipToBounds = true;
    }

    public IReadOnlyList<TimelineLane>? Lanes { get => (IReadOnlyList<TimelineLane>?)GetValue(LanesProperty); set => SetValue(LanesProperty, value); }

    public IReadOnlyList<TimelineItem>? Items { get => (IReadOnlyList<TimelineItem>?)GetValue(ItemsProperty); set => SetValue(ItemsProperty, value); }

    public DateTime ViewStart { get => (DateTime)GetValue(ViewStartProperty); set => SetValue(ViewStartProperty, value); }

    public DateTime ViewEnd { get => (DateTime)GetValue(ViewEndProperty); set => SetValue(ViewEndProperty, value); }

    public DateTime? CursorTime { get => (DateTime?)GetValue(CursorTimeProperty); set => SetValue(CursorTimeProperty, value); }

    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }

    public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }

    public Brush StrongTextBrush { get => (Brush)GetValue(StrongTextBrushProperty); set => SetValue(StrongTextBrushProperty, value); }

    public Brush CursorBrush { get => (Brush)GetValue(CursorBrushProperty); set => SetValue(CursorBrushProperty, value); }

    /// <summary>Фон попап-подсказки под событиями; из темы, подсказку нельзя сделать белой всегда.</summary>
    public Brush BoxBrush { get => (Brush)GetValue(BoxBrushProperty); set => SetValue(BoxBrushProperty, value); }

    public Brush BoxBorderBrush { get => (Brush)GetValue(BoxBorderBrushProperty); set => SetValue(BoxBorderBrushProperty, value); }

    public TimeSpan MinimumSpan { get => (TimeSpan)GetValue(MinimumSpanProperty); set => SetValue(MinimumSpanProperty, value); }

    public TimeSpan MaximumSpan { get => (TimeSpan)GetValue(MaximumSpanProperty); set => SetValue(MaximumSpanProperty, value); }

    public ICommand? UserViewChangedCommand { get => (ICommand?)GetValue(UserViewChangedCommandProperty); set => SetValue(UserViewChangedCommandProperty, value); }

    public ICommand? ItemActivatedCommand { get => (ICommand?)GetValue(ItemActivatedCommandProperty); set => SetValue(ItemActivatedCommandProperty, value); }

    /// <summary>
    /// Width 0 takes whatever layout gives; height is 4 + lanes × 20 + 20, for example 84 for three
    /// lanes, and an empty or null lane list still reserves one row.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(0, Top + Math.Max(1, Lanes?.Count ?? 1) * LaneHeight + Bottom);

    protected override void OnRender(DrawingContext context)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double width = ActualWidth, height = ActualHeight;
        // A transparent fill makes the whole area hit-testable, so mouse events arrive even where
        // nothing else is drawn.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

        var lanes = Lanes ?? Array.Empty<TimelineLane>();
        if (width < 120 || lanes.Count == 0) return;

        var start = ViewStart;
        var end = ViewEnd;
        // Keeps the span positive so TimeToX never divides by zero ticks.
        if (end <= start) end = start.AddSeconds(1);
        // Leaves 58 pixels on the left for lane titles and 14 on the right, with a plot width of
        // at least 20.
        var plot = new Rect(58, Top, Math.Max(20, width - 58 - 14), lanes.Count * LaneHeight);
        lastPlot = plot;

        // Linear mapping: for a view of 10:00–10:10 and a 600-pixel plot starting at 58, 10:05
        // maps to 358; times outside the view map outside the plot.
        double TimeToX(DateTime time) => plot.Left + plot.Width * (time - start).Ticks / (end - start).Ticks;

        var grid = new Pen(GridBrush, 1);
        grid.Freeze();

        // Сетка времени под событиями (req.md P11.1).
        var step = TimeSeriesChart.TimeStep(end - start, plot.Width);
        // First tick is the next multiple of step strictly after start, keeping its Kind; with a
        // 5-minute step, a start of 10:03:20 gives 10:05.
        var ticks = new DateTime((start.Ticks / step.Ticks + 1) * step.Ticks, start.Kind);
        while (ticks < end)
        {
            double x = TimeToX(ticks);
            context.DrawLine(grid, new Point(x, plot.Top), new Point(x, plot.Bottom));
            var text = Text(ticks.ToString(TimeSeriesChart.TickFormat(step, ticks), CultureInfo.CurrentCulture), 11, dpi);
            // Clamps each label inside the plot's horizontal range; the inner Max keeps the range
            // valid when a label is wider than the plot.
            context.DrawText(text, new Point(Math.Clamp(x - text.Width / 2, plot.Left, Math.Max(plot.Left, plot.Right - text.Width)), plot.Bottom + 4));
            ticks += step;
        }

        // Имена дорожек и их разделители (req.md P11.2).
        for (int lane = 0; lane < lanes.Count; lane++)
        {
            double top = plot.Top + lane * LaneHeight;
            if (lane > 0) context.DrawLine(grid, new Point(plot.Left, top), new Point(plot.Right, top));
            var label = Text(lanes[lane].Title, 11, dpi);
            // Titles are right-aligned in the left margin with a 6-pixel gap and vertically
            // centred in their row.
            context.DrawText(label, new Point(plot.Left - label.Width - 6, top + (LaneHeight - label.Height) / 2));
        }
        context.DrawRectangle(null, grid, plot);

        // Только видимое, по дорожкам (S7.7/P11.4).
        var buckets = new List<TimelineItem>[lanes.Count];
        for (int i = 0; i < buckets.Length; i++) buckets[i] = new();
        // Keeps items whose lane index is in range and whose Start..Last overlaps the view; items
        // with any other lane index are dropped silently.
        foreach (var item in Items ?? Array.Empty<TimelineItem>())
            if (item.Lane >= 0 && item.Lane < lanes.Count && item.Last >= start && item.Start <= end)
                buckets[item.Lane].Add(item);

        // Дорожка, где событий больше пиксельной ячейки, не может быть перечерчена отдельными
        // блоками, как задано в S7.6: такое журнал заполнит «сплошной линией» (слова req.md P11.4).
        // Там рисуем плотность покрытия, а состав со сроками и «WAR» даёт лупа и подсказка.
        denseLanes = buckets.Select(items => items.Count > plot.Width / DenseSpacing).ToArray();

        // Clips bars to the plot so partly visible and open-ended items never paint into the label
        // margin; the Pop after the loop must match.
        context.PushClip(new RectangleGeometry(plot));
        double mid;
        for (int lane = 0; lane < lanes.Count; lane++)
        {
            var color = lanes[lane].Color;
            mid = plot.Top + lane * LaneHeight + LaneHeight / 2;

            if (denseLanes[lane])
            {
                DrawDensity(context, buckets[lane], color, mid, plot, TimeToX);
                continue;
            }

            foreach (var item in buckets[lane])
            {
                if (item.End is null)
                {
                    // Одиночная пометка: тонкая вертикальная черта (S7.6).
                    double x = TimeToX(item.Start);
                    context.DrawRectangle(Frozen(color, 255), null, new Rect(x - 1, mid - 6, 2, 12));
                    continue;
                }

                // Open ends extend 2 pixels past the plot edge so the rounded corner is clipped
                // and the bar reads as continuing.
                double left = item.OpenStart ? plot.Left - 2 : TimeToX(item.Start);
                double right = item.OpenEnd ? plot.Right + 2 : TimeToX(item.End.Value);
                // Widens tiny bars to 3 pixels around their middle, for example left 100 and right
                // 101 become 99 and 102.
                if (right - left < 3) { double middle = (left + right) / 2; left = middle - 1.5; right = middle + 1.5; }
                context.DrawRoundedRectangle(Frozen(color, 200), null, new Rect(left, mid - LaneHeight / 2 + 5, right - left, LaneHeight - 10), 2, 2);
            }
        }
        context.Pop();

        // Курсор одной временной точки (S7.5) — отдельно от реального локального времени.
        if (CursorTime is { } cursor && cursor >= start && cursor <= end)
        {
            var pen = new Pen(CursorBrush, 1) { DashStyle = DashStyles.Dash };
            pen.Freeze();
            double x = TimeToX(cursor);
            context.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));
        }

        // Drawn last so the popup lies above everything, and hidden while dragging.
        if (hover is { } point && !dragging) DrawHover(context, point, plot, dpi);
    }

    /// <summary>Где дорожка слиплась в сплошную линию — журнал пейджера P11.4 — там ячейка кроется
    /// событиями, из которых ни одно в отдельности не видно, зато видна её заполненность. Альфа is
    /// logarithmic, иначе одна переполненная ячейка прятала бы всю остальную нагрузку.</summary>
    private static void DrawDensity(DrawingContext context, List<TimelineItem> items, Color color,
        double middle, Rect plot, Func<DateTime, double> x)
    {
        // Cell index of an x position; positions left of the plot give negative indexes, which the
        // loop below clamps.
        int Cell(double position) => (int)Math.Floor((position - plot.Left) / DensityCell);

        int cells = (int)Math.Ceiling(plot.Width / DensityCell);
        var covered = new int[cells];
        foreach (var item in items)
        {
            int from = item.OpenStart ? 0 : Cell(x(item.Start));
            // A point item covers only its own cell; open ends stretch to the first or last cell.
            int to = item.End is { } end ? (item.OpenEnd ? cells - 1 : Cell(x(end))) : from;
            for (int i = Math.Max(0, from); i <= Math.Min(cells - 1, to); i++) covered[i]++;
        }

        // Alpha runs from 70 to 255 on a log scale of coverage: with a maximum of 99, a cell
        // holding 9 items gets 70 + 185 × ln10/ln100 = 162.5, which Math.Round takes to 162.
        double cap = Math.Log(1 + covered.Max());
        // Cache indexed by alpha, so each distinct alpha value gets one frozen brush per call.
        var brushes = new SolidColorBrush[256];
        for (int cell = 0; cell < cells; cell++)
        {
            if (covered[cell] == 0) continue;
            byte alpha = (byte)Math.Round(70 + 185 * Math.Log(1 + covered[cell]) / Math.Max(1e-9, cap));
            var brush = brushes[alpha] ??= Frozen(color, alpha);
            context.DrawRectangle(brush, null, new Rect(plot.Left + cell * DensityCell, middle - 6, DensityCell, 12));
        }
    }

    private void DrawHover(DrawingContext context, Point point, Rect plot, double dpi)
    {
        var items = ItemsAt(point);
        if (items.Count == 0) return;

        var rows = new List<FormattedText>();
        // Dates are added to the rows only when the view crosses midnight.
        bool dayShown = ViewStart.Date != ViewEnd.Date;
        // Rows are budgeted at 16 pixels each; a control 84 pixels tall gets 4 rows.
        int limit = Math.Max(1, (int)((ActualHeight - 10) / 16));
        // В плотной дорожке состав одной точки сам по себе ничего не говорит — только масштаб
        // (слова req.md P11.4: сроки активации и выпадения у «WAR» каждого события).
        bool dense = IsDense(point);
        if (dense)
        {
            rows.Add(Text($"{Count(items.Count)} · щелчок — приблизить", 12, dpi, StrongTextBrush));
            limit--;
        }
        // When items exceed the budget, the last row is kept for the remainder line: with 4 rows
        // and 10 items, 3 are listed followed by "и ещё 7".
        int shown = Math.Max(0, items.Count > limit ? limit - 1 : limit);
        foreach (var item in items.Take(shown))
            rows.Add(Text(Describe(item, dayShown), 12, dpi, StrongTextBrush, 620));
        if (items.Count > shown)
            rows.Add(Text($"и ещё {items.Count - shown}", 11, dpi));

        double width = rows.Max(row => row.Width) + 16, height = rows.Sum(row => row.Height + 1) + 8;
        // The popup flips to the left of the pointer if it would run past the right edge, and is
        // vertically centred on the pointer, clamped inside the control.
        double left = point.X + 14 + width > ActualWidth ? point.X - 14 - width : point.X + 14;
        var box = new Rect(Math.Max(2, left), Math.Max(1, Math.Min(point.Y - height / 2, ActualHeight - height - 1)), width, height);
        context.DrawRoundedRectangle(BoxBrush, new Pen(BoxBorderBrush, 1), box, 6, 6);
        double y = box.Y + 4;
        foreach (var row in rows)
        {
            context.DrawText(row, new Point(box.X + 8, y));
            y += row.Height + 1;
        }
    }

    /// <summary>
    /// A point item gives "time  text"; for an interval, an open start or end is printed as an
    /// ellipsis instead of a time.
    /// </summary>
    private static string Describe(TimelineItem item, bool withDate)
    {
        var format = withDate ? "dd.MM HH:mm:ss" : "HH:mm:ss";
        if (item.End is not { } end) return item.Start.ToString(format, CultureInfo.CurrentCulture) + "  " + item.Text;

        var from = item.OpenStart ? "…" : item.Start.ToString(format, CultureInfo.CurrentCulture);
        var to = item.OpenEnd ? "…" : end.ToString(format, CultureInfo.CurrentCulture);
        return $"{from}–{to}  {item.Text}";
    }

    /// <summary>Русская форма для числа событий.</summary>
    private static string Count(int count)
    {
        // The last two digits 11–14 take the genitive plural; otherwise a final digit 1 takes the
        // singular, 2–4 the paucal form, and the rest the plural. For example, 21 gives событие,
        // 112 gives событий and 23 gives события.
        int tens = count % 100, ones = count % 10;
        string noun = tens is >= 11 and <= 14 ? "событий" : ones == 1 ? "событие" : ones is >= 2 and <= 4 ? "события" : "событий";
        return $"{count} {noun}";
    }

    /// <summary>
    /// The lane is derived from the pointer's Y within lastPlot, and the answer comes from the
    /// denseLanes computed by the last render.
    /// </summary>
    private bool IsDense(Point point)
        => lastPlot.Width > 0 && lastPlot.Contains(point) && (int)((point.Y - lastPlot.Top) / LaneHeight) is var lane && lane >= 0 && lane < denseLanes.Length && denseLanes[lane];

    private List<TimelineItem> ItemsAt(Point point)
    {
        var lanes = Lanes ?? Array.Empty<TimelineLane>();
        if (lastPlot.Width <= 0 || !lastPlot.Contains(point)) return new List<TimelineItem>();
        int lane = (int)((point.Y - lastPlot.Top) / LaneHeight);
        if (lane < 0 || lane >= lanes.Count) return new List<TimelineItem>();

        // Converts the pixel slop into time; a 10-minute view on a 600-pixel plot gives 4 seconds.
        var slop = TimeSpan.FromTicks((long)((ViewEnd - ViewStart).Ticks * HitSlop / lastPlot.Width));
        var time = TimeAt(point.X);
        // Open-start items match on their end side only, and open-end items on their start side
        // only.
        return (Items ?? Array.Empty<TimelineItem>()).Where(item => item.Lane == lane &&
                (item.Start - slop <= time && item.Last + slop >= time ||
                 item.OpenStart && item.Last + slop >= time ||
                 item.OpenEnd && item.Start - slop <= time))
            .OrderBy(item => item.End is null ? (item.Start - time).Duration() : TimeSpan.Zero).ToList();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each notch shrinks the span to 0.8 or grows it by 1.25; a step that would leave the
        // min/max range is skipped entirely rather than clamped.
        double factor = e.Delta > 0 ? 0.8 : 1.25;
        var span = TimeSpan.FromTicks((long)((ViewEnd - ViewStart).Ticks * factor));
        if (span >= MinimumSpan && span <= MaximumSpan) ZoomAt(e.GetPosition(this).X, span);
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the time under x fixed: in a view of 10:00–10:10, x at 25% is 10:02:30, and a new
    /// 8-minute span gives 10:00:30–10:08:30.
    /// </summary>
    private void ZoomAt(double x, TimeSpan span)
    {
        var time = TimeAt(x);
        double ratio = (double)(time - ViewStart).Ticks / Math.Max(1L, (ViewEnd - ViewStart).Ticks);
        var start = time - TimeSpan.FromTicks((long)(span.Ticks * ratio));
        SetView(start, start + span);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Only a left press that no earlier handler consumed, and only if capture succeeds, starts
        // a drag; capture keeps moves and the release arriving outside the control.
        if (e.Handled || e.ChangedButton != MouseButton.Left || !CaptureMouse()) return;
        dragging = true;
        moved = false;
        dragOrigin = e.GetPosition(this);
        dragStart = ViewStart;
        dragEnd = ViewEnd;
        e.Handled = true;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (!dragging) return;
        dragging = false;
        ReleaseMouseCapture();
        // Restores the default cursor after a pan set it to SizeWE.
        Cursor = null;

        var point = e.GetPosition(this);
        if (!moved && IsDense(point))
        {
            // В слипшейся дорожке щелчок приближает масштаб вокруг точки щелчка.
            long ticks = Math.Max(MinimumSpan.Ticks, (long)((ViewEnd - ViewStart).Ticks / DenseZoom));
            ZoomAt(point.X, TimeSpan.FromTicks(ticks));
        }
        else if (!moved && ItemsAt(point).FirstOrDefault() is { } item && ItemActivatedCommand is { } command && command.CanExecute(item))
            command.Execute(item);
        // Redraws so the hover popup that was hidden during the drag comes back.
        InvalidateVisual();
        e.Handled = true;
    }

    /// <summary>
    /// Clears drag state when capture is taken away without a mouse-up, so later moves do not keep
    /// panning.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        dragging = false;
        Cursor = null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var point = e.GetPosition(this);
        hover = point;

        if (dragging)
        {
            // A 3-pixel dead zone lets a slightly shaky click still count as a click.
            if (Math.Abs(point.X - dragOrigin.X) > 3) moved = true;
            if (moved)
            {
                Cursor = Cursors.SizeWE;
                // Pan is absolute from the snapshot: dragging 60 pixels right on a 600-pixel plot
                // with a 10-minute view moves the view 1 minute earlier.
                var delta = TimeSpan.FromTicks((long)(-(point.X - dragOrigin.X) / Math.Max(1.0, lastPlot.Width) * (dragEnd - dragStart).Ticks));
                SetView(dragStart + delta, dragEnd + delta);
            }
        }

        // The cursor follows the pointer, clamped to the view by TimeAt.
        SetCurrentValue(CursorTimeProperty, TimeAt(point.X));
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        hover = null;
        // During a drag the cursor time is kept, because mouse capture continues to feed moves.
        if (!dragging) SetCurrentValue(CursorTimeProperty, null);
        InvalidateVisual();
    }

    /// <summary>
    /// SetCurrentValue changes the values without replacing bindings; the command runs once, with a
    /// null parameter, after both ends are written.
    /// </summary>
    private void SetView(DateTime start, DateTime end)
    {
        SetCurrentValue(ViewStartProperty, start);
        SetCurrentValue(ViewEndProperty, end);
        if (UserViewChangedCommand is { } command && command.CanExecute(null))
            command.Execute(null);
    }

    /// <summary>
    /// Before the first render it falls back to the same margins OnRender uses; the result is
    /// clamped to the view's ends.
    /// </summary>
    private DateTime TimeAt(double x)
    {
        double left = lastPlot.Width > 0 ? lastPlot.Left : 58;
        double width = lastPlot.Width > 0 ? lastPlot.Width : Math.Max(1, ActualWidth - 58 - 14);
        double ratio = Math.Clamp((x - left) / width, 0, 1);
        return ViewStart + TimeSpan.FromTicks((long)((ViewEnd - ViewStart).Ticks * ratio));
    }

    /// <summary>
    /// A frozen brush cannot change, so it can be shared between draw calls.
    /// </summary>
    private static SolidColorBrush Frozen(Color color, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A positive maxWidth limits the text to one line trimmed with an ellipsis; otherwise it is
    /// unbounded.
    /// </summary>
    private FormattedText Text(string text, double size, double dpi, Brush? brush = null, double maxWidth = 0)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), size, brush ?? TextBrush, dpi);
        if (maxWidth > 0)
        {
            formatted.MaxTextWidth = maxWidth;
            formatted.MaxLineCount = 1;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }
        return formatted;
    }

    private static DependencyProperty Register<T>(string name, T defaultValue, bool measure = false)
        => DependencyProperty.Register(name, typeof(T), typeof(EventTimeline), new FrameworkPropertyMetadata(defaultValue,
            FrameworkPropertyMetadataOptions.AffectsRender | (measure ? FrameworkPropertyMetadataOptions.AffectsMeasure : FrameworkPropertyMetadataOptions.None)));

    /// <summary>
    /// Two-way by default, so values the control writes reach bound sources without binding mode
    /// being set.
    /// </summary>
    private static DependencyProperty RegisterTwoWay<T>(string name, T defaultValue)
        => DependencyProperty.Register(name, typeof(T), typeof(EventTimeline), new FrameworkPropertyMetadata(defaultValue,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));
}
