using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace MivoNia.Wpf;

/// <summary>Культура отображения для всей программы, включая привязки WPF.</summary>
public static class AppCulture
{
    private static bool languageSet;

    /// <summary>
    /// Makes the culture the default of the current and all new threads, and the Language of every
    /// element, which WPF bindings format with (by default they use en-US, whatever the thread).
    /// The Language default can be set once per process; later calls change the threads only.
    /// </summary>
    public static void Apply(CultureInfo culture)
    {
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        if (languageSet) return;
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        languageSet = true;
    }
}
