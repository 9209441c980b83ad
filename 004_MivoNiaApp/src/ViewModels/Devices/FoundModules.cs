using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MivoNia.Core;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Presentation.Workbench;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Loads;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MivoNia.App.ViewModels.Devices;

public sealed partial class FoundModuleViewModel : ObservableObject
{
    [ObservableProperty] private bool isChecked;

    internal FoundModuleViewModel(string name, string serialText, string modelText, string addressText, string statusText, Tone statusTone, bool canCheck, bool isChecked, bool isFound, SiteModule? existing, ModuleProfile? profile, ScanEndpoint? endpoint)
    {
        Name = name;
        SerialText = serialText;
        ModelText = modelText;
        AddressText = addressText;
        StatusText = statusText;
        StatusTone = statusTone;
        CanCheck = canCheck;
        this.isChecked = canCheck && isChecked;
        IsFound = isFound;
        Existing = existing;
        Profile = profile;
        Endpoint = endpoint;
        // Input powers are summed in watts and shown in kilowatts, e.g. 1500 W + 2500 W gives 4.
        PowerKw = profile is null ? 0 : profile.DeviceType.Inputs.Sum(input => input.CalculatedActivePowerW) / 1000d;
        PowerText = profile is null ? "—" : TextFormat.Number(PowerKw, 0) + " кВт";
    }

    public string Name { get; }
    public string SerialText { get; }

    public string ModelText { get; }
    public string PowerText { get; }
    public string AddressText { get; }
    public string StatusText { get; }
    public Tone StatusTone { get; }
    public bool CanCheck { get; }
    public bool IsFound { get; }
    public bool CanFetch { get; init; }
    internal uint? Ide { get; init; }
    internal SiteModule? Existing { get; }
    internal ModuleProfile? Profile { get; }
    internal ScanEndpoint? Endpoint { get; }
    internal double PowerKw { get; }

    internal Func<FoundModuleViewModel, Task>? Fetch { get; set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FetchCommand))] private bool isFetching;
    [ObservableProperty] private string plateSerial = string.Empty;
    [ObservableProperty] private string fetchText = string.Empty;

    private bool CanRunFetch => !IsFetching;

    /// <summary>
    /// Undoes any attempt to check a row that cannot be checked.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (value && !CanCheck)
            IsChecked = false;
    }

    /// <summary>
    /// Disabled while a fetch is running; with no Fetch set it completes at once.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunFetch))]
    private Task FetchAsync() => Fetch?.Invoke(this) ?? Task.CompletedTask;
}

internal static class FoundModules
{
    internal static SiteDocument Compose(SiteDocument working, IReadOnlyList<FoundModuleViewModel> selected)
    {
        var draft = new SiteDocument { Title = working.Title };
        // Seeded with every module id in the working document, selected or not, so a new id never
        // collides with one already in use.
        var ids = working.Modules.Select(module => module.Id).ToList();
        foreach (var row in selected.Where(row => row.CanCheck))
        {
            // Existing modules are copied so edits to the draft leave the working document
            // untouched.
            var module = row.Existing switch
            {
                not null => Clone(row.Existing),
                null => new SiteModule {
                    Id = GroupRules.UniqueId("m" + row.SerialText.TrimStart('№'), ids),
                    Name = GroupRules.UniqueName(row.Name, draft.Modules.Select(item => item.Name)),
                    Serial = row.SerialText.TrimStart('№'),
                    AutoConnect = true
                }
            };
            // Records the new id so a second row with the same serial gets a different one.
            if (row.Existing is null)
                ids.Add(module.Id);
            if (row.Profile is not null)
                module.Profile = row.Profile.IdeText;
            if (row.Endpoint is not null)
                ApplyEndpoint(module, row.Endpoint, row.Profile?.DeviceType.Ports);
            draft.Modules.Add(module);
        }
        return draft;
    }

    internal static void ApplyEndpoint(SiteModule module, ScanEndpoint endpoint, ModulePortsModel? ports)
    {
        module.Host = endpoint.Host;
        module.UnitId = endpoint.UnitId;
        // Without port data, 502 is stored as null; with it, a control-port endpoint writes no
        // port and the profile's shared port is stored as null.
        if (ports is null)
            module.Port = endpoint.Port == 502 ? null : endpoint.Port;
        else if (endpoint.Port != ports.Control.Port)
            module.SharedPort = endpoint.Port == ports.Shared.Port ? null : endpoint.Port;
    }

    internal static string Address(SiteModule module, ModuleProfile? profile)
    {
        var network = module.Network(profile?.DeviceType.Ports);
        // The shared port wins over the plain port; unit 1 is always shown.
        return new ScanEndpoint(network.Host, network.SharedPort ?? network.Port, 1).Text;
    }

    private static string ModelText(ModuleProfile? profile, SiteModule module) => profile?.Name ?? $"профиль {module.Profile} не принят";

    /// <summary>
    /// Deep copy through the configuration JSON options; members those options skip are not copied.
    /// </summary>
    private static SiteModule Clone(SiteModule module) => System.Text.Json.JsonSerializer.Deserialize<SiteModule>(
        System.Text.Json.JsonSerializer.Serialize(module, ConfigJson.WriteOptions),
        ConfigJson.ReadOptions)!;
}
