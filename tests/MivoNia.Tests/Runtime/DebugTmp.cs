namespace MivoNia.Tests.Runtime;
[Collection(TrialRuns.Collection)]
public class DebugTmp
{
    [Fact]
    public async Task Phases()
    {
        var folder = Directory.CreateTempSubdirectory("dbg-").FullName;
        await using var demo = await TrialRuns.StartAsync(folder, TrialRuns.GensetDemo);
        var run = TrialRuns.Start(demo, TrialRuns.GensetRequest(demo));
        string last = "";
        while (!run.Completion.IsCompleted)
        {
            var p = run.Progress; var ph = p.StepNumber + " " + p.Phase;
            if (ph != last) { Console.WriteLine($"PH {p.ElapsedS:0.0} {ph} inst={run.Group.State.InstalledW}"); last = ph; }
            await Task.Delay(1);
        }
        foreach (var s in run.Results) foreach (var t in s.Transients) Console.WriteLine($"TR {t.StartS:0.0} {t.EndS:0.0} rec={t.VoltageRecoveryS} {t.FrequencyRecoveryS}");
        foreach (var j in demo.Runtime.Journal.Recent(100)) Console.WriteLine($"JJ {(j.Time - run.Started).TotalSeconds:0.0} {j.Text}");
        foreach (var e in run.Events) Console.WriteLine("EV " + e.TimeS.ToString("0.0") + " " + e.Text);
    }
}
