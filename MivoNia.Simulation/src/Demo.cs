using System.Text.Json;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Modbus;

namespace MivoNia.Simulation;

/// <summary>A source feeding a module's inputs in the demo.</summary>
public sealed class DemoSource
{
    /// <summary>Module id.</summary>
    public string Module { get; set; } = string.Empty;

    /// <summary>Source profile name: <see cref="SourceProfile"/> (grid, generator) or <see cref="DcSourceProfile"/> (regulated, battery).</summary>
    public string Kind { get; set; } = "grid";

    /// <summary>Rated power of the generator, kW.</summary>
    public double? PowerKw { get; set; }

    /// <summary>Nominal voltage, V (AC or DC).</summary>
    public double? VoltageV { get; set; }

    /// <summary>Rated current of a DC source, A.</summary>
    public double? CurrentA { get; set; }

    /// <summary>Capacity of a lead-acid battery, Ah.</summary>
    public double? CapacityAh { get; set; }

    /// <summary>Power of an external consumer on each automatic input, kW.</summary>
    public double? ExternalKw { get; set; }
}

/// <summary>Demo settings: <c>demo.json</c> in the settings folder.</summary>
public sealed class DemoSettings
{
    public const string FileName = "demo.json";
    /// <summary>
    /// Property names in demo.json match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Title of the demo.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Model file.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>Demo description: what to do and what to expect.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Sort order of the demo.</summary>
    public int Order { get; set; }

    /// <summary>Sources.</summary>
    public List<DemoSource> Sources { get; set; } = [];

    /// <summary>Source for a module; no record - no powered input.</summary>
    public DemoSource? Find(string module) =>
        Sources.FirstOrDefault(source => string.Equals(source.Module, module, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads <c>demo.json</c> from the settings folder; without a result - empty settings.</summary>
    public static DemoSettings Read(string settingsDirectory) =>
        JsonStore.Read<DemoSettings>(Path.Combine(settingsDirectory, FileName)) ?? new();

    /// <summary>Parses <c>demo.json</c> from the stream.</summary>
    public static DemoSettings Parse(Stream stream) =>
        JsonSerializer.Deserialize<DemoSettings>(stream, JsonOptions) ?? new();
}

/// <summary>The demo site: a controller simulator for each device of the model on an in-memory Modbus network.</summary>
public sealed class DemoSite : IAsyncDisposable
{
    private DemoSite(ModbusMemoryNetwork network, IReadOnlyList<PlcSimulator> simulators)
    {
        Network = network;
        Simulators = simulators;
    }

    public ModbusMemoryNetwork Network { get; }
    public IReadOnlyList<PlcSimulator> Simulators { get; }

    /// <summary>Starts a simulator for each device of the model on its site port.</summary>
    public static DemoSite Start(SystemModel model, SiteDocument site, DemoSettings settings, TimeProvider? clock = null)
    {
        // One in-memory network is shared by all simulators; each listens on its own port and unit
        // id.
        var network = new ModbusMemoryNetwork();
        var simulators = new List<PlcSimulator>();
        foreach (var device in model.Devices)
        {
            // A device absent from the site still starts, on port 502 (the standard Modbus TCP
            // port), unit id 1 and no host.
            var module = site.Find(device.Id);
            var source = settings.Find(device.Id);
            // Without a source record the options carry the default AC profile and no DC source.
            var plc = new PlcSimulator(device, Options(source));
            // Null for DC profiles and missing records: only AC sources get a generator.
            var generator = Generator(source);
            if (generator != null) plc.SetSource(generator);
            // The external consumer goes only to inputs whose Auto is set.
            if (source?.ExternalKw is { } consumption)
                for (var input = 0; input < device.Type.Inputs.Count; input++)
                    if (device.Type.Inputs[input].Auto != null) plc.SetExternalLoad(input, consumption);

            var host = module?.Host;
            // Ports and unit id left null in the site follow the profile, as the runtime reads them.
            var ports = module?.Network(device.Type.Ports);
            plc.Listen(network, ports?.Port ?? DeviceNetworkSettings.DefaultPort, (byte)(ports?.UnitId ?? 1), host);
            // Devices with ports also listen on the module's shared port.
            if (device.Type.Ports != null && ports?.SharedPort is { } sharedPort)
                plc.ListenShared(network, sharedPort, host);
            plc.StartTimer(SimulationOptions.DefaultStepInterval, clock);
            simulators.Add(plc);
        }

        return new DemoSite(network, simulators);
    }

    private static SimulationOptions Options(DemoSource? source) => new()
    {
        SourceProfile = AcProfile(source) ?? default,
        DcSource = DcSource(source),
        StepPowerSpread = 0.02,
    };

    /// <summary>The DC source settings; <c>null</c> when the profile is not a DC one.</summary>
    private static DcSourceSettings? DcSource(DemoSource? source)
    {
        // Kind parses case-insensitively. Enum.TryParse also accepts numeric text, so a number
        // parses as both an AC and a DC profile.
        if (source == null || !Enum.TryParse(source.Kind, true, out DcSourceProfile profile)) return null;

        // Battery keeps the 24 V setpoint from For, so VoltageV does not reach it.
        var settings = DcSourceSettings.For(profile, source.VoltageV ?? 28.5, source.CurrentA ?? 400);

        // with copies the preset and changes only the capacity.
        return source.CapacityAh is { } capacity ? settings with { CapacityAh = capacity } : settings;
    }

    private static SourceProfile? AcProfile(DemoSource? source) =>
        source != null && Enum.TryParse(source.Kind, true, out SourceProfile profile) ? profile : (SourceProfile?)null;

    /// <summary>The generator settings; <c>null</c> - no powered input, or a DC profile.</summary>
    private static GeneratorSettings? Generator(DemoSource? source)
    {
        // The pattern also proves source non-null for the next line.
        if (AcProfile(source) is not { } profile) return null;

        // 500 kW when PowerKw is missing. VoltageV is passed on even when null.
        return GeneratorSettings.For(profile, source.PowerKw ?? 500, source.VoltageV);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposed one by one in start order; an exception stops the rest.
        foreach (var simulator in Simulators) await simulator.DisposeAsync().ConfigureAwait(false);
    }
}
