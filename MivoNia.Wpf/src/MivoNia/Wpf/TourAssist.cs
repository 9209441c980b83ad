using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MivoNia.Wpf;

/// <summary>
/// Метки элементов для обучающего тура: представление ставит <c>TourAssist.Key="nav"</c>,
/// тур находит элемент по метке.
/// </summary>
public static class TourAssist
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(TourAssist), new PropertyMetadata(null));

    public static string? GetKey(DependencyObject element) => (string?)element.GetValue(KeyProperty);
    public static void SetKey(DependencyObject element, string? value) => element.SetValue(KeyProperty, value);

    /// <summary>
    /// Depth-first search of the visual tree under root, root included; the first element with the
    /// key wins. Elements outside the visual tree (a closed popup, an unselected tab) are not found.
    /// </summary>
    public static FrameworkElement? Find(DependencyObject root, string key)
    {
        if (root is FrameworkElement element && GetKey(element) == key) return element;
        if (root is not (Visual or Visual3D)) return null;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            if (Find(VisualTreeHelper.GetChild(root, index), key) is { } found) return found;
        return null;
    }
}
