/*
 * Keeps one DeviceViewModel per runtime device plus the composition page, and exposes through Page
 * whichever of the two is shown. Selecting a device closes the composition and writes its id into
 * the settings store. Opening the composition reloads it and clears the selection, so at most one
 * of the two is active. Tick refreshes every device on each call and refreshes the composition
 * only on slow ticks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Runtime;
using MivoNia.App.Services;

namespace MivoNia.App.ViewModels.Devices;

public sealed partial class DevicesSectionViewModel : ObservableObject
{
    private readonly UiSettingsStore store;

    public DevicesSectionViewModel(MivoNiaRuntime runtime, DialogService dialogs, UiSettingsStore store, CompositionViewModel composition)
    {
        this.store = store;
        Composition = composition;
        Devices = new ObservableCollection<DeviceViewModel>(runtime.Devices.Select(device => new DeviceViewModel(device, runtime, dialogs, store, composition)));
        // Restores the saved device by a case-insensitive id match and falls back to the first
        // device; with no devices the selection stays null.
        SelectedDevice = Devices.FirstOrDefault(device => device.Id.Equals(store.Settings.SelectedDevice, StringComparison.OrdinalIgnoreCase)) ?? Devices.FirstOrDefault();
        // With no devices to show, the composition becomes the page instead.
        if (Devices.Count == 0) IsCompositionOpen = true;
    }

    public ObservableCollection<DeviceViewModel> Devices { get; }
    public CompositionViewModel Composition { get; }

    [ObservableProperty] private DeviceViewModel? selectedDevice;
    [ObservableProperty] private bool isCompositionOpen;

    public object? Page => IsCompositionOpen ? Composition : SelectedDevice;

    [RelayCommand]
    private void ShowComposition() => IsCompositionOpen = true;

    public void Tick(bool visible, bool slow)
    {
        // Each device refreshes on every tick, but the flag is true only for the selected device
        // on a slow tick while visible.
        foreach (var device in Devices) device.Refresh(visible && slow && device == SelectedDevice);
        if (slow) Composition.Refresh();
    }

    public void Select(string deviceId)
    {
        var device = Devices.FirstOrDefault(item => item.Id.Equals(deviceId, StringComparison.OrdinalIgnoreCase));
        // An unknown id leaves the current selection as it is.
        if (device is not null) SelectedDevice = device;
    }

    partial void OnSelectedDeviceChanged(DeviceViewModel? value)
    {
        if (value is not null)
        {
            store.Settings.SelectedDevice = value.Id;
            // This runs only for a non-null device, and opening the composition sets the selection
            // to null, so the two handlers do not trigger each other again.
            IsCompositionOpen = false;
        }

        // Page is computed from both properties, so each change handler has to announce it.
        OnPropertyChanged(nameof(Page));
    }

    partial void OnIsCompositionOpenChanged(bool value)
    {
        if (value)
        {
            Composition.Reload();
            SelectedDevice = null;
        }

        OnPropertyChanged(nameof(Page));
    }
}
