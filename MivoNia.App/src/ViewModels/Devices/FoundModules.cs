/*
 * Builds the rows of a module search table and turns the selected rows into a new site document.
 * Rows walks the scan hits in order and matches each one to a site module by serial number, or by
 * address when no serial was read. It then appends the site modules that no hit matched. Each row
 * keeps its existing module, profile and endpoint, so Compose can either clone the module or
 * create a new one and then apply the endpoint. A row without a profile can run an injected Fetch
 * delegate through FetchCommand, which is disabled while IsFetching is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MivoNia.Core;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Devices;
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
        // A row that cannot be checked never starts checked, whatever the caller passes.
        this.isChecked = canCheck && isChecked;
        IsFound = isFound;
        Existing = existing;
        Profile = profile;
        Endpoint = endpoint;
        // Input powers are in watts and are summed, then divided by 1000: inputs of 1500 W and
        // 2500 W give 4 kW. Without a profile the power is 0 and the text is a dash.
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

    /// <summary>
    /// FetchAsync completes at once when the owner has not assigned this delegate.
    /// </summary>
    internal Func<FoundModuleViewModel, Task>? Fetch { get; set; }
    /// <summary>
    /// Each change of IsFetching re-evaluates FetchCommand's CanExecute, so a fetch cannot start
    /// while one is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(FetchCommand))] private bool isFetching;
    [ObservableProperty] private string plateSerial = string.Empty;
    [ObservableProperty] private string fetchText = string.Empty;

    private bool CanRunFetch => !IsFetching;

    partial void OnIsCheckedChanged(bool value)
    {
        // Undoes a later attempt to check a row that cannot be checked, so the constructor's rule
        // still holds after UI bindings write to IsChecked. The reset raises this handler again
        // with false, and that call does nothing.
        if (value && !CanCheck)
            IsChecked = false;
    }

    [RelayCommand(CanExecute = nameof(CanRunFetch))]
    private Task FetchAsync() => Fetch?.Invoke(this) ?? Task.CompletedTask;
}

internal static class FoundModules
{
    internal static SiteDocument Compose(SiteDocument working, IReadOnlyList<FoundModuleViewModel> selected)
    {
        // The draft copies only the title from the working document. Its modules are built from
        // the checkable rows in selected, so a working module without a row there is left out.
        var draft = new SiteDocument { Title = working.Title };
        // Seeded with every working id, so a new id never collides with an existing module's id,
        // even one left out of the draft.
        var ids = working.Modules.Select(module => module.Id).ToList();
        foreach (var row in selected.Where(row => row.CanCheck))
        {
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
            // A cloned module keeps its id, which is already in ids, so only new ids are recorded.
            if (row.Existing is null)
                ids.Add(module.Id);
            if (row.Profile is not null)
                module.Profile = row.Profile.IdeText;
            // Only rows found by the search have an endpoint. Site modules the search did not find
            // keep their stored address.
            if (row.Endpoint is not null)
                ApplyEndpoint(module, row.Endpoint, row.Profile?.DeviceType.Ports);
            draft.Modules.Add(module);
        }
        return draft;
    }

    /// <summary>
    /// Строки таблицы поиска: ответившие адреса в порядке поиска (модуль, найденный по нескольким адресам, —
    /// один раз), затем модули состава, которых поиск не нашёл. Отметить можно модуль с принятым профилем и
    /// прочитанным заводским номером; занятый другой программой порт управления отметку снимает.
    /// </summary>
    internal static List<FoundModuleViewModel> Rows(SiteDocument working, IReadOnlySet<string> online, IReadOnlyList<ScanHit> hits,
        IReadOnlyList<ModuleProfile> profiles, Func<ScanHit, bool> busyElsewhere,
        IReadOnlyDictionary<string, (string Text, Tone Tone)>? notes, bool hasCloud)
    {
        var rows = new List<FoundModuleViewModel>();
        // Keyed by profile Ide and serial, so a module that answers at several addresses gets one
        // row. Hits without a serial are never deduplicated.
        var seen = new HashSet<(uint Ide, uint Serial)>();
        // Collects the site modules already shown as found, so the second loop lists only the
        // rest.
        var matched = new HashSet<SiteModule>();
        foreach (var hit in hits)
        {
            var probe = hit.Probe;
            (string Text, Tone Tone)? note = notes is not null && notes.TryGetValue(hit.Endpoint.Text, out var found) ? found : null;
            // A row without a profile can never be checked. Its tone is Danger when no Ide was
            // read and Warning when one was.
            if (probe.Profile is not { } profile)
            {
                // A module without an accepted profile can be completed from the cloud by its plate serial.
                var model = probe.Ide is { } unknown ? "проект " + ModuleIdentity.FormatIde(unknown) : "—";
                rows.Add(new FoundModuleViewModel("Модуль без профиля", "—", model, hit.Endpoint.Text,
                    note?.Text ?? probe.Error ?? "Модуль не опознан.", note?.Tone ?? (probe.Ide is null ? Tone.Danger : Tone.Warning),
                    false, false, true, null, null, hit.Endpoint)
                {
                    Ide = probe.Ide,
                    CanFetch = hasCloud && probe.Ide is not null,
                });
                continue;
            }

            var existing = probe.Serial is { } number
                ? working.Modules.FirstOrDefault(module => ModuleIdentity.SameSerial(module.Serial, number))
                : working.Modules.FirstOrDefault(module => Address(module, profile) == hit.Endpoint.Text);
            // Duplicates are skipped before matched is updated, and that update only matters for
            // the first hit of a module.
            if (probe.Serial is { } serial && !seen.Add((profile.Ide, serial))) continue;
            if (existing is not null) matched.Add(existing);

            // Uses the device type's serial formatter when there is one, otherwise the invariant
            // decimal form.
            var serialText = probe.Serial is { } read ? "№" + (profile.DeviceType.Serial?.Format(read) ?? read.ToString(System.Globalization.CultureInfo.InvariantCulture)) : "—";
            var busy = busyElsewhere(hit);
            // A note for this endpoint replaces the computed status. Otherwise the checks run in
            // this order: serial not read, port busy, already in the site, new.
            var (text, tone) = note
                ?? (probe.Serial is null ? (probe.Error ?? "Заводской номер не прочитан.", Tone.Warning)
                    : busy ? ("Порт управления занят другой программой — подключиться можно наблюдателем", Tone.Warning)
                    : existing is not null ? (online.Contains(existing.Id) ? "В составе, на связи" : $"В составе: «{existing.Name}»", Tone.Info)
                    : ("Новый модуль", Tone.Success));
            rows.Add(new FoundModuleViewModel(existing?.Name ?? profile.Name + " " + serialText, serialText, profile.Name, hit.Endpoint.Text,
                text, tone, probe.Serial is not null, !busy, true, existing, profile, hit.Endpoint));
        }

        foreach (var module in working.Modules.Where(module => !matched.Contains(module)))
        {
            // Modules on line were not searched (their addresses are taken by the program) and stay checked.
            var profile = ModuleIdentity.TryParseIde(module.Profile, out var ide) ? profiles.FirstOrDefault(item => item.Ide == ide) : null;
            var isOnline = online.Contains(module.Id);
            rows.Add(new FoundModuleViewModel(module.Name, "№" + module.Serial, ModelText(profile, module), Address(module, profile),
                isOnline ? "В составе, на связи" : "В составе, не найден поиском", isOnline ? Tone.Info : Tone.Warning,
                profile is not null, isOnline, false, module, profile, null));
        }
        return rows;
    }

    internal static void ApplyEndpoint(SiteModule module, ScanEndpoint endpoint, ModulePortsModel? ports)
    {
        module.Host = endpoint.Host;
        module.UnitId = endpoint.UnitId;
        // Without port information, a null Port means the default port, so the default is stored
        // as null. With port information, a hit on the control port leaves the ports unchanged,
        // and any other port is stored as SharedPort, or as null when it equals the profile's
        // shared port.
        if (ports is null)
            module.Port = endpoint.Port == DeviceNetworkSettings.DefaultPort ? null : endpoint.Port;
        else if (endpoint.Port != ports.Control.Port)
            module.SharedPort = endpoint.Port == ports.Shared.Port ? null : endpoint.Port;
    }

    internal static string Address(SiteModule module, ModuleProfile? profile)
    {
        var network = module.Network(profile?.DeviceType.Ports);
        // Prefers the shared port and uses unit id 1, so the text can be compared with a hit's
        // endpoint text.
        return new ScanEndpoint(network.Host, network.SharedPort ?? network.Port, 1).Text;
    }

    private static string ModelText(ModuleProfile? profile, SiteModule module) => profile?.Name ?? $"профиль {module.Profile} не принят";

    /// <summary>
    /// A JSON round trip with the configuration options gives a separate instance, so Compose can
    /// change it without changing the working document.
    /// </summary>
    private static SiteModule Clone(SiteModule module) => System.Text.Json.JsonSerializer.Deserialize<SiteModule>(
        System.Text.Json.JsonSerializer.Serialize(module, ConfigJson.WriteOptions),
        ConfigJson.ReadOptions)!;
}
