using System.Text.Json;
using MivoNia.Core.Codes;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;
using MivoNia.Simulation;

namespace MivoNia.Tests.Runtime;

public class RuntimeTests
{
    [Fact]
    public async Task ModuleConnectsAndItsStateShowsTheSimulatorsValues()
    {
        await using var demo = await DemoRuntime.StartAsync();

        var state = demo.Device.State;
        // The first session is number 1.
        Assert.Equal((ConnectionRole.Control, "localhost:502", 1L), (state.Role, state.Endpoint, state.Session));
        Assert.Null(state.Identity);
        var sec1 = state.Data!.Meters[0].Sec1;
        Assert.InRange(sec1[Quantity.Uab]!.Value, 390, 410);
        Assert.InRange(sec1[Quantity.F]!.Value, 50.5, 52);
        // The polled step states equal the simulated PLC's.
        Assert.Equal(demo.Plc.GetState().Inputs[0].States, state.Data.Inputs[0].Steps.Select(step => step.State));
        // The session's first heartbeat keeps the simulated PLC from counting the program lost.
        await DemoRuntime.UntilAsync(() => demo.Plc.GetState().LastHeartbeat is not null, "heartbeat");
        Assert.False(demo.Plc.GetState().HeartbeatLost);
        Assert.Contains(demo.Runtime.Journal.Recent(20), entry => entry.Text == "Связь установлена: localhost:502.");
    }

    [Fact]
    public async Task ACutLinkEndsTheSessionAndAModuleWithAnotherSerialIsRefused()
    {
        await using var demo = await DemoRuntime.StartAsync();
        var device = demo.Device;

        demo.Plc.LinkEnabled = false;
        // Either state is accepted, depending on whether the retry wait has begun.
        await DemoRuntime.UntilAsync(() => device.State.Connection is ConnectionState.Error or ConnectionState.Waiting, "link lost");
        Assert.Contains(demo.Runtime.Journal.Recent(20), entry => entry.Level == JournalLevel.Alarm && entry.Text.StartsWith("Связь потеряна"));
        // The lost link raises exactly one alarm issue.
        await DemoRuntime.UntilAsync(() => demo.Runtime.Alarms.State.Issues.Count == 1, "alarm issue");

        // Another module answers on the address: it is connected to but never polled.
        demo.Plc.SetIdentity(device.Device.Type.Ide, 250018);
        demo.Plc.LinkEnabled = true;
        await DemoRuntime.UntilAsync(() => device.State.Identity is not null, "identity check");
        Assert.Equal((IdentityProblem.WrongSerial, 250018u), (device.State.Identity!.Problem, device.State.Identity.Serial));
        // Data stays null because the foreign module is never polled.
        Assert.Null(device.State.Data);
        Assert.Contains(demo.Runtime.Journal.Recent(20), entry => entry.Level == JournalLevel.Alarm && entry.Text.StartsWith("Чужой модуль"));

        demo.Plc.SetIdentity(device.Device.Type.Ide, 250017);
        // RetryNow skips the wait before the next attempt.
        device.RetryNow();
        await DemoRuntime.UntilAsync(() => device.State.CanUseData, "reconnected");
        // Session 2: the connection to the foreign module took no session number.
        Assert.Equal(2, device.State.Session);
        Assert.Equal(1, device.FailedAttempts);
    }

    [Fact]
    public async Task GroupSetpointInKilowattsSwitchesStepsAndMeasuredPowerFollows()
    {
        await using var demo = await DemoRuntime.StartAsync();
        var group = Assert.Single(demo.Runtime.Groups.Groups);

        var result = await group.ApplySetpointAsync(150);

        // The setpoint is in kW and the result in W; the steps can make exactly 150 kW, so the
        // selected power equals the requested one.
        Assert.Equal((150_000L, 150_000L), (result.RequestedW, result.SelectedW));
        // Sums the nominals, in W, of the steps polled on.
        long On() => demo.Device.State.Data!.Inputs[0].Steps.Select((step, index) => (step, index))
            .Where(item => item.step.IsOn).Sum(item => demo.Device.Device.Type.Inputs[0].StepNominals[item.index]);
        await DemoRuntime.UntilAsync(() => On() == 150_000, "the setpoint's steps polled");

        // The operator's toggle replaces the group's mask: a second one right after goes through,
        // though the steps now differ from that mask.
        var input = demo.Runtime.Inputs[0];
        // The first step that is off, so the toggle switches it on.
        var off = input.Data!.Steps.ToList().FindIndex(step => !step.IsOn);
        await input.ToggleStepAsync(off);
        await DemoRuntime.UntilAsync(() => input.Data?.Steps[off].IsOn == true, "the toggled step polled on");
        await input.ToggleStepAsync(off);
        // After two toggles the steps are back at the setpoint's 150 kW.
        await DemoRuntime.UntilAsync(() => input.Data?.Steps[off].IsOn == false && On() == 150_000, "the step polled off again");
        // Measured P in kW, within 10 of the setpoint.
        await DemoRuntime.UntilAsync(() => group.Measurement.Compute().Sec1.P is > 140 and < 160, "measured power");
    }

    [Fact]
    public async Task OneStepTogglesOnAnInputAndTheJournalRecordsTheOperator()
    {
        await using var demo = await DemoRuntime.StartAsync();
        var input = demo.Runtime.Inputs[0];

        await input.ToggleStepAsync(3);

        // Index 3 is the fourth step.
        await DemoRuntime.UntilAsync(() => demo.Plc.GetState().Inputs[0].States[3] == StepState.On, "step 4 on");
        await DemoRuntime.UntilAsync(() => input.Data?.Steps[3].IsOn == true, "step 4 polled on");
        // Only the toggled step is on.
        Assert.Equal(1, input.Data!.OnCount);
        // The toggle is the only operator action in the journal.
        var action = Assert.Single(demo.Runtime.Journal.Recent(50), entry => entry.Level == JournalLevel.Action);
        Assert.NotNull(action.Subject);
        Assert.StartsWith("Оператор:", action.Text);
    }

    [Fact]
    public async Task ApparatusCommandSwitchesTheBreaker()
    {
        await using var demo = await DemoRuntime.StartAsync();
        var breaker = demo.Runtime.Apparatus.Single(item => item.Apparatus.View == ApparatusView.Breaker);
        Assert.Null(breaker.CommandBlock);
        var command = breaker.AvailableCommand!.Value;
        var closed = demo.Plc.GetState().Apparatus[breaker.Apparatus.Index].Closed;

        await breaker.SendCommandAsync(command);

        await DemoRuntime.UntilAsync(() => demo.Plc.GetState().Apparatus[breaker.Apparatus.Index].Closed != closed, "breaker switched");
        // Once the breaker has switched, the offered command changes.
        await DemoRuntime.UntilAsync(() => breaker.Data?.AvailableCommand is { } next && next != command, "new state polled");
    }

    [Fact]
    public async Task AlarmRaisedByTheSimulatorShowsInTheMonitorAndResets()
    {
        await using var demo = await DemoRuntime.StartAsync();
        var alarms = demo.Runtime.Alarms;

        demo.Plc.SetAlarmCondition(0, 0, true);
        await DemoRuntime.UntilAsync(() => alarms.State.Count == 1, "alarm shown");
        Assert.Equal("Перегрев ступеней нагрузки", alarms.State.Alarms[0].Text);
        // The condition is gone but the PLC keeps the alarm latched until a reset.
        demo.Plc.SetAlarmCondition(0, 0, false);
        // Several polls pass, and the alarm must still show.
        await Task.Delay(500);
        Assert.Equal(1, alarms.State.Count);

        Assert.Equal("Команда сброса аварий отправлена (1 из 1).", await alarms.ResetAsync());
        await DemoRuntime.UntilAsync(() => alarms.State.Count == 0, "alarm reset");
        Assert.Contains(demo.Runtime.Journal.Recent(50), entry => entry.Text.StartsWith("Авария снята"));
    }

    [Fact]
    public async Task ServiceParameterWriteIsRefusedWithoutTheServicePassword()
    {
        await using var demo = await DemoRuntime.StartAsync();
        var parameters = Assert.Single(demo.Runtime.Parameters);
        var service = parameters.Parameters.First(parameter => parameter.Service);
        var index = parameters.Parameters.ToList().IndexOf(service);
        var before = demo.Plc.ParameterValue(index);

        var refused = await Assert.ThrowsAsync<ControlBlockedException>(() => parameters.WriteAsync(service, 12.5));
        Assert.Contains("сервисный параметр", refused.Message);
        // The wrong password leaves the service parameters locked, so the next write is refused
        // too.
        Assert.Equal("Неверный пароль.", await parameters.Service.OpenAsync("service"));
        await Assert.ThrowsAsync<ControlBlockedException>(() => parameters.WriteAsync(service, 12.5));

        // An ordinary parameter of the same device is written at once.
        var plain = parameters.Parameters.Last(parameter => !parameter.Service && parameter.Writable);
        await parameters.WriteAsync(plain, 7);
        var plainIndex = parameters.Parameters.ToList().IndexOf(plain);
        await DemoRuntime.UntilAsync(() => demo.Plc.ParameterValue(plainIndex) == 7, "parameter written");
        // The refused writes left the service parameter unchanged.
        Assert.Equal(before, demo.Plc.ParameterValue(index));
    }

    [Fact]
    public async Task ModuleScannerFindsTheSimulatedModuleOnALoopbackEndpoint()
    {
        var device = Assert.Single(DemoRuntime.Load().Model.Devices);
        var network = new ModbusMemoryNetwork();
        await using var plc = new PlcSimulator(device, new SimulationOptions());
        plc.Listen(network, ModuleScanner.DefaultPort, ModuleScanner.DefaultUnitId, "127.0.0.1");
        Assert.True(ModuleScanner.TryParseRanges("127.0.0.1-3", out var addresses, out _));

        var hits = await ModuleScanner.ScanAsync(
            [.. addresses.Select(address => new ScanEndpoint(address.ToString(), ModuleScanner.DefaultPort))],
            [device.Profile], connector: network);

        var hit = Assert.Single(hits);
        Assert.Equal("127.0.0.1", hit.Endpoint.Host);
        Assert.Same(device.Profile, hit.Probe.Profile);
        Assert.True(ModuleIdentity.SameSerial(device.Serial, hit.Probe.Serial!.Value));
    }

    [Fact]
    public async Task SavedCompositionKeepsNetworkChangesMadeMeanwhileAndInstallsTheComplexGroup()
    {
        var folder = Directory.CreateTempSubdirectory("mivonia-runtime-").FullName;
        try
        {
            var siteFile = Path.Combine(folder, "site.json");
            var groupsFile = Path.Combine(folder, "groups.json");
            await using var demo = await DemoRuntime.StartAsync(options => options with { SiteFile = siteFile, GroupsFile = groupsFile });
            var runtime = demo.Runtime;
            // The editor takes its copies, then the device panel changes the poll interval.
            var baseline = JsonStore.Read<SiteDocument>(siteFile) ?? Clone(demo.Loaded.Site);
            var working = Clone(baseline);
            working.Title = "Стенд 2";
            var settings = demo.Device.Settings;
            settings.PollIntervalMs = 500;
            // This change comes after the editor took its copies.
            runtime.UpdateNetworkSettings(demo.Device, settings);

            runtime.SaveComposition(working, baseline, [], new SystemModel("", []), ComplexRules.Build(runtime.Model, out _));

            var saved = JsonStore.Read<SiteDocument>(siteFile)!;
            Assert.Equal("Стенд 2", saved.Title);
            // The poll interval set meanwhile survives, though the working copy still held the old
            // value.
            Assert.Equal(500, saved.Modules[0].Network(demo.Device.Device.Type.Ports).PollIntervalMs);
            var groups = JsonStore.Read<GroupsDocument>(groupsFile)!;
            // Saving installs the complex profile as the active one, next to the existing one.
            Assert.Equal(ComplexRules.ProfileId, groups.ActiveProfile);
            Assert.Equal(2, groups.Profiles.Count);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }

        // A JSON round trip gives a deep copy, so the edits never touch the runtime's own
        // document.
        static SiteDocument Clone(SiteDocument site) =>
            JsonSerializer.Deserialize<SiteDocument>(JsonSerializer.Serialize(site, ConfigJson.WriteOptions), ConfigJson.ReadOptions)!;
    }
}
