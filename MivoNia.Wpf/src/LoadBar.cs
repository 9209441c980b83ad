/*
 * Draws a load gauge by hand in OnRender. It shows a numeric reading with its unit, a rounded bar
 * filled between Minimum and Maximum, an optional setpoint marker, a hysteresis strip and a
 * coloured deviation readout, laid out horizontally or vertically by Orientation. Every dependency
 * property is registered with AffectsRender, so any change redraws through OnRender into
 * RenderHorizontal or RenderVertical. Both renderers use Fraction to place values on the bar and
 * Deviation for the Δ text. Fixed, Decimals and ValueReserve keep the width of number text steady
 * as the reading changes. Numbers are drawn through the nested TabularText, which gives every
 * digit a cell of the same width.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MivoNia.Wpf.Controls;

public sealed class LoadBar : FrameworkElement
{
    /// <summary>
    /// Negative numbers get this character instead of '-'; TabularText gives it the same cell width
    /// as '+'.
    /// </summary>
    private const char Minus = '−';
    /// <summary>
    /// Used as the sign when a deviation rounds to zero; TabularText reserves a sign-width cell for
    /// it but draws nothing, so the digits stay where signed deviations put them.
    /// </summary>
    private const char SignPlaceholder = '\u2007';

    /// <summary>
    /// NaN marks the reading as absent: Fixed shows "—", no fill is drawn and Deviation returns
    /// null.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        Register<double>(nameof(Value), double.NaN);

    /// <summary>
    /// NaN hides the setpoint marker and caption and suppresses the deviation readout.
    /// </summary>
    public static readonly DependencyProperty SetpointProperty =
        Register<double>(nameof(Setpoint), double.NaN);

    public static readonly DependencyProperty MinimumProperty =
        Register<double>(nameof(Minimum), 0);

    public static readonly DependencyProperty MaximumProperty =
        Register<double>(nameof(Maximum), 100);

    /// <summary>
    /// NaN means no tolerance, and every deviation is then coloured with OkBrush.
    /// </summary>
    public static readonly DependencyProperty ToleranceProperty =
        Register<double>(nameof(Tolerance), double.NaN);

    /// <summary>
    /// The band is drawn only when both bounds are finite and HysteresisHigh is strictly greater
    /// than HysteresisLow.
    /// </summary>
    public static readonly DependencyProperty HysteresisLowProperty =
        Register<double>(nameof(HysteresisLow), double.NaN);

    public static readonly DependencyProperty HysteresisHighProperty =
        Register<double>(nameof(HysteresisHigh), double.NaN);

    public static readonly DependencyProperty UnitProperty =
        Register(nameof(Unit), "кВт");

    public static readonly DependencyProperty SetpointCaptionProperty =
        Register(nameof(SetpointCaption), "задано");

    public static readonly DependencyProperty OrientationProperty =
        Register(nameof(Orientation), Orientation.Horizontal);

    public static readonly DependencyProperty FillBrushProperty =
        Register<Brush>(nameof(FillBrush), Brushes.Teal);

    public static readonly DependencyProperty TrackBrushProperty =
        Register<Brush>(nameof(TrackBrush), Brushes.Gainsboro);

    public static readonly DependencyProperty MarkerBrushProperty =
        Register<Brush>(nameof(MarkerBrush), Brushes.Black);

    public static readonly DependencyProperty TextBrushProperty =
        Register<Brush>(nameof(TextBrush), Brushes.Black);

    public static readonly DependencyProperty MutedBrushProperty =
        Register<Brush>(nameof(MutedBrush), Brushes.Gray);

    public static readonly DependencyProperty OkBrushProperty =
        Register<Brush>(nameof(OkBrush), Brushes.SeaGreen);

    public static readonly DependencyProperty WarnBrushProperty =
        Register<Brush>(nameof(WarnBrush), Brushes.Orange);

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Setpoint
    {
        get => (double)GetValue(SetpointProperty);
        set => SetValue(SetpointProperty, value);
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

    public double Tolerance
    {
        get => (double)GetValue(ToleranceProperty);
        set => SetValue(ToleranceProperty, value);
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

    public string Unit
    {
        get => (string)GetValue(UnitProperty);
        set => SetValue(UnitProperty, value);
    }

    public string SetpointCaption
    {
        get => (string)GetValue(SetpointCaptionProperty);
        set => SetValue(SetpointCaptionProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    public Brush FillBrush
    {
        get => (Brush)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public Brush MarkerBrush
    {
        get => (Brush)GetValue(MarkerBrushProperty);
        set => SetValue(MarkerBrushProperty, value);
    }

    public Brush TextBrush
    {
        get => (Brush)GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public Brush MutedBrush
    {
        get => (Brush)GetValue(MutedBrushProperty);
        set => SetValue(MutedBrushProperty, value);
    }

    public Brush OkBrush
    {
        get => (Brush)GetValue(OkBrushProperty);
        set => SetValue(OkBrushProperty, value);
    }

    public Brush WarnBrush
    {
        get => (Brush)GetValue(WarnBrushProperty);
        set => SetValue(WarnBrushProperty, value);
    }

    /// <summary>
    /// An unconstrained dimension falls back to a fixed size (220 wide; 64 tall when horizontal,
    /// 200 when vertical), and a constrained one is taken in full. For example, infinite width and
    /// height 50 give 220 × 50.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        return new Size(
            double.IsInfinity(availableSize.Width) ? 220 : availableSize.Width,
            double.IsInfinity(availableSize.Height)
                ? Orientation == Orientation.Horizontal ? 64 : 200
                : availableSize.Height);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Filling the whole area with a transparent brush makes the element hit-testable across
        // its bounds, not only where shapes are drawn.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        if (Orientation == Orientation.Vertical) RenderVertical(drawingContext);
        else RenderHorizontal(drawingContext);
    }

    /// <summary>
    /// Maps a value onto 0..1 across Minimum..Maximum, with the span floored at 1e-9 so equal or
    /// inverted bounds never divide by zero. With bounds 0..100, 25 gives 0.25 and 150 gives 1. A
    /// NaN input comes back as NaN, so callers check IsFinite first.
    /// </summary>
    private double Fraction(double value) =>
        Math.Clamp((value - Minimum) / Math.Max(1e-9, Maximum - Minimum), 0, 1);

    private bool HasHysteresis =>
        double.IsFinite(HysteresisLow) && double.IsFinite(HysteresisHigh) && HysteresisHigh > HysteresisLow;

    /// <summary>
    /// Returns null unless Value and Setpoint are both finite. The colour is judged on the
    /// unrounded difference, and the text uses the difference rounded away from zero to Decimals
    /// places. With range 0..100 (one decimal), Value 52.34, Setpoint 50 and Tolerance 2, the text
    /// is "Δ +2.3", and because 2.34 &gt; 2 the brush is WarnBrush.
    /// </summary>
    private (string Text, Brush Brush)? Deviation()
    {
        if (!double.IsFinite(Value) || !double.IsFinite(Setpoint)) return null;
        var deviation = Math.Round(Value - Setpoint, Decimals, MidpointRounding.AwayFromZero);
        var ok = !double.IsFinite(Tolerance) || Math.Abs(Value - Setpoint) <= Tolerance;
        var sign = deviation > 0 ? '+' : deviation < 0 ? Minus : SignPlaceholder;
        return ($"Δ {sign}{Fixed(Math.Abs(deviation))}", ok ? OkBrush : WarnBrush);
    }

    private void RenderHorizontal(DrawingContext context)
    {
        // Device pixels per DIP go into every FormattedText so that glyphs are measured at the
        // current DPI.
        var pixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var width = ActualWidth;
        var height = ActualHeight;
        double X(double number) => width * Fraction(number);
        // Below 40 × 24 only the transparent background is drawn.
        if (width < 40 || height < 24) return;

        // Text sizes scale with height but stay within fixed ranges; at height 64 the value size
        // is 19.2 and the caption size 9.6 is raised to 11.
        var valueSize = Math.Clamp(height * .30, 13, 30);
        var captionSize = Math.Clamp(valueSize * .5, 11, 13);
        var value = new TabularText(Fixed(Value), valueSize, TextBrush, FontWeights.SemiBold, pixels);
        // The value is right-aligned in a slot as wide as the wider of the current text and the
        // zero template from ValueReserve, so the unit after it doesn't shift as digits change.
        var digitTemplate = new TabularText(ValueReserve(), valueSize, TextBrush, FontWeights.SemiBold, pixels);
        var reserve = Math.Max(value.Width, digitTemplate.Width);
        var unit = Text(" " + Unit, captionSize, MutedBrush, FontWeights.Normal, pixels);
        var deviation = Deviation() is { } d ? new TabularText(d.Text, captionSize, d.Brush, FontWeights.SemiBold, pixels) : null;

        var fillHeight = Math.Clamp(height * .14, 8, 14);
        // The block holds the value line, the bar and the scale line, with the last term allowing
        // for the scale labels. It is centred vertically, and when taller than the control it is
        // pinned to the top.
        var blockHeight = value.Height + 5 + fillHeight + 4 + captionSize * 1.35;
        var top = Math.Max(0, (height - blockHeight) / 2);

        value.Draw(context, new Point(reserve - value.Width, top));
        // The unit sits at the bottom of the value text, raised by 8% of the value size; the
        // deviation uses the same vertical offset.
        context.DrawText(unit, new Point(reserve, top + value.Height - unit.Height - valueSize * .08));
        // The deviation is right-aligned at the far edge and left out when it would come within 8
        // px of the unit.
        if (deviation != null && reserve + unit.Width + deviation.Width + 8 <= width)
            deviation.Draw(context, new Point(width - deviation.Width, top + value.Height - deviation.Height - valueSize * .08));

        var fillY = top + value.Height + 5;
        var radius = fillHeight / 2;
        context.DrawRoundedRectangle(TrackBrush, null, new Rect(0, fillY, width, fillHeight), radius, radius);
        // Nothing is filled at or below Minimum; above it the fill is at least fillHeight wide, so
        // its rounded ends still close.
        if (double.IsFinite(Value) && Fraction(Value) > 0)
        {
            context.DrawRoundedRectangle(
                FillBrush, null, new Rect(0, fillY, Math.Max(fillHeight, X(Value)), fillHeight), radius, radius);
        }

        if (HasHysteresis)
        {
            // The band is a 3 px strip 2 px below the bar and at least 2 px wide, so a narrow band
            // stays visible.
            context.DrawRectangle(
                WarnBrush, null, new Rect(X(HysteresisLow), fillY + fillHeight + 2, Math.Max(2, X(HysteresisHigh) - X(HysteresisLow)), 3));
        }

        var scaleY = fillY + fillHeight + 4;
        var minLabel = Text(Format(Minimum), captionSize, MutedBrush, FontWeights.Normal, pixels);
        var maxLabel = Text(Format(Maximum), captionSize, MutedBrush, FontWeights.Normal, pixels);
        context.DrawText(minLabel, new Point(0, scaleY));
        context.DrawText(maxLabel, new Point(width - maxLabel.Width, scaleY));

        if (!double.IsFinite(Setpoint)) return;
        // The marker is kept 1 px inside each edge so the 2 px pen isn't clipped, and it overhangs
        // the bar by 4 px above and below.
        var markerX = Math.Clamp(X(Setpoint), 1, width - 1);
        context.DrawLine(new Pen(MarkerBrush, 2), new Point(markerX, fillY - 4), new Point(markerX, fillY + fillHeight + 4));
        var setpoint = Text(SetpointCaption + " " + Fixed(Setpoint), captionSize, MutedBrush, FontWeights.Normal, pixels);
        // The caption is centred under the marker and clamped into the control. It is skipped when
        // it would come within 6 px of the minimum or maximum label.
        var labelX = Math.Clamp(markerX - setpoint.Width / 2, 0, Math.Max(0, width - setpoint.Width));
        if (labelX > minLabel.Width + 6 && labelX + setpoint.Width < width - maxLabel.Width - 6)
            context.DrawText(setpoint, new Point(labelX, scaleY));
    }

    private void RenderVertical(DrawingContext context)
    {
        var pixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var width = ActualWidth;
        var height = ActualHeight;
        // Below 24 × 60 nothing is drawn.
        if (width < 24 || height < 60) return;

        // The value size follows the smaller of 24% of the width and 12% of the height, held
        // within 13..28.
        var valueSize = Math.Clamp(Math.Min(width * .24, height * .12), 13, 28);
        var captionSize = Math.Clamp(valueSize * .5, 11, 13);
        var value = new TabularText(Fixed(Value), valueSize, TextBrush, FontWeights.SemiBold, pixels);
        var reserve = Math.Max(value.Width, new TabularText(ValueReserve(), valueSize, TextBrush, FontWeights.SemiBold, pixels).Width);
        var unit = Text(Unit, captionSize, MutedBrush, FontWeights.Normal, pixels);
        var deviation = Deviation() is { } d ? new TabularText(d.Text, captionSize, d.Brush, FontWeights.SemiBold, pixels) : null;
        // The value is right-aligned in a column wide enough for both the reserve and the
        // deviation, and that column is centred in the control.
        var column = Math.Max(reserve, deviation?.Width ?? 0);

        var top = 0.0;
        value.Draw(context, new Point(Math.Max(0, (width - column) / 2) + column - value.Width, top));
        top += value.Height;
        context.DrawText(unit, new Point(Math.Max(0, (width - unit.Width) / 2), top));
        top += unit.Height;
        if (deviation != null && deviation.Width <= width)
        {
            // The deviation gets its own centred slot, measured from a "Δ +" template with the
            // reserve's leading Minus trimmed, so it holds its place as the deviation changes.
            var reserveWidth = Math.Max(deviation.Width, new TabularText("Δ +" + ValueReserve().TrimStart(Minus), captionSize, deviation.Brush, FontWeights.SemiBold, pixels).Width);
            deviation.Draw(context, new Point(Math.Max(0, (width - reserveWidth) / 2) + reserveWidth - deviation.Width, top));
            top += deviation.Height;
        }

        var minLabel = Text(Format(Minimum), captionSize, MutedBrush, FontWeights.Normal, pixels);
        var maxLabel = Text(Format(Maximum), captionSize, MutedBrush, FontWeights.Normal, pixels);
        var barWidth = Math.Clamp(width * .16, 8, 16);
        // Scale labels go to the right of the bar only when half of the leftover width fits the
        // widest label plus 6 px; otherwise they are not drawn and the track ends are not inset
        // for them.
        var scalesBeside = (width - barWidth) / 2 >= Math.Max(minLabel.Width, maxLabel.Width) + 6;
        // With side labels, each track end is inset by half a label height so the labels centred
        // on those ends stay inside the control.
        var trackTop = top + 6 + (scalesBeside ? maxLabel.Height / 2 : 0);
        var trackBottom = height - (scalesBeside ? minLabel.Height / 2 : 2);
        // Y inverts Fraction, so Minimum maps to trackBottom and Maximum to trackTop.
        double Y(double number) => trackBottom - (trackBottom - trackTop) * Fraction(number);
        // With a track shorter than 20 px, only the text is drawn.
        if (trackBottom - trackTop < 20) return;
        var barX = (width - barWidth) / 2;
        var radius = barWidth / 2;
        context.DrawRoundedRectangle(
            TrackBrush, null, new Rect(barX, trackTop, barWidth, trackBottom - trackTop), radius, radius);
        if (double.IsFinite(Value) && Fraction(Value) > 0)
        {
            // The fill top stays at least barWidth above the bottom, so even a small reading shows
            // a round cap.
            var fillTop = Math.Min(trackBottom - barWidth, Y(Value));
            context.DrawRoundedRectangle(FillBrush, null, new Rect(barX, fillTop, barWidth, trackBottom - fillTop), radius, radius);
        }

        if (HasHysteresis)
        {
            // The strip runs 5 px left of the bar from Y(HysteresisHigh) down to Y(HysteresisLow)
            // and is at least 2 px tall.
            context.DrawRectangle(WarnBrush, null,
                new Rect(barX - 5, Y(HysteresisHigh), 3, Math.Max(2, Y(HysteresisLow) - Y(HysteresisHigh))));
        }

        if (scalesBeside)
        {
            context.DrawText(maxLabel, new Point(barX + barWidth + 6, trackTop - maxLabel.Height / 2));
            context.DrawText(minLabel, new Point(barX + barWidth + 6, trackBottom - minLabel.Height / 2));
        }

        if (!double.IsFinite(Setpoint)) return;
        // This orientation draws no setpoint caption, only the marker, which is kept 1 px inside
        // the track.
        var markerY = Math.Clamp(Y(Setpoint), trackTop + 1, trackBottom - 1);
        context.DrawLine(new Pen(MarkerBrush, 2), new Point(barX - 4, markerY), new Point(barX + barWidth + 4, markerY));
    }

    /// <summary>
    /// Formats scale labels in the current culture with fewer decimals as magnitude grows, and
    /// drops trailing zeros: 150 → "150", 12.5 → "12.5", 3.25 → "3.25", 3.0 → "3". A non-finite
    /// value gives "—".
    /// </summary>
    private static string Format(double value)
    {
        if (!double.IsFinite(value)) return "—";
        var abs = Math.Abs(value);
        return value.ToString(abs >= 100 ? "0" : abs >= 10 ? "0.#" : "0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Decimal places for value, setpoint and deviation come from the larger absolute bound: below
    /// 10 gives 2, below 1000 gives 1, otherwise 0, and 1 if the bound is not finite. Range 0..100
    /// gives 1, −5..5 gives 2 and 0..1500 gives 0.
    /// </summary>
    private int Decimals
    {
        get
        {
            var range = Math.Max(Math.Abs(Minimum), Math.Abs(Maximum));
            if (!double.IsFinite(range)) return 1;
            return range < 10 ? 2 : range < 1000 ? 1 : 0;
        }
    }

    private string Fixed(double value)
    {
        if (!double.IsFinite(value)) return "—";
        var decimals = Decimals;
        // Adding 0 turns a negative zero into positive zero; the sign is then added by hand so
        // that negatives use Minus.
        var rounded = MivoNia.Core.TextFormat.Round(value, decimals) + 0;
        var number = MivoNia.Core.TextFormat.Fixed(Math.Abs(rounded), decimals, null);
        return rounded < 0 ? Minus + number : number;
    }

    /// <summary>
    /// Builds a zero template as wide as the widest expected reading. It has as many integer digits
    /// as the larger of Maximum and the current value, Decimals places after the separator, and a
    /// leading Minus when Value or Minimum is negative. Range 0..100 with Value 52.3 gives "000.0".
    /// </summary>
    private string ValueReserve()
    {
        var digits = Math.Max(IntegerDigits(Maximum), double.IsFinite(Value) ? IntegerDigits(Value) : 1);
        var decimals = Decimals;
        var template = new string('0', digits);
        if (decimals > 0)
            template += MivoNia.Core.TextFormat.Culture.NumberFormat.NumberDecimalSeparator + new string('0', decimals);
        return Value < 0 || Minimum < 0 ? Minus + template : template;
    }

    /// <summary>
    /// Counts integer digits after rounding, and anything under 10 or not finite counts as 1: 100
    /// gives 3, and 9.6 rounds to 10 and gives 2.
    /// </summary>
    private static int IntegerDigits(double value)
    {
        var abs = Math.Abs(Math.Round(value));
        return double.IsFinite(abs) && abs >= 10 ? (int)Math.Floor(Math.Log10(abs)) + 1 : 1;
    }

    /// <summary>
    /// All text is laid out left-to-right in Segoe UI with the current culture.
    /// </summary>
    private static FormattedText Text(string text, double size, Brush brush, FontWeight weight, double dpi) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Face(weight), size, brush, dpi);

    private static Typeface Face(FontWeight weight) =>
        new(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);

    /// <summary>
    /// AffectsRender on every property makes any change re-run OnRender.
    /// </summary>
    private static DependencyProperty Register<T>(string name, T defaultValue) =>
        DependencyProperty.Register(
            name, typeof(T), typeof(LoadBar),
            new FrameworkPropertyMetadata(defaultValue, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Lays out digits and signs in equal-width cells so digit columns line up.</summary>
    private sealed class TabularText
    {
        /// <summary>
        /// Each drawn glyph with its x offset from the text origin; SignPlaceholder cells get no
        /// entry.
        /// </summary>
        private readonly List<(FormattedText Text, double X)> parts = new();

        public TabularText(string text, double size, Brush brush, FontWeight weight, double dpi)
        {
            Brush = brush;
            var digitWidth = 0.0;
            // Measuring all ten digits makes the digit cell as wide as the widest digit at this
            // size and weight.
            for (var digit = '0'; digit <= '9'; digit++)
                digitWidth = Math.Max(digitWidth, LoadBar.Text(digit.ToString(), size, brush, weight, dpi).WidthIncludingTrailingWhitespace);
            var signWidth = LoadBar.Text("+", size, brush, weight, dpi).WidthIncludingTrailingWhitespace;
            var x = 0.0;
            foreach (var character in text)
            {
                var glyph = LoadBar.Text(character.ToString(), size, brush, weight, dpi);
                var advance = glyph.WidthIncludingTrailingWhitespace;
                // Digits take the digit cell, while '+', Minus and SignPlaceholder take the width
                // of "+", and any other character takes its own advance. Each glyph is centred in
                // its cell, so with 9 px digit cells a 6 px '1' is drawn 1.5 px in.
                var slot = char.IsAsciiDigit(character)
                    ? digitWidth
                    : character is '+' or SignPlaceholder or Minus
                        ? signWidth
                        : advance;
                if (character is not SignPlaceholder)
                    parts.Add((glyph, x + (slot - advance) / 2));
                x += slot;
                // Height is that of the tallest glyph, and every glyph is drawn with its top at
                // the origin's Y.
                Height = Math.Max(Height, glyph.Height);
            }
            Width = x;
        }

        /// <summary>
        /// Kept so that a template can be measured with the same brush as this text.
        /// </summary>
        public Brush Brush { get; }
        public double Width { get; }
        public double Height { get; }

        public void Draw(DrawingContext context, Point origin)
        {
            foreach (var (text, offset) in parts)
                context.DrawText(text, new Point(origin.X + offset, origin.Y));
        }
    }
}
