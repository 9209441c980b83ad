using System.Windows;

namespace MivoNia.App.Views;

/// <summary>
/// Hosts a single page outside the main shell.
/// </summary>
public partial class PanelWindow : Window {
    /// <summary>
    /// The XAML declares no content of its own.
    /// </summary>
    public PanelWindow() => InitializeComponent();
}
