using MivoNia.Core.Trials;

namespace MivoNia.Tests.Reports;

/// <summary>
/// Trial files for the report tests. Written through Core's TrialFileWriter with the step
/// results Core's TrialMath and TrialEvaluator give, in the order the Runtime's TrialRun writes
/// them. Stands in for a trial run on the simulated module until the Runtime's trial service runs
/// there; only these two methods need to change then.
/// </summary>
internal static class TrialFiles
{
    private static readonly DateTimeOffset Started = new(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(3));

    /// <summary>П3 on a 100 kW set with ISO 8528-5 G2 norms: idle, 0 → 100 % at 60 s, 100 → 0 % at 130 s.</summary>
    public static string Genset(string folder)
    {
        var norms = BuiltInNorms.Find("iso8528-5-g2")!;
        var passport = new GensetPassport { Name = "ДГУ-100", SerialNumber = "0042", RatedPowerKw = 100 };
        var description = Description("17", BuiltInPrograms.Find("p3")!, passport, norms);
        // The set droops 0.4 % at full load; a load change dips (or lifts) U by 8 % and f by 4 %, recovering in about 2 s.
        static double Level(double t) => t >= 60 && t < 130 ? 1 : 0;
        static TrialSample Sample(double t)
        {
            double jump = t < 60 ? 0 : t < 130 ? Math.Exp(-(t - 60) / 0.4) : -Math.Exp(-(t - 130) / 0.4);
            double u = 400 * (1 - 0.08 * jump), f = 50 * (1 - 0.002 * Level(t)) * (1 - 0.04 * jump * 0.8), i = 144 * Level(t);
            return new(t, u, u + 0.5, u - 0.5, i, i, i, 100 * Level(t), 75 * Level(t), f);
        }
        static List<TrialSample> Span(double from, double to, double step) =>
            [.. Enumerable.Range(0, (int)Math.Round((to - from) / step)).Select(k => Sample(from + k * step))];

        using var writer = TrialFileWriter.Create(Path.Combine(folder, "17"), description);
        writer.AppendSeconds(Span(0, 200, 1));
        var accuracy = new TrialAccuracy(description.Equipment, passport);
        var points = new List<SteadyPoint>();
        var results = new List<TrialStepResult>();
        double[] starts = [0, 60, 130, 200];
        for (var index = 0; index < 3; index++)
        {
            TrialStep step = description.Program.Steps[index];
            var stats = TrialMath.Steady(Span(starts[index + 1] - 40, starts[index + 1], 1), 400, 50);
            var result = new TrialStepResult { StepIndex = index, Caption = step.Caption, LevelPercent = step.Level,
                TargetKw = step.Level, StartS = starts[index], EndS = starts[index + 1], Steady = stats };
            result.Indicators.AddRange(TrialEvaluator.Steady(norms, step.Level, stats, false, passport)
                .Select(item => accuracy.Apply(item, new DeltaContext(norms) { Steady = stats })));
            points.Add(new SteadyPoint(step.Level, starts[index + 1] - 40, stats));
            if (index > 0)
            {
                double from = description.Program.Steps[index - 1].Level, command = starts[index];
                var fast = Span(command - 2, command + 15, 0.05);
                var transient = TrialMath.Transient(new TransientInput
                {
                    Samples = fast, CommandS = command, FromKw = from, ToKw = step.Level, RatedKw = 100, RatedU = 400, RatedF = 50,
                    FinalU = stats.MeanU, FinalF = stats.MeanF, VoltageHalfBandPercent = norms.RecoveryHalfBand(true, step.Level) ?? 1,
                    FrequencyHalfBandPercent = norms.RecoveryHalfBand(false, step.Level) ?? 0.5,
                });
                result.Transients.Add(transient);
                var context = new TransientContext { Caption = $"{from} → {step.Level} %", FromPercent = from, ToPercent = step.Level, Stats = transient };
                result.Indicators.AddRange(TrialEvaluator.Transient(norms, passport, context)
                    .Select(item => accuracy.Apply(item, new DeltaContext(norms) { Transient = context })));
                writer.AppendFastWindow(new TrialFastWindow { StepIndex = index, Caption = context.Caption, CommandS = command,
                    FromKw = from, ToKw = step.Level, Samples = fast });
            }
            writer.AppendEvent(new TrialEvent { Time = Started.AddSeconds(starts[index]), TimeS = starts[index], Kind = "step", Text = step.Caption });
            writer.AppendStepResult(result);
            results.Add(result);
        }
        return Complete(writer, norms, new TrialOutcome { DurationS = 200, Steps = results, Cross = TrialEvaluator.Cross(norms, passport, points) }, new());
    }

    /// <summary>Б1 on 18 lead cells, 2.5 A·h at 10 A: 880 s from 37.8 V down to the 32.4 V end voltage.</summary>
    public static string Discharge(string folder)
    {
        var norms = BuiltInNorms.Find("battery-service")!;
        var passport = new GensetPassport { Kind = TrialObjectKind.Battery, Name = "АБ 18×2 В", BatteryKind = BatteryKind.LeadAcidVented,
            CellCount = 18, CellVoltageV = 2, RatedCapacityAh = 2.5, DischargeHours = 0.25, EndCellVoltageV = 1.8 };
        var description = Description("18", BuiltInPrograms.Find(BuiltInPrograms.BatteryDischargeId)!, passport, norms);
        description.ChargerDisconnected = true;
        description.BatteryTemperatureC = 21;
        description.CellVoltagesBefore = [.. Enumerable.Repeat<double?>(2.12, 18)];
        List<TrialSample> seconds = [.. Enumerable.Range(0, 881).Select(t => TrialSample.FromValues(t,
            [.. new double[18].Select(_ => double.NaN), 37.8 - 5.4 * Math.Pow(t / 880.0, 3), 10]))];

        using var writer = TrialFileWriter.Create(Path.Combine(folder, "18"), description);
        writer.AppendSeconds(seconds);
        foreach (var t in new[] { 0, 300, 600, 880 })
            writer.AppendTableRow(new TrialTableRow { StepIndex = 0, Time = Started.AddSeconds(t), TimeS = t, Values = seconds[t] });
        var stats = BatteryMath.WithCapacity(BatteryMath.Stats(seconds, DischargeTarget.Current(10), 0, 880, DischargeEnd.EndVoltage,
            passport.EndVoltageV, 38.2, false), passport, 21);
        var result = new TrialStepResult { StepIndex = 0, Caption = description.Program.Steps[0].Caption, LevelPercent = 100,
            TargetA = 10, EndS = 880, Discharge = stats, Indicators = TrialEvaluator.Discharge(norms, passport, stats) };
        writer.AppendStepResult(result);
        return Complete(writer, norms, new TrialOutcome { DurationS = 880, Steps = [result] },
            new TrialCompletion { BatteryTemperatureEndC = 23, CellVoltagesAfter = [.. Enumerable.Repeat<double?>(1.81, 17), 1.79] });
    }

    private static TrialDescription Description(string number, TrialProgram program, GensetPassport passport, NormSet norms) => new()
    {
        ProtocolNumber = number, Started = Started, Program = program, Passport = passport, Norms = norms, Demo = true,
        Customer = "Завод «Мотор»", SiteName = "Стенд", Modules = [new TrialModule { Name = "Модуль НК", Serial = "M-7" }],
        Tester = new TrialPerson { Name = "Петров П. П.", Position = "инженер" },
        Equipment =
        [
            new TrialEquipment { Kind = EquipmentKind.Meter, Name = "Измеритель ПКЭ", SerialNumber = "1234", AccuracyClass = "0,5",
                ValidUntil = new DateOnly(2027, 1, 1), Errors = [new InstrumentError { Quantity = MeasuredQuantity.Voltage, Value = 0.5 }] },
        ],
    };

    private static string Complete(TrialFileWriter writer, NormSet norms, TrialOutcome outcome, TrialCompletion completion)
    {
        outcome.Kind = outcome.Decide(norms.HasObjectNorms);
        completion.Finished = Started.AddSeconds(outcome.DurationS);
        completion.Outcome = outcome;
        return writer.Complete(completion, out _);
    }
}
