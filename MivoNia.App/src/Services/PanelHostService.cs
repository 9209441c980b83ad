/*
 * Moves panels between the main layout and separate top-level PanelWindows keyed by panel Key, and
 * keeps window geometry in the store's settings. PanelPlacements holds each panel's last geometry,
 * written whenever its window closes. DetachedPanels lists only the panels still detached at
 * shutdown, and Restore reopens those. After SaveAndCloseAll sets shuttingDown, closing windows no
 * longer marks panels attached.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.Views;
namespace MivoNia.App.Services;
// Свободные панели: открепление в отдельные окна и их геометрия между запусками.
public sealed class PanelHostService(UiSettingsStore store)
{
    /// <summary>
    /// At most one window per key; keys are compared ordinally, so they are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, PanelWindow> windows = new(StringComparer.Ordinal);
    private bool shuttingDown;
    public void Register(PanelViewModel panel)
    {
        // Команды открепления и возврата назначаются самой панели.
        panel.DetachCommand = new RelayCommand(() => Detach(panel));
        panel.AttachCommand = new RelayCommand(() => Attach(panel));
        // If a window is already open for this key, it is rebound to this panel instance.
        if (windows.TryGetValue(panel.Key, out var window))
        {
            window.DataContext = new PanelWindowViewModel(panel);
            panel.IsDetached = true;
        }
    }
    public void Detach(PanelViewModel panel, WindowPlacement? placement = null)
    {
        // Detaching a panel that is already detached just brings its window forward.
        if (windows.TryGetValue(panel.Key, out var existing)) { existing.Activate(); return; }
        placement ??= store.Settings.PanelPlacements.GetValueOrDefault(panel.Key);
        // A window opened from a saved placement, as on Restore, is shown without taking focus.
        var window = new PanelWindow
        {
            DataContext = new PanelWindowViewModel(panel),
            Owner = null,
            ShowActivated = placement is null
        };
        // Saved geometry is used only if it still lands on a screen; otherwise the window opens
        // centered.
        if (placement is not null && IsVisibleOnScreens(placement))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = placement.Left;
            window.Top = placement.Top;
            window.Width = placement.Width;
            window.Height = placement.Height;
        }
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Geometry is captured in Closing, while the window still has its bounds, and this happens
        // for every close.
        window.Closing += (_, _) =>
        {
            var current = Capture(window);
            if (current is not null) store.Settings.PanelPlacements[panel.Key] = current;
        };
        window.Closed += (_, _) =>
        {
            windows.Remove(panel.Key);
            // During shutdown the panel stays marked detached, so the saved state matches what was
            // open.
            if (!shuttingDown && window.DataContext is PanelWindowViewModel model) model.Panel.IsDetached = false;
        };
        windows[panel.Key] = window;
        panel.IsDetached = true;
        window.Show();
        // Maximizing after Show keeps the bounds set above as the restore size.
        if (placement?.Maximized == true) window.WindowState = WindowState.Maximized;
    }
    public void Attach(PanelViewModel panel)
    {
        // Closing runs the Closed handler, which also clears IsDetached; the next line covers a
        // panel that has no window.
        if (windows.TryGetValue(panel.Key, out var window)) window.Close();
        panel.IsDetached = false;
    }
    public void Restore(IEnumerable<PanelViewModel> panels)
    {
        foreach (var panel in panels)
        {
            if (store.Settings.DetachedPanels.TryGetValue(panel.Key, out var placement)
                && IsVisibleOnScreens(placement))
                Detach(panel, placement);
        }
    }
    public void SaveAndCloseAll()
    {
        // A repeated call (the restart handler, then ShutdownAsync) keeps what the first one saved.
        if (shuttingDown) return;
        shuttingDown = true;
        // DetachedPanels is rebuilt from scratch, so panels attached before shutdown drop out.
        store.Settings.DetachedPanels.Clear();
        // ToArray is needed because Close fires Closed, which removes entries from windows during
        // the loop.
        foreach (var (key, window) in windows.ToArray())
        {
            // When the live window gives no usable bounds, the last stored placement is kept.
            var current = Capture(window)
                ?? store.Settings.PanelPlacements.GetValueOrDefault(key);
            if (current is not null) store.Settings.DetachedPanels[key] = current;
            window.Close();
        }
    }
    public static WindowPlacement? Capture(Window window)
    {
        // For a maximized or minimized window, RestoreBounds supplies the normal-state geometry.
        var bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        if (bounds.IsEmpty) return null;
        var placement = new WindowPlacement
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = window.WindowState == WindowState.Maximized
        };
        return placement.IsValid() ? placement : null;
    }
    public static bool IsVisibleOnScreens(WindowPlacement placement)
    {
        var centerX = placement.Left + placement.Width / 2;
        // Checks a point 40 px below the top (or half the height if less) against the virtual
        // screen. Example: Left 100, Width 800, Top 50, Height 600 gives centerX 500 and titleY
        // 90.
        var titleY = placement.Top + Math.Min(placement.Height / 2, 40);
        return placement.Width > 100 && placement.Height > 80
            && centerX >= SystemParameters.VirtualScreenLeft
            && centerX <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && titleY >= SystemParameters.VirtualScreenTop
            && titleY <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
    }
}
