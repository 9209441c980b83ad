using MivoNia.Core.Trials;

namespace MivoNia.Tests.Core;

public class TrialProgramTests
{
    [Fact]
    public void OptionsAndNormMethodChooseTheSteps()
    {
        TrialProgram aerodrome = BuiltInPrograms.Find(BuiltInPrograms.AerodromeId)!;
        NormSet norms = BuiltInNorms.Find(BuiltInNorms.Aerodrome115Id)!;

        // Choosing both options adds only the overload step; the power-factor option switches the
        // mode from Unity to Rated instead of adding a step.
        TrialProgram chosen = aerodrome.WithOptions([BuiltInPrograms.OptionPowerFactor, BuiltInPrograms.OptionOverload]);

        Assert.DoesNotContain(aerodrome.StepsFor(norms), step => step.Option is not null);
        Assert.Equal([BuiltInPrograms.OptionOverload], chosen.StepsFor(norms).Select(step => step.Option).OfType<string>());
        Assert.Equal(PowerFactorMode.Rated, chosen.PowerFactor.Mode);
        Assert.Equal(PowerFactorMode.Unity, aerodrome.PowerFactor.Mode);
        // Every built-in program must pass its own consistency check.
        Assert.All(BuiltInPrograms.All, program => Assert.Empty(program.Problems()));
        // The 10 % load-curve step of p1 is taken only with norms of the ГОСТ 31540 method.
        TrialProgram p1 = BuiltInPrograms.Find("p1")!;
        Assert.Equal(p1.Steps.Count, p1.StepsFor(BuiltInNorms.Find("gost33115-g2")!).Count);
        Assert.Equal(p1.Steps.Count - 1, p1.StepsFor(BuiltInNorms.Find("iso8528-5-g2")!).Count);
    }
}
