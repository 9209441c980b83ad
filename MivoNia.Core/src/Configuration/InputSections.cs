/*
 * Turns an input's configuration into a flat list of Section records, each holding its values plus
 * the config paths of its fields. Of uses the explicit sections list when present. Otherwise it
 * falls back to the legacy steps block as one implicit section, and with neither it returns no
 * sections. Kinds, BitCount and TotalSteps summarize that list, while Coefficients reads the
 * coefficient block on its own with fixed defaults.
 */
using MivoNia.Core.Model;

namespace MivoNia.Core.Configuration;

public static class InputSections
{
    /// <summary>
    /// One section, normalized from either source; the stored paths let later checks report errors
    /// at the field as written, and IsExplicit tells which source it came from.
    /// </summary>
    public sealed record Section(int Index, string? Id, string? Name, LoadKind Kind, string? KindKey, int? Bit,
        int? States, string? StatesTypeKey, int? Counters, IReadOnlyList<long> Powers,
        string Path, string StatesPath, string StatesTypePath, string CountersPath, string PowersPath,
        string BitPath, bool IsExplicit, IReadOnlyList<int> Elements, PowerToleranceDto? Tolerance,
        int? FirstNumber = null)
    {
        public string ElementsPath => ConfigPath.Join(Path, "elements");
        public string FirstNumberPath => ConfigPath.Join(Path, "firstNumber");
        public string TolerancePath => ConfigPath.Join(Path, "powerTolerance");
        /// <summary>
        /// A missing or negative bit counts as 0, so Bit = -3 gives StartBit 0.
        /// </summary>
        public int StartBit => Math.Max(0, Bit ?? 0);
        public int StepCount => Powers.Count;

        /// <summary>
        /// A missing or unrecognized states type key falls back to Word.
        /// </summary>
        public StatesType StatesType => StatesTypes.TryParse(StatesTypeKey, out var type)
            ? type
            : StatesType.Word;
        public int StatesRegisters => StatesTypes.Registers(StatesType, StepCount);
    }

    /// <summary>
    /// Only the presence of the list matters: an empty sections list still wins over legacy steps
    /// and yields no sections.
    /// </summary>
    public static bool HasSections(InputDto input) => input.Sections != null;

    public static string MaskPath(string inputPath) => ConfigPath.Join(inputPath, "mask");
    public static string HideMaskPath(string inputPath) => ConfigPath.Join(inputPath, "hideMask");

    public static IReadOnlyList<Section> Of(InputDto input, string inputPath)
    {
        if (HasSections(input) is true)
        {
            var sections = input.Sections!;
            var result = new List<Section>(sections.Count);
            for (var index = 0; index < sections.Count; index++)
            {
                var section = sections[index];
                var path = ConfigPath.Join(inputPath, "sections", ConfigPath.Item(section.Id, index));
                // A missing kind is parsed as the Active key; the kind then decides whether the
                // watt or var powers, and their path, are used.
                LoadKinds.TryParse(section.Kind ?? LoadKinds.ToKey(LoadKind.Active), out var kind);
                // Absent powers become an empty list, giving StepCount 0.
                var powers = (kind == LoadKind.Active ? section.PowersW : section.PowersVar)
                    ?? new List<long>();
                result.Add(new Section(
                    Index: index,
                    Id: section.Id?.Trim(),
                    Name: section.Name?.Trim(),
                    Kind: kind,
                    KindKey: section.Kind,
                    Bit: section.Bit,
                    States: section.States,
                    StatesTypeKey: section.StatesType,
                    Counters: section.Counters,
                    Powers: powers,
                    Path: path,
                    StatesPath: ConfigPath.Join(path, "states"),
                    StatesTypePath: ConfigPath.Join(path, "statesType"),
                    CountersPath: ConfigPath.Join(path, "counters"),
                    PowersPath: ConfigPath.Join(path, kind == LoadKind.Active ? "powersW" : "powersVar"),
                    BitPath: ConfigPath.Join(path, "bit"),
                    IsExplicit: true,
                    Elements: section.Elements ?? new List<int>(),
                    Tolerance: section.PowerTolerance,
                    FirstNumber: section.FirstNumber));
            }

            return result;
        }

        if (input.Steps is { } legacy)
        {
            var path = ConfigPath.Join(inputPath, "steps");
            // The legacy block becomes a single Active section at bit 0; its bit errors point at
            // the input's mask path because steps have no bit field.
            return new[]
            {
                new Section(
                    Index: 0, Id: null, Name: null, Kind: LoadKind.Active, KindKey: null, Bit: 0,
                    States: legacy.States, StatesTypeKey: legacy.StatesType,
                    Counters: legacy.Counters, Powers: legacy.PowersW ?? new List<long>(),
                    Path: path, StatesPath: ConfigPath.Join(path, "states"),
                    StatesTypePath: ConfigPath.Join(path, "statesType"),
                    CountersPath: ConfigPath.Join(path, "counters"),
                    PowersPath: ConfigPath.Join(path, "powersW"),
                    BitPath: MaskPath(inputPath), IsExplicit: false,
                    Elements: legacy.Elements ?? new List<int>(),
                    Tolerance: legacy.PowerTolerance,
                    FirstNumber: legacy.FirstNumber)
            };
        }

        return Array.Empty<Section>();
    }

    /// <summary>
    /// Returns each kind used by any section once, in LoadKinds.All order rather than section
    /// order.
    /// </summary>
    public static IReadOnlyList<LoadKind> Kinds(IReadOnlyList<Section> sections) =>
        LoadKinds.All.Where(kind => sections.Any(section => section.Kind == kind)).ToArray();

    /// <summary>
    /// Highest bit reached by sections with steps, each counting at most 500 steps from its start
    /// bit: sections at bit 4 with 3 powers and at bit 0 with 600 powers give 7 and 500, so 500 is
    /// returned; with no such section the result is 0.
    /// </summary>
    public static int BitCount(IReadOnlyList<Section> sections) =>
        sections.Where(section => section.StepCount > 0)
            .Select(section => section.StartBit + Math.Min(section.StepCount, 500))
            .DefaultIfEmpty(0)
            .Max();

    public static int TotalSteps(IReadOnlyList<Section> sections) =>
        sections.Sum(section => section.StepCount);

    /// <summary>
    /// A missing block gives the default set; in a present block, a missing R, L or C becomes 1.0
    /// and a missing RInL or RInC becomes 0.0.
    /// </summary>
    public static InputCoefficients Coefficients(InputDto input)
    {
        var coefficients = input.Coefficients;
        if (coefficients is null)
        {
            return InputCoefficients.Default;
        }

        return new InputCoefficients(
            coefficients.R ?? 1.0,
            coefficients.L ?? 1.0,
            coefficients.C ?? 1.0,
            coefficients.RInL ?? 0.0,
            coefficients.RInC ?? 0.0);
    }
}
