using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Core.Site;
using MivoNia.Core.Steps;
using MivoNia.Modbus;
using MivoNia.Simulation;
using MivoNia.Tests.Site;

namespace MivoNia.Tests.Simulation;

public class DemoSiteTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>The demo module nm250 as the App loads it: its site, its profile and its demo.json.</summary>
    private static (SiteLoadResult Site, DeviceModel Device, DemoSettings Settings) LoadDemo()
    {
        var site = SiteLoaderTests.Load(SiteLoaderTests.DemoRoot);
        return (site, Assert.Single(site.Model.Devices), DemoSettings.Read(Path.Combine(SiteLoaderTests.DemoRoot, "Settings")));
    }

    /// <summary>Registers 0…499 (all of nm250's) as one absolute-address array.</summary>
    private static async Task<ushort[]> SnapshotAsync(ModbusClient client)
    {
        var words = new List<ushort>();
        for (var start = 0; start < 500; start += 125) words.AddRange(await client.ReadHoldingRegistersAsync(start, 125));
        return [.. words];
    }

    private static double Meter(ushort[] words, DeviceModel device, Quantity quantity)
    {
        var meter = device.Type.Meters[0];
        var value = meter.Type.Sec1.Values.Single(item => item.Quantity == quantity);
        return RegisterCodec.ReadNumber(words, meter.Address + value.Offset, meter.Type.Sec1.Type, device.Type.ByteOrder) * value.Scale;
    }

    private static StepState Step(ushort[] words, DeviceModel device, int step) =>
        device.Type.Codes.Step(device.Type.Inputs[0].StepStates[step].Read(words));

    /// <summary>The mask registers that switch on the given steps of input 1, with or without the command bit.</summary>
    private static ushort[] Mask(DeviceModel device, bool command, params int[] steps)
    {
        var input = device.Type.Inputs[0];
        var logical = StepMask.FromStates([.. Enumerable.Range(0, input.StepCount).Select(steps.Contains)]);
        return StepMask.Encode(command ? StepMask.ToCommand(logical, input) : logical, input.Mask, device.Type.ByteOrder);
    }

    [Fact]
    public async Task DemoModuleAnswersAndItsMeterFollowsAStepMask()
    {
        var (site, device, settings) = LoadDemo();
        await using var demo = DemoSite.Start(site.Model, site.Site, settings);
        await using var client = demo.Network.Create("localhost", 502, 1, Timeout, Timeout);
        await client.ConnectAsync();

        var words = await SnapshotAsync(client);
        Assert.Equal(device.Type.Ide, ModuleIdentity.ReadIde(words, device.Type.ByteOrder));
        Assert.Equal(250017u, ModuleIdentity.ReadSerial(words, device.Type.Serial!, device.Type.ByteOrder));
        // The G3 generator of demo.json, unloaded: rated voltage, frequency raised by its droop, no power.
        Assert.InRange(Meter(words, device, Quantity.Uab), 390, 410);
        Assert.InRange(Meter(words, device, Quantity.F), 50.5, 52);
        Assert.InRange(Meter(words, device, Quantity.P), -0.5, 0.5);

        // Step 7 is the 100 kW step.
        var input = device.Type.Inputs[0];
        await client.WriteRegistersAsync(input.Mask.Address, Mask(device, command: true, 6));
        double SourceLoad() => input.Auto!.SourceLoad!.Read(words, device.Type.ByteOrder)!.Value;
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        do
        {
            await Task.Delay(100);
            words = await SnapshotAsync(client);
        } while ((Step(words, device, 6) != StepState.On || Meter(words, device, Quantity.P) is < 94 or > 106
                  || SourceLoad() < 134) && DateTime.UtcNow < deadline);

        Assert.Equal(StepState.On, Step(words, device, 6));
        Assert.Equal(StepState.Off, Step(words, device, 5));
        Assert.InRange(Meter(words, device, Quantity.P), 94, 106);
        // Under load the droop brings the frequency towards 50 Hz; the command bit is cleared in the register.
        Assert.InRange(Meter(words, device, Quantity.F), 50.3, 51.3);
        // AUTO's "load on the source": demo.json's 40 kW external consumer plus the steps.
        Assert.InRange(SourceLoad(), 134, 146);
        var stored = StepMask.Decode(words.AsSpan(input.Mask.Address, input.Mask.RegisterCount), input.Mask, device.Type.ByteOrder);
        Assert.Equal([true, false], [StepMask.IsSet(stored, input.StepBits[6]), StepMask.IsSet(stored, input.Mask.CommandBitIndex!.Value)]);
    }

    [Fact]
    public async Task WritesTheSimulatorRefusesGiveModbusExceptions()
    {
        var (site, device, settings) = LoadDemo();
        await using var demo = DemoSite.Start(site.Model, site.Site, settings);
        await using var control = demo.Network.Create("localhost", 502, 1, Timeout, Timeout);
        await using var shared = demo.Network.Create("localhost", 503, 1, Timeout, Timeout);
        await control.ConnectAsync();
        await shared.ConnectAsync();

        // The identity is read-only: the bank's filter refuses it, and the session goes on.
        var refused = await Assert.ThrowsAsync<ModbusException>(() => control.WriteRegistersAsync(0, new ushort[] { 1, 2 }));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, refused.Code);
        Assert.Equal(device.Type.Ide, ModuleIdentity.ReadIde(await control.ReadHoldingRegistersAsync(0, 2), device.Type.ByteOrder));
        // The shared port refuses step masks, which the control port takes.
        var mask = Mask(device, command: true, 0);
        var input = device.Type.Inputs[0];
        await Assert.ThrowsAsync<ModbusException>(() => shared.WriteRegistersAsync(input.Mask.Address, mask));
        await control.WriteRegistersAsync(input.Mask.Address, mask);
    }

    [Fact]
    public async Task MaskWithoutCommandBitIsIgnoredAndATooLargeStepTripsTheSource()
    {
        var (_, device, _) = LoadDemo();
        var network = new ModbusMemoryNetwork();
        await using var plc = new PlcSimulator(device, new SimulationOptions { RandomSeed = 1 });
        plc.Listen(network, 1502, 1);
        plc.SetSource(GeneratorSettings.For(SourceProfile.G2, 150, tripStepPercent: 50));
        await using var client = network.Create("localhost", 1502, 1, Timeout, Timeout);
        await client.ConnectAsync();
        var input = device.Type.Inputs[0];

        await client.WriteRegistersAsync(input.Mask.Address, Mask(device, command: false, 6));
        plc.Step(TimeSpan.FromSeconds(1));
        Assert.Equal(StepState.Off, plc.GetState().Inputs[0].States[6]);

        // 50 kW is a third of Pном: the source takes it and keeps running.
        await client.WriteRegistersAsync(input.Mask.Address, Mask(device, command: true, 4));
        plc.Step(TimeSpan.FromSeconds(1));
        var state = plc.GetState();
        Assert.Equal(StepState.On, state.Inputs[0].States[4]);
        Assert.False(state.Source!.Tripped);

        // Adding 100 kW more is a step of 67 % Pном.
        await client.WriteRegistersAsync(input.Mask.Address, Mask(device, command: true, 4, 6));
        plc.Step(TimeSpan.FromSeconds(1));
        state = plc.GetState();
        Assert.True(state.Source!.Tripped);
        Assert.Equal(0, state.Source.VoltageV);
        // The meter block shows whole-second averages: the dead source shows in the next second.
        plc.Step(TimeSpan.FromSeconds(1));
        Assert.Equal(0, Meter(await SnapshotAsync(client), device, Quantity.Uab));

        plc.RestartSource();
        plc.Step(TimeSpan.FromSeconds(1));
        Assert.False(plc.GetState().Source!.Tripped);
    }
}
