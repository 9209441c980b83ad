/*
 * Holds the archive recorder's settings: change thresholds, recording intervals, event-source
 * switches, storage limits and a list of include-triggers, each starting at its default. Clone
 * gives a copy with its own trigger list and trigger objects. Normalized works on such a copy, so
 * the instance it is called on is left unchanged. It forces the format name and version, clamps
 * each numeric setting into a fixed range, replaces non-finite doubles with defaults and cleans
 * the trigger list through each trigger's own Normalized.
 */
namespace MivoNia.Core.Site;

/// <summary>Archive recording settings; serialized to mivonia-archive-settings v1.</summary>
public sealed class ArchiveSettings
{
    /// <summary>
    /// Normalized writes this into Format whatever was read, so a normalized copy carries this
    /// name.
    /// </summary>
    public const string FormatName = "mivonia-archive-settings";

    // Project defaults from the PM rev.2: ΔU 5 В, ΔI 3 А / 1 %,
    // Δf 0.1 Гц, Δcosφ 0.03, U= 1 %, |P| 1 кВт, THD 0.5 %.
    public const double DefaultVoltageThresholdV = 5.0;
    public const double DefaultCurrentThresholdA = 3.0;
    public const double DefaultCurrentThresholdPercent = 1.0;
    public const double DefaultFrequencyThresholdHz = 0.1;
    public const double DefaultPowerFactorThreshold = 0.03;
    public const double DefaultDcVoltageThresholdPercent = 1.0;
    public const double DefaultPowerThresholdKw = 1.0;
    public const double DefaultThdThresholdPercent = 0.5;

    public string Format { get; set; } = FormatName;
    public int FormatVersion { get; set; } = 1;

    // Change thresholds of the trend recorder (PM rev.2).
    public double VoltageThresholdV { get; set; } = DefaultVoltageThresholdV;
    public double CurrentThresholdA { get; set; } = DefaultCurrentThresholdA;
    public double CurrentThresholdPercent { get; set; } = DefaultCurrentThresholdPercent;
    public double DcVoltageThresholdPercent { get; set; } = DefaultDcVoltageThresholdPercent;
    public double FrequencyThresholdHz { get; set; } = DefaultFrequencyThresholdHz;
    public double PowerFactorThreshold { get; set; } = DefaultPowerFactorThreshold;

    // Below this phase current cosφ is treated as unreliable (small currents).
    public double PowerFactorMinCurrentA { get; set; } = 10.0;
    public double PowerThresholdKw { get; set; } = DefaultPowerThresholdKw;
    public double ThdThresholdPercent { get; set; } = DefaultThdThresholdPercent;

    // Recording intervals, seconds.
    public int ControlIntervalS { get; set; } = 60;
    /// <summary>
    /// PreEventS and PostEventS are clamped to 0.5–15 s and fall back to 2 and 5 s when not finite.
    /// </summary>
    public double PreEventS { get; set; } = 2.0;
    public double PostEventS { get; set; } = 5.0;

    // Event sources (PM rev.2).
    public bool TriggerOnStepsChanged { get; set; } = true;
    public bool TriggerOnAlarmRaised { get; set; } = true;
    public bool TriggerOnAlarmCleared { get; set; } = true;
    public bool TriggerOnConnectionLost { get; set; } = true;
    public bool TriggerOnConnectionRestored { get; set; } = true;
    public bool TriggerOnApparatusChanged { get; set; } = true;

    /// <summary>
    /// Whether a stale meter reading raises an event. Off by default.
    /// </summary>
    public bool TriggerOnMeterStale { get; set; }
    /// <summary>
    /// Normalized keeps the file size limit within 16–1024 MB, the free-space warning within
    /// 0.1–100000 GB and the days-left warning within 1–3650.
    /// </summary>
    public int MaxFileSizeMb { get; set; } = 256;
    public double WarnFreeSpaceGb { get; set; } = 5.0;
    public int WarnDaysLeft { get; set; } = 30;

    /// <summary>Include-triggers (PM rev.2): an event fires when a quantity crosses its bound for the set time.</summary>
    public List<ArchiveTrigger> Triggers { get; set; } = new();

    /// <summary>
    /// MemberwiseClone copies the scalar settings but would share the Triggers list, so the list is
    /// rebuilt from per-trigger clones; a null list becomes empty, and a null entry stays null for
    /// Normalized to drop.
    /// </summary>
    public ArchiveSettings Clone()
    {
        var copy = (ArchiveSettings)MemberwiseClone();
        copy.Triggers = (Triggers ?? new List<ArchiveTrigger>()).Select(trigger => trigger?.Clone()!).ToList();
        return copy;
    }

    /// <summary>Normalized settings: bounds, interval grid, identifiers of the triggers.</summary>
    public ArchiveSettings Normalized()
    {
        // Working on a clone leaves the caller's settings untouched, and Clone guarantees a
        // non-null Triggers list for the filtering below.
        var normalized = Clone();
        normalized.Format = FormatName;
        normalized.FormatVersion = 1;
        // Each double is clamped to its own range: for example, 2000 V becomes 1000 V and NaN
        // becomes the 5 V default. CurrentThresholdPercent and PowerFactorMinCurrentA may reach 0,
        // while the other thresholds have a positive floor.
        normalized.VoltageThresholdV = Clamp(normalized.VoltageThresholdV, 0.01, 1000, DefaultVoltageThresholdV);
        normalized.CurrentThresholdA = Clamp(normalized.CurrentThresholdA, 0.01, 10000, DefaultCurrentThresholdA);
        normalized.CurrentThresholdPercent = Clamp(normalized.CurrentThresholdPercent, 0, 100, DefaultCurrentThresholdPercent);
        normalized.DcVoltageThresholdPercent = Clamp(normalized.DcVoltageThresholdPercent, 0.01, 100, DefaultDcVoltageThresholdPercent);
        normalized.FrequencyThresholdHz = Clamp(normalized.FrequencyThresholdHz, 0.001, 10, DefaultFrequencyThresholdHz);
        normalized.PowerFactorThreshold = Clamp(normalized.PowerFactorThreshold, 0.001, 1, DefaultPowerFactorThreshold);
        normalized.PowerFactorMinCurrentA = Clamp(normalized.PowerFactorMinCurrentA, 0, 100000, 10.0);
        normalized.PowerThresholdKw = Clamp(normalized.PowerThresholdKw, 0.001, 100000, DefaultPowerThresholdKw);
        normalized.ThdThresholdPercent = Clamp(normalized.ThdThresholdPercent, 0.01, 100, DefaultThdThresholdPercent);
        normalized.ControlIntervalS = Math.Clamp(normalized.ControlIntervalS, 15, 180);
        normalized.PreEventS = Clamp(normalized.PreEventS, 0.5, 15, 2.0);
        normalized.PostEventS = Clamp(normalized.PostEventS, 0.5, 15, 5.0);
        normalized.MaxFileSizeMb = Math.Clamp(normalized.MaxFileSizeMb, 16, 1024);
        normalized.WarnFreeSpaceGb = Clamp(normalized.WarnFreeSpaceGb, 0.1, 100000, 5.0);
        normalized.WarnDaysLeft = Math.Clamp(normalized.WarnDaysLeft, 1, 3650);
        // Null entries are dropped and each trigger is normalized, which may give it a new Id.
        // DistinctBy then keeps only the first trigger for each Id, comparing Ids ordinally and
        // case-sensitively.
        normalized.Triggers = normalized.Triggers
            .Where(trigger => trigger != null)
            .Select(trigger => trigger.Normalized())
            .DistinctBy(trigger => trigger.Id)
            .ToList();
        return normalized;
    }

    /// <summary>
    /// NaN and infinities go to the fallback instead of being clamped, so +∞ does not quietly
    /// become the upper bound.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
