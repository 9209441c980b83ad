/*
 * Declares a Control whose only members are two string dependency properties, Text and Reserve. It
 * draws nothing itself, and a change to either property invalidates measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace MivoNia.Wpf.Controls;

public sealed class NumberText : Control
{
    /// <summary>
    /// Defaults to "—", the same text LoadBar shows for a missing number.
    /// </summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(NumberText),
        new FrameworkPropertyMetadata("—", FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ReserveProperty = DependencyProperty.Register(
        nameof(Reserve), typeof(string), typeof(NumberText),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string Reserve
    {
        get => (string)GetValue(ReserveProperty);
        set => SetValue(ReserveProperty, value);
    }
}
