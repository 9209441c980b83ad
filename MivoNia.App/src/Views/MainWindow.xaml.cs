using MivoNia.App.ViewModels.Shell;
using System.Windows;
using System.Windows.Input;

namespace MivoNia.App.Views;

/// <summary>
/// Thin code-behind — just the chrome plumbing: relaying the window width to the
/// view-model (again whenever its scale changes), plus double-click on a feed row
/// opening it or on the latest entry opening that one.
/// </summary>
public partial class MainWindow {
    public MainWindow() {
        InitializeComponent();
        // Fires before a MainViewModel is attached too; the cast then yields null and the width is
        // simply not sent.
        SizeChanged += (_, _) => (DataContext as MainViewModel)?.UpdateWidth(ActualWidth);
        DataContextChanged += (_, _) => {
            if (DataContext is not MainViewModel vm) return;
            // The width has to be resent whenever Scale changes, not only on resize.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Scale)) vm.UpdateWidth(ActualWidth); };
            // Sends the current width at once, since no resize may follow the new DataContext.
            vm.UpdateWidth(ActualWidth);
        };
    }

    private void OnFeedDoubleClick(object sender, MouseButtonEventArgs e) {
        // Acts on the selected row; a double-click with nothing selected does nothing.
        if (DataContext is MainViewModel vm && FeedList.SelectedItem is FeedItem item)
            vm.OpenTargetCommand.Execute(item);
    }

    private void OnLatestDoubleClick(object sender, MouseButtonEventArgs e) {
        if (DataContext is MainViewModel vm && vm.Feed?.Latest is { } latest)
            vm.OpenTargetCommand.Execute(latest);
    }
}
