/*
 * Adds the vertical change of each drag to Size and keeps the result within
 * MinimumSize..MaximumSize. Because Size binds two-way by default, a value bound to it follows the
 * grip.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MivoNia.Wpf.Controls;

/// <summary>Vertical drag handle that adjusts a bound size; a double-click restores the default.</summary>
public sealed class ResizeGrip : Thumb
{
    /// <summary>
    /// BindsTwoWayByDefault lets a plain binding on Size push dragged values back to its source.
    /// </summary>
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(ResizeGrip),
        new FrameworkPropertyMetadata(200.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty MinimumSizeProperty =
        DependencyProperty.Register(nameof(MinimumSize), typeof(double), typeof(ResizeGrip), new PropertyMetadata(80.0));

    public static readonly DependencyProperty MaximumSizeProperty =
        DependencyProperty.Register(nameof(MaximumSize), typeof(double), typeof(ResizeGrip), new PropertyMetadata(800.0));

    public static readonly DependencyProperty DefaultSizeProperty =
        DependencyProperty.Register(nameof(DefaultSize), typeof(double), typeof(ResizeGrip), new PropertyMetadata(200.0));

    public ResizeGrip()
    {
        Cursor = Cursors.SizeNS;
        // From 200, a drag with a vertical change of 30 gives 230, and a change of −200 stops at
        // the minimum of 80. Math.Clamp throws if MinimumSize exceeds MaximumSize.
        DragDelta += (_, e) => Size = Math.Clamp(Size + e.VerticalChange, MinimumSize, MaximumSize);
        // DefaultSize is assigned as is, without the clamp that drags apply.
        MouseDoubleClick += (_, _) => Size = DefaultSize;
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public double MinimumSize
    {
        get => (double)GetValue(MinimumSizeProperty);
        set => SetValue(MinimumSizeProperty, value);
    }

    public double MaximumSize
    {
        get => (double)GetValue(MaximumSizeProperty);
        set => SetValue(MaximumSizeProperty, value);
    }

    public double DefaultSize
    {
        get => (double)GetValue(DefaultSizeProperty);
        set => SetValue(DefaultSizeProperty, value);
    }
}
