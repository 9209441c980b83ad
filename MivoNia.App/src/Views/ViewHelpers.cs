using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace MivoNia.App.Views;

/// <summary>
/// The few pieces the XAML views cannot say by themselves: visibility from a flag or a text, a bindable
/// password and a press that must be held.
/// </summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    /// <summary>True shows the element when the value is false, empty or null.</summary>
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var shown = value switch
        {
            bool flag => flag,
            string text => text.Length > 0,
            null => false,
            _ => true,
        };
        return shown != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>PasswordBox.Password is no dependency property: this carries it both ways.</summary>
public static class PasswordBoxAssist
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
        "Password", typeof(string), typeof(PasswordBoxAssist),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

    public static readonly DependencyProperty BindProperty = DependencyProperty.RegisterAttached(
        "Bind", typeof(bool), typeof(PasswordBoxAssist), new PropertyMetadata(false, OnBindChanged));

    public static string GetPassword(DependencyObject element) => (string)element.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject element, string value) => element.SetValue(PasswordProperty, value);
    public static bool GetBind(DependencyObject element) => (bool)element.GetValue(BindProperty);
    public static void SetBind(DependencyObject element, bool value) => element.SetValue(BindProperty, value);

    private static void OnBindChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not PasswordBox box) return;
        box.PasswordChanged -= OnBoxChanged;
        if ((bool)e.NewValue) box.PasswordChanged += OnBoxChanged;
    }

    private static void OnBoxChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        if (GetPassword(box) != box.Password) SetPassword(box, box.Password);
    }

    /// <summary>The model clearing its password (after a check) clears the box.</summary>
    private static void OnPasswordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is PasswordBox box && box.Password != (string)e.NewValue) box.Password = (string)e.NewValue ?? string.Empty;
    }
}

/// <summary>
/// A button that runs Command (with its CommandParameter) on a click, or, with a Duration above zero, only
/// once it has been held down that long: the quick setpoints' "hold" press.
/// </summary>
public static class PressHold
{
    public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
        "Command", typeof(ICommand), typeof(PressHold), new PropertyMetadata(null, OnCommandChanged));

    public static readonly DependencyProperty DurationProperty = DependencyProperty.RegisterAttached(
        "Duration", typeof(TimeSpan), typeof(PressHold), new PropertyMetadata(TimeSpan.Zero));

    private static readonly DependencyProperty TimerProperty = DependencyProperty.RegisterAttached(
        "Timer", typeof(DispatcherTimer), typeof(PressHold), new PropertyMetadata(null));

    public static ICommand? GetCommand(DependencyObject element) => (ICommand?)element.GetValue(CommandProperty);
    public static void SetCommand(DependencyObject element, ICommand? value) => element.SetValue(CommandProperty, value);
    public static TimeSpan GetDuration(DependencyObject element) => (TimeSpan)element.GetValue(DurationProperty);
    public static void SetDuration(DependencyObject element, TimeSpan value) => element.SetValue(DurationProperty, value);

    private static void OnCommandChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not ButtonBase button || e.OldValue is not null) return;
        button.Click += (_, _) => { if (GetDuration(button) <= TimeSpan.Zero) Run(button); };
        button.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (GetDuration(button) <= TimeSpan.Zero) return;
            var timer = new DispatcherTimer { Interval = GetDuration(button) };
            timer.Tick += (_, _) => { Stop(button); Run(button); };
            Stop(button);
            button.SetValue(TimerProperty, timer);
            timer.Start();
        };
        button.PreviewMouseLeftButtonUp += (_, _) => Stop(button);
        button.MouseLeave += (_, _) => Stop(button);
    }

    private static void Stop(ButtonBase button)
    {
        (button.GetValue(TimerProperty) as DispatcherTimer)?.Stop();
        button.ClearValue(TimerProperty);
    }

    private static void Run(ButtonBase button)
    {
        if (GetCommand(button) is { } command && command.CanExecute(button.CommandParameter))
            command.Execute(button.CommandParameter);
    }
}
