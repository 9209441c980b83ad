using SkiaSharp;

namespace MivoNia.Reports.Protocol;

/// <summary>
/// The brand block and the drawing of one chart panel.
/// </summary>
public sealed partial class ProtocolPainter
{
	/// <summary>
	/// The brand mark and the MIVONIA wordmark in the brand colour on a transparent ground, as a
	/// PNG at <see cref="BrandDpi"/>. The design box is <see cref="BrandWidth"/> ×
	/// <see cref="BrandHeight"/> units; the wordmark is scaled by <see cref="WordmarkScale"/>, starts
	/// at <see cref="WordmarkLeft"/> and is centred on the mark's centre line.
	/// </summary>
	public byte[] Brand(double heightCm)
	{
		var scale = (float)(heightCm / 2.54 * BrandDpi / BrandHeight);
		using var surface = SKSurface.Create(new SKImageInfo((int)Math.Round(BrandWidth * scale),
			(int)Math.Round(BrandHeight * scale), SKColorType.Rgba8888, SKAlphaType.Premul));
		var canvas = surface.Canvas;
		canvas.Clear(SKColors.Transparent);
		canvas.Scale(scale);
		using var paint = Fill(BrandColor);
		using var mark = Mark();
		canvas.DrawPath(mark, paint);

		using var letters = SKPath.ParseSvgPathData(Wordmark)
			?? throw new InvalidOperationException("Надпись MIVONIA не построена.");
		var bounds = letters.Bounds;
		var place = SKMatrix.CreateScale(WordmarkScale, WordmarkScale).PostConcat(SKMatrix.CreateTranslation(
			WordmarkLeft - bounds.Left * WordmarkScale, MarkCenter.Y - bounds.MidY * WordmarkScale));
		canvas.Save();
		canvas.Concat(in place);
		canvas.DrawPath(letters, paint);
		canvas.Restore();
		return Png(surface);
	}

	/// <summary>
	/// One panel: title and legend above the plot, the grid on the shared x ticks and the panel's
	/// own y ticks, then zones, bands, norm levels, lines, dots and event markers, clipped to the
	/// plot. The y range covers every finite value the panel draws, with 6 % headroom on each side.
	/// </summary>
	private static void DrawPanel(SKCanvas canvas, Panel panel, SKRect plot, IReadOnlyList<double> ticks,
		Func<double, float> x, bool markZero)
	{
		var values = panel.Lines.Concat(panel.Dots).SelectMany(line => line.Y)
			.Concat(panel.Bands.SelectMany(band => band.Low.Concat(band.High)))
			.Concat(panel.Zones.SelectMany(zone => new[] { zone.Low, zone.High }))
			.Concat(panel.Levels)
			.Where(double.IsFinite).ToList();
		double yMin = values.Count > 0 ? values.Min() : 0, yMax = values.Count > 0 ? values.Max() : 1;
		// A flat panel is opened to ±1 % of its value (at least ±0.5) so that Ticks gets a span.
		if (yMax - yMin < 1e-9)
		{
			var half = Math.Max(0.5, Math.Abs(yMax) * 0.01);
			yMin -= half;
			yMax += half;
		}
		var headroom = (yMax - yMin) * 0.06;
		yMin -= headroom;
		yMax += headroom;
		float Y(double value) => (float)(plot.Bottom - (value - yMin) / (yMax - yMin) * plot.Height);
		var yTicks = Ticks(yMin, yMax, Math.Max(2, (int)(plot.Height / 28)));

		// Title on the left of the strip above the plot, legend entries to its right.
		var titleTop = plot.Top - TitleHeight + 2;
		DrawText(canvas, panel.Title, plot.Left, titleTop, TextColor, true);
		var legendLeft = plot.Left + Width(panel.Title, true) + 14;
		var swatchY = titleTop + LineHeight() / 2 - 1;
		foreach (var (text, color) in panel.Legend)
		{
			if (legendLeft + 16 + Width(text) > plot.Right) break;
			using (var swatch = Stroke(color, 2.2f))
				canvas.DrawLine(legendLeft, swatchY, legendLeft + 12, swatchY, swatch);
			DrawText(canvas, text, legendLeft + 16, titleTop, MutedColor);
			legendLeft += 16 + Width(text) + 12;
		}

		using (var grid = Stroke(GridColor, 0.6f))
		{
			foreach (var tick in ticks)
				canvas.DrawLine(x(tick), plot.Top, x(tick), plot.Bottom, grid);
			foreach (var tick in yTicks)
				canvas.DrawLine(plot.Left, Y(tick), plot.Right, Y(tick), grid);
		}
		var halfLine = LineHeight() / 2;
		foreach (var tick in yTicks)
		{
			var label = Format(tick, yTicks);
			DrawText(canvas, label, plot.Left - 4 - Width(label), Y(tick) - halfLine, MutedColor);
		}

		canvas.Save();
		canvas.ClipRect(plot);
		foreach (var zone in panel.Zones)
		{
			using var fill = Fill(BandColor.WithAlpha(30));
			canvas.DrawRect(SKRect.Create(Math.Min(x(zone.From), x(zone.To)), Y(zone.High),
				Math.Abs(x(zone.To) - x(zone.From)), Y(zone.Low) - Y(zone.High)), fill);
		}
		foreach (var band in panel.Bands) DrawBand(canvas, band, x, Y);
		if (markZero)
		{
			using var zero = Stroke(MutedColor, 0.8f, true);
			canvas.DrawLine(x(0), plot.Top, x(0), plot.Bottom, zero);
		}
		using (var norm = Stroke(NormColor, 1f, true))
			foreach (var level in panel.Levels.Where(double.IsFinite))
				canvas.DrawLine(plot.Left, Y(level), plot.Right, Y(level), norm);
		foreach (var line in panel.Lines) DrawLine(canvas, line, x, Y);
		foreach (var dots in panel.Dots)
		{
			using var fill = Fill(dots.Color);
			for (var i = 0; i < dots.X.Length && i < dots.Y.Length; i++)
				if (double.IsFinite(dots.X[i]) && double.IsFinite(dots.Y[i]))
					canvas.DrawCircle(x(dots.X[i]), Y(dots.Y[i]), dots.Thickness, fill);
		}
		foreach (var mark in panel.Marks)
		{
			using var stroke = Stroke(mark.Color, 1f, true);
			canvas.DrawLine(x(mark.X), plot.Top, x(mark.X), plot.Bottom, stroke);
			// The label sits beside the marker, at the top or at the bottom of the plot, and is
			// moved to the left of the marker when it would run past the right edge.
			var left = x(mark.X) + 3;
			if (left + Width(mark.Label) > plot.Right) left = x(mark.X) - 3 - Width(mark.Label);
			DrawText(canvas, mark.Label, left, mark.Top ? plot.Top + 2 : plot.Bottom - LineHeight() - 2, mark.Color);
		}
		canvas.Restore();

		using var frame = Stroke(FrameColor, 0.8f);
		canvas.DrawRect(plot, frame);
	}
}
