using System.Windows;

namespace MivoNia.Wpf;

/// <summary>
/// Светлая и тёмная тема: словарь Themes/Light.xaml или Themes/Dark.xaml этой сборки в ресурсах
/// приложения. Переключение заменяет словарь на месте, поэтому DynamicResource обновляются сразу.
/// </summary>
public static class ThemeManager
{
    private static Application? application;
    private static ResourceDictionary? current;

    /// <summary>
    /// Запоминает приложение и применяет тему. Повторный вызов только меняет тему.
    /// </summary>
    public static void Initialize(Application app, ThemeKind kind)
    {
        application = app;
        Apply(kind);
    }

    /// <summary>
    /// Without Initialize the current application is used; with no application at all nothing is
    /// loaded.
    /// </summary>
    public static void Apply(ThemeKind kind)
    {
        if ((application ?? Application.Current) is not { } app) return;
        var theme = new ResourceDictionary
        {
            Source = new Uri($"/MivoNia.Wpf;component/Themes/{kind}.xaml", UriKind.Relative)
        };
        var merged = app.Resources.MergedDictionaries;
        // The theme goes first, so dictionaries merged later (view templates) can override its keys.
        var index = current is null ? -1 : merged.IndexOf(current);
        if (index >= 0) merged[index] = theme;
        else merged.Insert(0, theme);
        current = theme;
    }
}
