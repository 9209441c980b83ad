using MivoNia.Core.Model;

namespace MivoNia.Core.Steps;

/// <summary>One load step of an input as seen by the allocator.</summary>
public readonly record struct StepOption(
    int Index,
    LoadKind Kind,
    long ActiveW,
    long ReactiveVar,
    bool IsOn,
    bool IsAvailable,
    uint SwitchingCounter = 0);

/// <summary>The chosen setting of a port.</summary>
/// <param name="InputMasks">Selected step indices per input.</param>
/// <param name="ActiveW">Active output, W.</param>
/// <param name="ReactiveVar">Reactive output, var.</param>
/// <param name="SwitchCount">Step operations to apply.</param>
/// <param name="WearCost">Aggregate switching wear for this allocation.</param>
public sealed record LoadAllocation(uint[][] InputMasks, long ActiveW, long ReactiveVar, int SwitchCount, long WearCost)
{
    /// <summary>The total this allocation produces.</summary>
    public LoadTarget Result => new(ActiveW, ReactiveVar);
}

/// <summary>
/// Sets a whole port: the signed reactive part is met first by one
/// reactive class, then the active part by one active class.
/// </summary>
public static class LoadAllocator
{
    /// <summary>Finds a chosen result across the inputs of one port.</summary>
    public static LoadAllocation Find(
        IReadOnlyList<IReadOnlyList<StepOption>> inputs,
        LoadTarget target,
        SelectionPolicy policy,
        int maximumStates = StepAllocationOptimizer.DefaultMaximumStates)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Masks hold one bit per step index and are sized from the highest index. A largest index
        // of 40 gives (41 + 31) / 32 = 2 words, and an empty input gets no words.
        var masks = inputs.Select(input => new uint[
            input.Count == 0
                ? 0 : (input.Max(step => step.Index) + 1 + 31) / 32]).ToArray();
        var switches = 0;
        long wearCost = 0, delivered = 0, deliveredReactive = 0;

        // Reactive steps of the other character that are on get switched off.
        var character = target.Character;
        // Steps counted here are never set in the masks, so they end up off. Each costs one switch
        // and adds its SwitchingCounter as wear. With no character, every reactive step that is on
        // is counted.
        foreach (var branch in inputs)
            foreach (var step in branch.Where(step =>
                         LoadKinds.IsReactive(step.Kind) && step.Kind != character && step.IsOn))
                { switches++; wearCost += step.SwitchingCounter; }
        // Without a reactive character, no reactive step is selected at all.
        if (character is { } kind)
        {
            // Sizes are magnitudes with a floor of 1, so a zero-rated step still has a positive
            // size.
            var reactiveCandidates = inputs.Select(input => input
                .Where(step => step.Kind == kind)
                .Select(step => new StepCandidate(
                    step.Index,
                    Math.Max(1, Math.Abs(step.ReactiveVar)),
                    step.IsOn,
                    step.IsAvailable,
                    step.SwitchingCounter))
                .ToArray()).ToArray();
            var selected = StepAllocationOptimizer.Find(
                reactiveCandidates,
                Math.Abs(target.ReactiveVar),
                policy,
                maximumStates);
            switches += selected.SwitchCount;
            wearCost += selected.WearCost;
            for (var index = 0; index < inputs.Count; index++)
                foreach (var step in inputs[index].Where(step =>
                             step.Kind == kind
                             && StepMask.IsSet(selected.InputMasks[index], step.Index)))
                {
                    Set(masks[index], step.Index);
                    // Active watts of the chosen reactive steps count toward the total, so the
                    // active stage only fills what remains.
                    delivered += step.ActiveW;
                    deliveredReactive += step.ReactiveVar;
                }
        }

        var activeCandidates = inputs.Select(input => input
            .Where(step => step.Kind == LoadKind.Active)
            .Select(step => new StepCandidate(
                step.Index,
                Math.Max(1, step.ActiveW),
                step.IsOn,
                step.IsAvailable,
                step.SwitchingCounter))
            .ToArray()).ToArray();
        // The remainder is clamped at 0 when the reactive steps already exceed the active target.
        var active = StepAllocationOptimizer.Find(
            activeCandidates,
            Math.Max(0, target.ActiveW - delivered),
            policy,
            maximumStates);
        switches += active.SwitchCount;
        wearCost += active.WearCost;
        for (var index = 0; index < inputs.Count; index++)
            foreach (var step in inputs[index].Where(step =>
                         step.Kind == LoadKind.Active
                         && StepMask.IsSet(active.InputMasks[index], step.Index)))
            {
                Set(masks[index], step.Index);
                delivered += step.ActiveW;
            }

        // ReactiveVar sums only the reactive-class steps; reactive values of active steps are not
        // included.
        return new LoadAllocation(masks, delivered, deliveredReactive, switches, wearCost);
    }

    /// <summary>
    /// Index 37 sets bit 5 of word 1.
    /// </summary>
    private static void Set(uint[] mask, int index)
        => mask[index / 32] |= 1u << (index % 32);
}
