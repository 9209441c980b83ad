/*
 * Chooses which load steps to switch on so that their rated power meets a target, with the fewest
 * on/off changes first and the least wear second. A target of zero or less, or one at or above the
 * total available power, is answered directly. Otherwise a dynamic program over reachable power
 * sums runs input by input, one group of equal-rated steps at a time. It keeps one best state per
 * sum, each with a back-linked chain of choices, and the chosen sum is then replayed into
 * per-input power and bit masks.
 */
namespace MivoNia.Core.Steps;

/// <summary>
/// Подбирает ступени для целевой мощности нагрузки. Для каждого входа перебираются суммы номиналов
/// доступных ступеней; для каждой суммы хранится вариант с наименьшим числом переключений, а при равном
/// числе — с наименьшим износом. При мощности не ниже суммы всех доступных ступеней включаются все доступные ступени.
/// </summary>
public static class StepAllocationOptimizer
{
    /// <summary>
    /// Upper bound on distinct power sums kept by the search; once a group pushes the table past
    /// it, the search throws instead of going on.
    /// </summary>
    public const int DefaultMaximumStates = 500000;

    /// <summary>
    /// Раскладывает <paramref name="targetW"/> по наборам ступеней входов. <paramref name="inputs"/> — строки
    /// <see cref="StepCandidate"/> каждого входа. Сумма мощности выбирается согласно <paramref name="policy"/>;
    /// при равной сумме предпочитается вариант с меньшим числом переключений, затем с меньшим износом.
    /// </summary>
    public static StepAllocation Find(IReadOnlyList<IReadOnlyList<StepCandidate>> inputs, long targetW, SelectionPolicy policy, int maximumStates = DefaultMaximumStates)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Each mask has one bit per step Index, sized from the highest Index in that input.
        uint[][] masks = [.. inputs.Select(input => new uint[MaskDwords(input)])];
        var powerW = new long[inputs.Count];
        // Switches and wear are counted against a baseline in which every step ends off: each step
        // that is on now costs one switch plus its counter, and the search subtracts these for
        // steps it keeps on.
        var initialOn = inputs.Sum(input => input.Count(step => step.IsOn));
        var initialWear = inputs.SelectMany(input => input).Where(step => step.IsOn).Sum(step => step.SwitchingCounter);
        var countedMaximumPower = inputs.SelectMany(input => input).Where(step => step.IsAvailable).Sum(step => step.PowerW);

        // A non-positive target leaves every step off, so the cost is exactly the baseline.
        if (targetW <= 0) return new StepAllocation(powerW, masks, 0, initialOn, initialWear);

        if (targetW >= countedMaximumPower)
        {
            var switching = 0;
            long wear = 0;
            for (var input = 0; input < inputs.Count; input++)
                foreach (var step in inputs[input])
                {
                    if (step.IsAvailable)
                    {
                        powerW[input] += step.PowerW;
                        Set(masks[input], step.Index);
                    }

                    // Unavailable steps that are on count here too, since they end off.
                    if (step.IsAvailable != step.IsOn)
                    {
                        switching++;
                        wear += step.SwitchingCounter;
                    }
                }

            return new StepAllocation(powerW, masks, countedMaximumPower, switching, wear);
        }

        // Sum 0 with zero deltas is the all-off baseline and is never removed, so SelectSum always
        // has a key to pick.
        var states = new Dictionary<long, State> { [0] = new State(null, 0, 0) };
        for (var input = 0; input < inputs.Count; input++)
        {
            // Equal-rated steps give the same power, so only how many of a group are chosen
            // matters; SwitchState orders them so the first count are the cheapest to pick.
            foreach (var row in inputs[input].Where(step => step.IsAvailable).GroupBy(step => step.PowerW).Select(SwitchState))
            {
                var power = row[0].PowerW;
                var inputSwitches = new int[row.Length + 1];
                var inputWear = new long[row.Length + 1];
                for (var count = 1; count <= row.Length; count++)
                {
                    var step = row[count - 1];
                    // Picking an on step saves a switch and its counter; picking an off step adds
                    // them. For example, a 500 W group ordered B (on, 30), A (on, 10), C (off, 5)
                    // gives switches 0, -1, -2, -1 and wear 0, -30, -40, -35.
                    inputSwitches[count] = inputSwitches[count - 1] + (step.IsOn ? -1 : 1);
                    inputWear[count] = inputWear[count - 1] + (step.IsOn ? -(long)step.SwitchingCounter : step.SwitchingCounter);
                }

                // Iterating a snapshot stops sums created by this group from being extended by the
                // same group again; count 0 is the existing entry left as it is.
                foreach (var (sum, state) in states.ToArray())
                    for (var count = 1; count <= row.Length; count++)
                    {
                        // checked makes a sum that overflows long throw OverflowException instead
                        // of wrapping.
                        var nextPower = checked(sum + power * count);
                        var switches = state.DeltaSwitches + inputSwitches[count];
                        var wear = state.DeltaWear + inputWear[count];
                        // A sum is replaced only by fewer switches, or by equal switches and less
                        // wear; on a full tie the first state found stays.
                        if (!states.TryGetValue(nextPower, out var current) ||
                            switches < current.DeltaSwitches ||
                            switches == current.DeltaSwitches && wear < current.DeltaWear)
                            states[nextPower] = new State(new Node(input, row, count, power * count, state.Node), switches, wear);
                    }

                if (states.Count > maximumStates) throw new InvalidOperationException("Слишком много различных сумм мощности для подбора. Уменьшите разнообразие номиналов ступеней в конфигурации.");
            }
        }

        var selectedSum = SelectSum(states, targetW, policy, initialOn);
        var selected = states[selectedSum];
        // Walks the chain back to the start, adding each group's power and setting the bits of its
        // first Count steps.
        for (var node = selected.Node; node is not null; node = node.Previous)
        {
            powerW[node.Input] += node.PowerW;
            for (var index = 0; index < node.Count; index++) Set(masks[node.Input], node.Row[index].Index);
        }

        // The deltas are added back to the baseline to give absolute switch and wear totals.
        return new StepAllocation(powerW, masks, selectedSum, initialOn + selected.DeltaSwitches, initialWear + selected.DeltaWear);
    }

    /// <summary>
    /// NotAbove takes the largest sum not over the target. NotBelow takes the smallest sum not
    /// under it, or else the largest reachable sum. Any other policy takes the nearest sum,
    /// breaking ties toward the sum below (target 1000: 900 beats 1100), then fewer switches, then
    /// less wear.
    /// </summary>
    private static long SelectSum(IReadOnlyDictionary<long, State> states, long targetW, SelectionPolicy policy, int initiallyOn) => policy switch
    {
        SelectionPolicy.NotAbove => states.Keys.Where(sum => sum <= targetW).DefaultIfEmpty(0).Max(),
        SelectionPolicy.NotBelow => states.Keys.Where(sum => sum >= targetW).DefaultIfEmpty(states.Keys.Max()).Min(),
        _ => states.Keys.MinBy(sum => (Math.Abs(sum - targetW), sum > targetW ? 1 : 0, initiallyOn + states[sum].DeltaSwitches, states[sum].DeltaWear))
    };

    private static int MaskDwords(IReadOnlyList<StepCandidate> input) => input.Count == 0 ? 0 : (input.Max(step => step.Index) + 1 + 31) / 32;

    /// <summary>
    /// On steps come first, most-worn first, so keeping them saves the most wear. Off steps follow,
    /// least-worn first, and Index breaks ties so the order is deterministic.
    /// </summary>
    private static StepCandidate[] SwitchState(IGrouping<long, StepCandidate> group) => [.. group
        .OrderByDescending(step => step.IsOn)
        .ThenBy(step => step.IsOn ? uint.MaxValue - step.SwitchingCounter : step.SwitchingCounter)
        .ThenBy(step => step.Index)];

    /// <summary>
    /// For example, index 37 sets bit 5 of dword 1.
    /// </summary>
    private static void Set(uint[] mask, int index) => mask[index / 32] |= 1U << (index % 32);

    private sealed record State(Node? Node, int DeltaSwitches, long DeltaWear);

    private sealed record Node(int Input, StepCandidate[] Row, int Count, long PowerW, Node? Previous);
}
