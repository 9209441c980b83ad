using MivoNia.Core.Model;
using MivoNia.Core.Steps;

namespace MivoNia.Tests.Core;

public class LoadAllocatorTests
{
    /// <summary>The compiled input's steps, all off; <paramref name="unavailable"/> cannot be used.</summary>
    private static StepOption[][] Steps(params int[] unavailable)
    {
        LoadInputModel input = ProfileTests.ModuleInput();
        return [[.. Enumerable.Range(0, input.StepCount).Select(index => new StepOption(index, input.StepKinds[index],
            input.StepActiveW[index], input.StepReactiveVar[index], false, !unavailable.Contains(index)))]];
    }

    [Fact]
    public void AllocatesStepsToASetpoint()
    {
        // 50 kW at 15 kvar: the 15 kvar step, then 10 + 40 kW; the 20 kW step is out of service.
        var allocation = LoadAllocator.Find(Steps(1), new LoadTarget(50_000, 15_000), SelectionPolicy.Nearest);

        Assert.Equal(new LoadTarget(50_000, 15_000), allocation.Result);
        Assert.Equal([0b01101u], allocation.InputMasks[0]);
        Assert.Equal(3, allocation.SwitchCount);
    }

    [Theory]
    [InlineData(SelectionPolicy.NotAbove, 30_000)]
    [InlineData(SelectionPolicy.NotBelow, 40_000)]
    public void PolicyDecidesTheSideOfTheSetpoint(SelectionPolicy policy, long expectedW)
    {
        var allocation = LoadAllocator.Find(Steps(), LoadTarget.Active(35_000), policy);

        Assert.Equal(expectedW, allocation.ActiveW);
    }
}
