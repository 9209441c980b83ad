using MivoNia.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MivoNia.App.Demo;

/// <summary>
/// The launcher of the demo copy (DESIGN.md §12): the single window of a built binary, which offers the catalog of the
/// modules embedded in this very binary instead of a module. There is no arbitrary folder picker, like in the analyzer,
/// but it is not needed either — the modules and the way to the data copy are fixed by the build.
/// </summary>
internal partial class DemoPickerWindow : Window
{
    public DemoPickerWindow(IReadOnlyList<DemoModule> modules)
    {
        InitializeComponent();
        ModuleList.ItemsSource = modules;
        // Initial focus — the module list instead of the title bar.
        Loaded += (_, _) => MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    public DemoModule? Selected { get; private set; }

    /// <summary>
    /// This is public so the snapshot run can choose a module without a click.
    /// </summary>
    public void Pick(DemoModule module)
    {
        Selected = module;
        Close();
    }

    private void OnPick(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the catalog item from the template.
        if (sender is FrameworkElement { DataContext: DemoModule module }) Pick(module);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape closes the window with Selected still null, which the caller treats as a cancel.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter
            && Keyboard.FocusedElement is FrameworkElement { DataContext: DemoModule module })
        {
            Pick(module);
            e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }
}
