using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;

namespace MivoNia.Tests.Presentation;

public class TrialProgramTextTests
{
    /// <summary>
    /// Joins level, approach, hold and checks in the order the expected strings list them.
    /// </summary>
    private static string Describe(TrialStep step) => string.Join(" | ",
        TrialProgramText.StepLevel(step, TrialProgramText.Level(step)), TrialProgramText.Approach(step),
        TrialProgramText.Hold(step), TrialProgramText.Checks(step));

    [Fact]
    public void DirectCurrentProgramStepsReadAsTheLaunchPageShowsThem()
    {
        // Keyed by caption, so captions must be unique; a duplicate makes ToDictionary throw.
        var steps = BuiltInPrograms.Find(BuiltInPrograms.DirectCurrentId)!.Steps.ToDictionary(step => step.Caption);

        Assert.Equal("10 % | скачком | 60 с после установления | переход, установившийся",
            Describe(steps["Сброс 100 → 10 %"]));
        Assert.Equal("100 % | авто | 30 мин после установления | установившийся, таблица 5 мин",
            Describe(steps["Номинальный ток, 30 мин"]));
        Assert.Equal("110 % тока ограничения | авто | 5 с | ограничение тока",
            Describe(steps["Ограничение тока: 110 % тока ограничения"]));
        Assert.Equal("0 % · запуск по профилю паспорта | ступенями изготовителя | 10 с | запуск двигателя",
            Describe(steps["Запуск двигателя"]));
        // A step with no checks reads "—".
        Assert.Equal("0 % | ступенями изготовителя | 0 с | —", Describe(steps["Снятие нагрузки"]));
    }

    [Fact]
    public void BatteryStepsFollowTheBatteryNotTheLevelOrHold()
    {
        // Each battery program has exactly one step.
        var discharge = BuiltInPrograms.Find(BuiltInPrograms.BatteryDischargeId)!.Steps.Single();
        var autonomy = BuiltInPrograms.Find(BuiltInPrograms.BatteryAutonomyId)!.Steps.Single();

        Assert.Equal("100 % режима разряда | по напряжению батареи | до конечного напряжения | контрольный разряд, таблица по длительности",
            Describe(discharge));
        Assert.Equal("нагрузка и время — из паспорта | по напряжению батареи | время автономии из паспорта | проверка автономии, таблица по длительности",
            Describe(autonomy));
    }
}
