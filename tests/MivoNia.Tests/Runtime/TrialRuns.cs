using MivoNia.Core.Site;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;
using MivoNia.Simulation;
using MivoNia.Tests.Site;

namespace MivoNia.Tests.Runtime;

/// <summary>
/// Trial runs through the runtime on the demo module's simulator, in <see cref="Lockstep"/> on a
/// <see cref="StepClock"/> so a program's minutes pass in seconds. Other tests take their .lqtest
/// files from here; a test class that runs them joins <see cref="Collection"/>, which runs alone.
/// </summary>
internal static class TrialRuns
{
    public const string Collection = "Trial runs";

    /// <summary>The demo module fed by a simulated G3 diesel generator of 200 kW.</summary>
    public static DemoSettings GensetDemo => new() { Sources = [new DemoSource { Module = "m250017", Kind = "G3", PowerKw = 200, VoltageV = 400 }] };

    /// <summary>
    /// An App demo module (demo/<paramref name="id"/>) with its demo.json: nm25p is the 25 kW DC module (a 24 V DC input
    /// and a Щ01П meter) on the simulator's lead-acid battery model of 12 A·h; nm250-aero is nm250 on the simulator's
    /// 115/200 V, 400 Hz aerodrome source.
    /// </summary>
    public static (SiteLoadResult Site, DemoSettings Demo) Module(string id)
    {
        var root = Path.Combine(AppContext.BaseDirectory, "demo", id);
        return (SiteLoaderTests.Load(root), DemoSettings.Read(Path.Combine(root, "Settings")));
    }

    /// <summary>Starts the runtime with trials in <paramref name="folder"/>, in lock step from now on.</summary>
    public static Task<DemoRuntime> StartAsync(string folder, DemoSettings demo, SiteLoadResult? site = null) => DemoRuntime.StartAsync(
        options => options with { Trials = new TrialOptions(Path.Combine(folder, "Испытания")) }, demo, new StepClock(DateTimeOffset.Now), site);

    /// <summary>П3 (ГОСТ ISO 8528-5, G2) on the demo genset: the request as the App's start dialog fills it.</summary>
    public static TrialRequest GensetRequest(DemoRuntime demo) => new()
    {
        GroupId = Assert.Single(demo.Runtime.Groups.Groups).Id,
        Passport = new GensetPassport { Kind = TrialObjectKind.Genset, Name = "ДГУ-200", RatedPowerKw = 200, RatedVoltageV = 400, Drive = DriveKind.Diesel },
        Program = BuiltInPrograms.Find("p3")!,
        Norms = BuiltInNorms.Find("iso8528-5-g2")!,
        FanSupply = FanSupply.SeparateNetwork,
    };

    /// <summary>Б1 (control discharge) of a 12-cell lead-acid battery of 10 A·h in the 0.1 h mode (100 A) down to 1.75 V a cell.</summary>
    public static TrialRequest DischargeRequest(DemoRuntime demo) => new()
    {
        GroupId = Assert.Single(demo.Runtime.Groups.Groups).Id,
        Passport = new GensetPassport
        {
            Kind = TrialObjectKind.Battery, Name = "АБ 12 × 2 В", BatteryKind = BatteryKind.LeadAcidVented, CellCount = 12, CellVoltageV = 2,
            RatedCapacityAh = 10, DischargeMode = DischargeMode.ConstantCurrent, DischargeHours = 0.1, EndCellVoltageV = 1.75,
        },
        Program = BuiltInPrograms.Find(BuiltInPrograms.BatteryDischargeId)!,
        Norms = BuiltInNorms.Find("battery-service")!,
        FanSupply = FanSupply.SeparateNetwork,
        ChargerDisconnected = true,
        BatteryTemperatureC = 20,
    };

    /// <summary>Checks and starts the request; fails the test on a blocking issue.</summary>
    public static TrialRun Start(DemoRuntime demo, TrialRequest request)
    {
        var trials = demo.Runtime.Trials!;
        var check = trials.Check(request);
        Assert.True(check.CanStart, string.Join(Environment.NewLine, check.Errors));
        return trials.Start(request);
    }

    /// <summary>Waits for the run to finish: three minutes of real time at most, for a slow machine.</summary>
    public static async Task FinishAsync(TrialRun run) => await run.Completion.WaitAsync(TimeSpan.FromMinutes(3));

    /// <summary>Runs Б1 on the simulated battery to its end voltage, enters the end inspection as the operator does and returns the finished .lqtest file.</summary>
    public static async Task<string> RunDischargeAsync(string folder)
    {
        var (site, battery) = Module("nm25p");
        await using var demo = await StartAsync(folder, battery, site);
        var run = Start(demo, DischargeRequest(demo));
        await DemoRuntime.UntilAsync(() => run.WaitingBatteryEnd || run.Completion.IsCompleted, "the end of the discharge", TimeSpan.FromMinutes(3));
        run.SetBatteryEnd(21, [.. Enumerable.Repeat<double?>(1.76, 12)]);
        run.FinishBatteryEnd();
        await FinishAsync(run);
        return run.FilePath!;
    }

    /// <summary>Runs П3 on the demo genset to its end; returns the finished .lqtest file.</summary>
    public static async Task<string> RunGensetAsync(string folder)
    {
        await using var demo = await StartAsync(folder, GensetDemo);
        var run = Start(demo, GensetRequest(demo));
        await FinishAsync(run);
        return run.FilePath!;
    }
}

/// <summary>The .lqtest files of one П3 run on the simulated genset and one Б1 run on the simulated battery, each run once for the collection.</summary>
public sealed class TrialRunFiles : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("mivo-runs-").FullName;
    private readonly Lazy<Task<string>> genset, discharge;

    public TrialRunFiles()
    {
        genset = new(() => TrialRuns.RunGensetAsync(Path.Combine(folder, "genset")));
        discharge = new(() => TrialRuns.RunDischargeAsync(Path.Combine(folder, "battery")));
    }

    public Task<string> Genset => genset.Value;

    public Task<string> Discharge => discharge.Value;

    public void Dispose() => Directory.Delete(folder, true);
}

[CollectionDefinition(TrialRuns.Collection, DisableParallelization = true)]
public sealed class TrialRunCollection : ICollectionFixture<TrialRunFiles>;
