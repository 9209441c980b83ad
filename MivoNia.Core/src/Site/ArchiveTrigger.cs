using System.Globalization;
using MivoNia.Core.Codes;

namespace MivoNia.Core.Site;

/// <summary>
/// An archive event trigger (PM rev.2): an event fires when a quantity crosses its bound
/// and holds there for at least DelayS.
/// </summary>
public sealed class ArchiveTrigger
{
    /// <summary>Source scope value: watch all groups.</summary>
    public const string AllGroups = "groups";

    public string Id { get; set; } = NewId();
    public bool Enabled { get; set; } = true;

    /// <summary>Group name, or <see cref="AllGroups"/>.</summary>
    public string Source { get; set; } = AllGroups;

    public TriggerQuantity Quantity { get; set; } = TriggerQuantity.ULine;

    /// <summary>Bound of the trigger: below it (below), above it (above), lower end of the band (outside).</summary>
    public double Threshold { get; set; } = 380;

    /// <summary>Upper end of the band (outside).</summary>
    public double High { get; set; } = 420;

    /// <summary>Hold time of the crossing before the event, seconds (0 = immediately).</summary>
    public double DelayS { get; set; } = 2;

    public TriggerPhases Phases { get; set; } = TriggerPhases.Any;
    public TriggerCondition Condition { get; set; } = TriggerCondition.Below;

    /// <summary>
    /// A shallow copy is a full copy, since every member is a string, number, enum or bool.
    /// </summary>
    public ArchiveTrigger Clone() => (ArchiveTrigger)MemberwiseClone();

    /// <summary>
    /// The first 8 of the 32 hex digits of a new GUID.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>Canonical reference of a group's measurement source.</summary>
    public static string MeterSource(string deviceId, string meterId) => SourceRef.Meter(deviceId, meterId).ToString();

    /// <summary>Identity without the name and the enabled flag: who decides the event.</summary>
    public string Signature
        => string.Create(CultureInfo.InvariantCulture,
            $"{Source}|{Quantity}|{Phases}|{Condition}|{Threshold}|{High}|{DelayS}");

    /// <summary>Short human text: the quantity, the unit and the bound.</summary>
    public string Describe()
    {
        var unit = TriggerMath.Unit(Quantity);
        var unitTail = unit.Length > 0 ? " " + unit : string.Empty;
        // For example, an out-of-band ULine trigger with 380 and 420 reads "Uл вне 380…420"
        // followed by the unit.
        var head = Condition switch
        {
            TriggerCondition.Below => $"{TriggerMath.Caption(Quantity)} < {TriggerMath.Format(Threshold)}{unitTail}",
            TriggerCondition.Above => $"{TriggerMath.Caption(Quantity)} > {TriggerMath.Format(Threshold)}{unitTail}",
            _ => $"{TriggerMath.Caption(Quantity)} вне {TriggerMath.Format(Threshold)}…{TriggerMath.Format(High)}{unitTail}",
        };

        var tail = new List<string>();
        // Only three-phase quantities mention the phase choice.
        if (TriggerMath.IsThreePhase(Quantity))
        {
            tail.Add(TriggerMath.PhasesText(Phases));
        }

        // A zero delay reads "сразу"; a delay of 2 reads "2 с".
        tail.Add(DelayS > 0 ? TriggerMath.Format(DelayS) + " с" : "сразу");
        return head + " (" + string.Join(", ", tail) + ")";
    }

    /// <summary>A copy with clamped values and a fresh identifier where it is missing.</summary>
    public ArchiveTrigger Normalized()
    {
        var normalized = Clone();
        if (string.IsNullOrWhiteSpace(normalized.Id))
        {
            normalized.Id = NewId();
        }

        normalized.Source = string.IsNullOrWhiteSpace(normalized.Source) ? AllGroups : normalized.Source.Trim();
        if (!double.IsFinite(normalized.Threshold))
        {
            normalized.Threshold = 0;
        }

        // Threshold is made finite first, so a bad High falls back to a finite value and gives a
        // zero-width band.
        if (!double.IsFinite(normalized.High))
        {
            normalized.High = normalized.Threshold;
        }

        // For a band, Threshold must not exceed High, so reversed ends are swapped: 420/380
        // becomes 380/420.
        if (normalized.Condition == TriggerCondition.Outside && normalized.High < normalized.Threshold)
        {
            (normalized.Threshold, normalized.High) = (normalized.High, normalized.Threshold);
        }

        // Hold time is kept within 0…3600 s; NaN or infinity means no delay.
        normalized.DelayS = double.IsFinite(normalized.DelayS) ? Math.Clamp(normalized.DelayS, 0, 3600) : 0;

        // Single-value quantities always carry Phases.Any, so an irrelevant phase choice cannot
        // make two equal triggers differ in Signature.
        if (!TriggerMath.IsThreePhase(normalized.Quantity))
        {
            normalized.Phases = TriggerPhases.Any;
        }

        return normalized;
    }
}
