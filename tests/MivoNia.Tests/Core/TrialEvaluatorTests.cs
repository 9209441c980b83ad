using MivoNia.Core.Trials;

namespace MivoNia.Tests.Core;

public class TrialEvaluatorTests
{
    /// <summary>A 5-minute window of one-second samples, each phase alternating between the two values.</summary>
    private static List<TrialSample> Window(double lowU, double highU, double lowF, double highF, double udc = double.NaN) =>
        [.. Enumerable.Range(0, 300).Select(second => second % 2 == 0
            ? new TrialSample(second, lowU, lowU, lowU, 70, 70, 70, 48, 36, lowF, Udc: udc - 0.5)
            : new TrialSample(second, highU, highU, highU, 70, 70, 70, 48, 36, highF, Udc: udc + 0.5))];

    [Fact]
    public void SteadyPointIsJudgedAgainstABuiltInNormSet()
    {
        NormSet norms = BuiltInNorms.Find("gost33115-g2")!;
        // Voltage 398…402 V is ±0.5 % (norm ±1 % at 25–100 %); frequency 49.4…50.6 Hz is ±1.2 % (norm ±1 %).
        SteadyStats stats = TrialMath.Steady(Window(398, 402, 49.4, 50.6), 400, 50);

        // THD is not available here, so no THD indicator is expected.
        var results = TrialEvaluator.Steady(norms, 50, stats, thdAvailable: false);

        IndicatorResult voltage = results.Single(result => result.Indicator == TrialIndicator.SteadyVoltage);
        Assert.Equal(TrialVerdict.Conforms, voltage.Verdict);
        Assert.Equal(0.5, voltage.Value!.Value, 6);
        Assert.Equal(TrialVerdict.NotConforms, results.Single(result => result.Indicator == TrialIndicator.SteadyFrequency).Verdict);
        Assert.DoesNotContain(results, result => result.Indicator == TrialIndicator.VoltageUnbalance);
    }

    [Theory]
    [InlineData(28.0, TrialVerdict.Conforms)]
    [InlineData(29.2, TrialVerdict.NotConforms)]
    public void DirectCurrentSteadyVoltageHasARange(double udc, TrialVerdict expected)
    {
        // ГОСТ Р 54073: 27…29,4 V; the window spans udc ± 0.5 V.
        NormSet norms = BuiltInNorms.Find(BuiltInNorms.Dc27Id)!;
        // With every AC value NaN, only Udc has data, so the stats must come out Direct.
        SteadyStats stats = TrialMath.Steady(Window(double.NaN, double.NaN, double.NaN, double.NaN, udc), 27, 50);

        // 28.0 gives a window of 27.5–28.5 V, inside the range. 29.2 gives 28.7–29.7 V, which
        // passes the 29.4 V top.
        var results = TrialEvaluator.Steady(norms, 100, stats, thdAvailable: false);

        Assert.True(stats.Direct);
        Assert.Equal(expected, results.Single(result => result.Indicator == TrialIndicator.DcVoltage).Verdict);
    }
}
