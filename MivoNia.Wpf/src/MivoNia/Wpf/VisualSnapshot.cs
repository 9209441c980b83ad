using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MivoNia.Wpf;

/// <summary>Снимок элемента интерфейса в PNG с разрешением экрана, на котором он показан.</summary>
public static class VisualSnapshot
{
    /// <summary>
    /// Saves what the element shows at its current size. The folder is created when missing; IO
    /// errors reach the caller.
    /// </summary>
    public static void SavePng(FrameworkElement element, string path)
    {
        var dpi = VisualTreeHelper.GetDpi(element);
        var size = new Size(element.ActualWidth, element.ActualHeight);
        // At least one pixel each way: RenderTargetBitmap refuses an empty size.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(size.Width * dpi.DpiScaleX)),
            Math.Max(1, (int)Math.Ceiling(size.Height * dpi.DpiScaleY)),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        // Drawn through a VisualBrush so the element's own offset (margin, place in its window)
        // does not shift the picture.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawRectangle(new VisualBrush(element), null, new Rect(size));
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
