using MivoNia.Core.Site;
using MivoNia.Runtime;
using MivoNia.Runtime.Devices;
using MivoNia.Simulation;
using MivoNia.Tests.Site;

namespace MivoNia.Tests.Runtime;

/// <summary>
/// The runtime as the demo App joins it: the demo site's model and site, and the simulators'
/// in-memory network as the connector.
/// </summary>
internal sealed class DemoRuntime : IAsyncDisposable
{
    private DemoRuntime(SiteLoadResult loaded, DemoSite site, MivoNiaRuntime runtime)
    {
        Loaded = loaded;
        Site = site;
        Runtime = runtime;
    }

    public SiteLoadResult Loaded { get; }
    public DemoSite Site { get; }
    public MivoNiaRuntime Runtime { get; }
    public PlcSimulator Plc => Site.Simulators[0];
    public IDeviceLink Device => Runtime.Devices[0];

    public static SiteLoadResult Load() => SiteLoaderTests.Load(SiteLoaderTests.DemoRoot);

    /// <summary>
    /// Starts the simulator and the runtime and waits for the module's first usable data. Without
    /// arguments: the demo module, its demo.json and the system clock for both. With a
    /// <see cref="StepClock"/> both run in <see cref="Lockstep"/> on it: the simulators' own
    /// timers are left on a clock that never moves.
    /// </summary>
    public static async Task<DemoRuntime> StartAsync(Func<RuntimeOptions, RuntimeOptions>? adjust = null,
        DemoSettings? demoSettings = null, StepClock? clock = null, SiteLoadResult? site = null)
    {
        var loaded = site ?? Load();
        var demoSite = DemoSite.Start(loaded.Model, loaded.Site,
            demoSettings ?? DemoSettings.Read(Path.Combine(SiteLoaderTests.DemoRoot, "Settings")),
            clock is null ? null : new StepClock(clock.GetUtcNow()));
        var options = new RuntimeOptions { Site = loaded.Site, Connector = demoSite.Network, Clock = clock };
        var runtime = new MivoNiaRuntime(loaded.Model, adjust?.Invoke(options) ?? options);
        var demo = new DemoRuntime(loaded, demoSite, runtime);
        runtime.Start();
        await UntilAsync(() => demo.Device.State.CanUseData, "first poll");
        if (clock is not null) demo.lockstep = new Lockstep(demo, clock);
        return demo;
    }

    private Lockstep? lockstep;

    /// <summary>Polls the condition until it holds; fails the test after 30 s (for a slow machine) or <paramref name="timeout"/>.</summary>
    public static async Task UntilAsync(Func<bool> condition, string what, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) Assert.Fail("Timed out waiting for " + what + ".");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Runtime.DisposeAsync();
        if (lockstep is not null) await lockstep.DisposeAsync();
        await Site.DisposeAsync();
    }
}
