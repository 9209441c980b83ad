using MivoNia.Core.Codes;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;

namespace MivoNia.Tests.Runtime;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other, and each gets the shared
/// TrialRunFiles fixture through its constructor.
/// </summary>
[Collection(TrialRuns.Collection)]
public sealed class TrialRunTests(TrialRunFiles files) : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and Dispose
    /// removes it after that test.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("mivonia-trial-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Fact]
    public async Task GensetProgramRunsToItsResultAndItsFileReadsBack()
    {
        var path = await files.Genset;

        Assert.EndsWith(".lqtest", path);
        var file = TrialFileReader.Read(path);
        Assert.True(file.Complete, file.Problem);
        Assert.Equal("p3", file.Description!.Program.Id);
        // П3's minutes on the clock: idle, the 0 → 100 % jump and the 100 → 0 % drop, each held a minute after settling.
        Assert.InRange(file.Seconds.Count, 200, 300);
        var outcome = file.Completion!.Outcome;
        Assert.Equal(TrialOutcomeKind.Conforms, outcome.Kind);
        Assert.Equal(["Холостой ход", "Наброс 0 → 100 %", "Сброс 100 → 0 %"], file.StepResults.Select(step => step.Caption));
        // The jump is rated against ISO 8528-5 class G2 from the fast samples around the command.
        var jump = file.StepResults[1];
        Assert.Equal(200, jump.TargetKw);
        // 190–210 kW allows 5 % either side of the 200 kW target.
        Assert.InRange(jump.After!.MeanP, 190, 210);
        // Taking on load pulls the voltage down, so the conforming transient deviation is
        // negative.
        Assert.Contains(jump.Indicators, indicator => indicator.Indicator == TrialIndicator.TransientVoltage && indicator.Verdict == TrialVerdict.Conforms && indicator.Value < 0);
        Assert.Contains(jump.Indicators, indicator => indicator.Indicator == TrialIndicator.FrequencyRecovery && indicator.Verdict == TrialVerdict.Conforms);
        Assert.Equal(2, file.FastWindows.Count);
        // The windows hold the meter's fast block: the jump's dip lies 1 % (4 V) and more below every 1-second average.
        Assert.True(file.FastWindows[0].Samples.Min(sample => sample.Uab) < file.Seconds.Min(sample => sample.Uab) - 4);
        Assert.Empty(outcome.Failures());
    }

    [Fact]
    public async Task BatteryDischargeRunsToItsEndVoltage()
    {
        var path = await files.Discharge;

        var file = TrialFileReader.Read(path);
        Assert.True(file.Complete, file.Problem);
        var discharge = Assert.Single(file.StepResults).Discharge!;
        Assert.Equal(DischargeEnd.EndVoltage, discharge.End);
        // 100 A from the model's 12 A·h until 21 V: the knee of the lead-acid curve comes after about 95 % of the charge.
        Assert.InRange(discharge.CapacityAh, 11, 12);
        // 100 A for 400 s draws about 11.1 A·h, inside the capacity range above.
        Assert.InRange(discharge.DurationS, 370, 420);
        Assert.Equal(TrialOutcomeKind.Conforms, file.Completion!.Outcome.Kind);
        // One reading per cell: 21 V over 12 cells is 1.75 V a cell.
        Assert.Equal(12, file.Completion.CellVoltagesAfter!.Count);
    }

    [Fact]
    public async Task AerodromeJumpIsRatedAgainstTheEnvelopesOfGostR54073()
    {
        var (site, aerodrome) = TrialRuns.Module("nm250-aero");
        await using var demo = await TrialRuns.StartAsync(folder, aerodrome, site);
        var run = TrialRuns.Start(demo, new TrialRequest
        {
            GroupId = Assert.Single(demo.Runtime.Groups.Groups).Id,
            Passport = new GensetPassport
            {
                Kind = TrialObjectKind.Aerodrome, Name = "АПА-250", RatedPowerKw = 250, RatedVoltageV = 200, RatedFrequencyHz = 400,
                RatedPowerFactor = 0.8, MaxStepUpPercent = 100, MaxStepDownPercent = 100,
            },
            Program = new TrialProgram
            {
                Id = "aero-jump", Name = "Наброс 0 → 50 %", ObjectKind = TrialObjectKind.Aerodrome, NormSets = [BuiltInNorms.Aerodrome115Id],
                Steps = [new TrialStep { Caption = "Наброс 0 → 50 %", Level = 50, Hold = HoldMode.TimeAfterSettled, HoldS = 10, Checks = StepChecks.Transient, Approach = StepApproach.Jump }],
            },
            Norms = BuiltInNorms.Find(BuiltInNorms.Aerodrome115Id)!,
            FanSupply = FanSupply.SeparateNetwork,
        });
        await TrialRuns.FinishAsync(run);

        var jump = Assert.Single(TrialFileReader.Read(run.FilePath!).StepResults);
        var envelopes = jump.Indicators.Where(indicator => indicator.Indicator is TrialIndicator.VoltageEnvelope or TrialIndicator.FrequencyEnvelope).ToList();
        // Assert.Equal on the sequence demands each envelope exactly once, the voltage one first.
        Assert.Equal([TrialIndicator.VoltageEnvelope, TrialIndicator.FrequencyEnvelope], envelopes.Select(indicator => indicator.Indicator));
        Assert.All(envelopes, indicator => Assert.Equal(TrialVerdict.Conforms, indicator.Verdict));
    }

    [Fact]
    public async Task TrialStoppedWithoutLinkLeavesItsPendingUnloadWhichTheOperatorRemoves()
    {
        await using var demo = await TrialRuns.StartAsync(folder, TrialRuns.GensetDemo);
        var trials = demo.Runtime.Trials!;
        var run = TrialRuns.Start(demo, TrialRuns.GensetRequest(demo));
        var group = run.Group;
        // 200_000 W is the 200 kW of the 100 % jump, so the load is fully on before the link is
        // cut.
        await DemoRuntime.UntilAsync(() => group.State.InstalledW == 200_000, "the jump to 100 %");

        // The operator stops the trial as the link is cut, between two polls: the zeroing write is the
        // first exchange to meet the cut, so the load cannot come off.
        var cut = 0;
        demo.Device.StateChanged += (_, _) =>
        {
            // Only the first StateChanged cuts the link and stops the run; later or concurrent
            // raises return at once.
            if (Interlocked.Exchange(ref cut, 1) != 0) return;
            demo.Plc.LinkEnabled = false;
            run.Stop(immediate: true);
            Thread.Sleep(300);
        };
        await TrialRuns.FinishAsync(run);

        Assert.Equal(TrialOutcomeKind.Interrupted, run.Outcome!.Kind);
        var pending = trials.PendingUnload!;
        // The pending unload names only this module, was not automatic, and is unreachable while
        // the link is off.
        Assert.Equal((demo.Device.Device.Id, false, false), (Assert.Single(pending.Modules), pending.Automatic, pending.Reachable));
        // A step still On shows the load stayed connected.
        Assert.True(demo.Plc.GetState().Inputs[0].States.Any(state => state == StepState.On));

        demo.Plc.LinkEnabled = true;
        demo.Device.RetryNow();
        await DemoRuntime.UntilAsync(() => trials.PendingUnload?.Reachable == true, "the module back");
        // Once the module answers again, the operator's unload succeeds and clears the pending
        // entry.
        Assert.True(await trials.UnloadPendingAsync());

        Assert.Null(trials.PendingUnload);
        await DemoRuntime.UntilAsync(() => demo.Plc.GetState().Inputs[0].States.All(state => state != StepState.On), "steps off");
    }

    [Fact]
    public async Task RecoverCrashedFinishesAnUnfinishedFileAndLeavesTheRunningOne()
    {
        await using var demo = await TrialRuns.StartAsync(folder, TrialRuns.GensetDemo);
        var trials = demo.Runtime.Trials!;
        var run = TrialRuns.Start(demo, TrialRuns.GensetRequest(demo));
        // The copy must hold one finished step: the recovered outcome lists only the idle step.
        await DemoRuntime.UntilAsync(() => run.Results.Count == 1, "the first step's result");
        // What a crash leaves: the file as it stood, never completed.
        var crashed = Path.Combine(Path.GetDirectoryName(run.FilePath)!, "crashed.writing");
        // The copy sits beside the live file with the same .writing ending, so RecoverCrashed must
        // finish it and leave the running one in place.
        File.Copy(run.FilePath!, crashed);

        var recovered = Assert.Single(trials.RecoverCrashed());

        Assert.EndsWith(".writing", run.FilePath);
        Assert.True(File.Exists(run.FilePath));
        Assert.False(File.Exists(crashed));
        var file = TrialFileReader.Read(recovered);
        Assert.True(file.Complete, file.Problem);
        Assert.Equal((TrialOutcomeKind.Interrupted, TrialFileRecovery.CrashReason), (file.Completion!.Outcome.Kind, file.Completion.Outcome.InterruptReason));
        Assert.Equal("Холостой ход", Assert.Single(file.Completion.Outcome.Steps).Caption);
        Assert.Contains(demo.Runtime.Journal.Recent(50), entry => entry.Text.EndsWith(Path.GetFileName(recovered) + "."));
        // The run is still going; stopping it lets the demo shut down with the run finished.
        run.Stop(immediate: true);
        await TrialRuns.FinishAsync(run);
    }
}
