using MivoNia.Core.Archive;
using MivoNia.Core.Site;

namespace MivoNia.Runtime.Archive;

// One detail sample read off the device. Time is the moment the read finishes, read
// duration how long the reads took; Words are the device's registers (0..length-1) and
// Values the process inputs - one of the two is filled, depending on what this archive
// stores. A device-down sample carries null Words: it is not part of what was saved.
internal sealed class DetailSample(DateTimeOffset time, TimeSpan readDuration,
    ushort[]? words, double?[]? values = null)
{
    public DateTimeOffset Time { get; } = time;
    public TimeSpan ReadDuration { get; } = readDuration;
    public ushort[]? Words { get; } = words;
    public double?[]? Values { get; } = values;
    public bool Written { get; set; }
}

// A detail recorder's encoder for one layout. It owns the reference data - the values last
// archived, from which the changed fields are taken - and the value counters, so a recorder
// holds one codec per layout and switches between them at interval boundaries: each keeps
// its own reference, and data from one layout never mixes into another's runs.
//
// Delta(force) records the changed fields as a partial block (seconds granularity); when the
// changes would not make it smaller than the full layout it anchors a full block instead and
// returns null otherwise - nothing changed and the maximal delta is not yet due. The first
// sample of a run is full (Reset); exact: true is the anchor's cosmetic granularity and no
// counter.
internal abstract class DetailCodec
{
    public abstract ArchiveFieldSet FieldSet { get; }
    public abstract bool HasWritten { get; }
    public abstract void Reset();
    public abstract byte[] Full(ArchiveRecordKind kind, DetailSample sample);
    public abstract (byte[] Data, bool Anchor)? Delta(ArchiveRecordKind kind, DetailSample sample,
        ArchiveSettings settings, bool exact, bool force);
}

// A device (or the standard device interface) layout: the read registers, field by field.
internal sealed class DeviceCodec(DeviceFields fields, IReadOnlyList<ArchiveBlock> blocks,
    int registerCount) : DetailCodec
{
    // last archived values, for every register of the read range
    private readonly ushort[] written = new ushort[registerCount];
    /// <summary>
    /// Two bytes per register inside the blocks, so gaps cost nothing: blocks of 10 and 6 registers
    /// give 32 bytes.
    /// </summary>
    private readonly int fullSize = 2 * blocks.Sum(block => block.Count);
    private bool hasWritten;
    public override ArchiveFieldSet FieldSet => fields;
    public override bool HasWritten => hasWritten;
    public override void Reset() => hasWritten = false;

    // A device sample always carries its words (down and comm-error samples archive nothing).
    public override byte[] Full(ArchiveRecordKind kind, DetailSample sample)
    {
        var values = sample.Words;
        foreach (var block in blocks) // the blocks can leave register gaps - absent never compare equal
            Array.Copy(values, block.Start, written, block.Start, Math.Min(block.Count, values.Length - block.Start));
        hasWritten = true;
        return ArchiveFormat.EncodeDeviceFull(kind, sample.Time, sample.ReadDuration, values, blocks);
    }

    public override (byte[] Data, bool Anchor)? Delta(ArchiveRecordKind kind, DetailSample sample,
        ArchiveSettings settings, bool exact, bool force)
    {
        var values = sample.Words;
        var (changed, coarse) = fields.Changed(values, written, settings, exact);
        if (!exact) fields.Count(sample.Time, changed); // the exact anchor is cosmetic only
        // Force still writes when nothing changed, so the runs may hold only coarse fields or none
        // at all.
        if (changed.Count == 0 && !force) return null;
        // Coarse fields go into the runs but never trigger a record by themselves: only changed is
        // tested above.
        var runs = fields.Runs(changed.Concat(coarse).ToArray(), bytesPerValue: 2);
        // Equal size also falls back, so a delta is kept only when strictly smaller than the full
        // layout.
        if (ArchiveFormat.RunsSize(runs, bytesPerValue: 2) >= fullSize) // changes too large to pay off -
            return (Full(kind, sample), Anchor: true);                // anchor the accurate values instead
        // The reference takes only the written runs, and only once the delta is kept; the anchor
        // path refreshes it inside Full.
        foreach (var (start, count) in runs)
            Array.Copy(values, start, written, start, count);
        return (ArchiveFormat.EncodeDeviceRuns(kind, sample.Time, sample.ReadDuration, values, runs), Anchor: false);
    }
}

// A process-input group layout: the channels, one field each; a run carries its values back
// to back. A channel without a finite current value records as "none" - a group sample is
// never null itself.
internal sealed class GroupCodec(GroupFields fields, int channels) : DetailCodec
{
    // last archived values, for every channel of the written layout
    private readonly double?[] written = new double?[channels];
    private bool hasWritten;
    public override ArchiveFieldSet FieldSet => fields;
    public override bool HasWritten => hasWritten;
    public override void Reset() => hasWritten = false;

    // A group sample always carries its values.
    public override byte[] Full(ArchiveRecordKind kind, DetailSample sample)
    {
        var values = sample.Values;
        // Only the overlapping prefix is copied; channels past a shorter sample keep their
        // previous reference.
        Array.Copy(values, written, Math.Min(values.Length, written.Length));
        hasWritten = true;
        return ArchiveFormat.EncodeGroupFull(kind, sample.Time, values);
    }

    public override (byte[] Data, bool Anchor)? Delta(ArchiveRecordKind kind, DetailSample sample,
        ArchiveSettings settings, bool exact, bool force)
    {
        var values = sample.Values;
        var changed = fields.Changed(values, written, settings, exact);
        if (!exact) fields.Count(sample.Time, changed);
        if (changed.Count == 0 && !force) return null;
        var runs = fields.Runs(changed, bytesPerValue: 4);
        // The full group record is 4 bytes per channel: 8 channels give 32 bytes, and a delta of
        // that size or more anchors instead.
        if (ArchiveFormat.RunsSize(runs, bytesPerValue: 4) >= channels * 4) // a float is 4 bytes
            return (Full(kind, sample), Anchor: true);
        foreach (var (start, count) in runs)
            Array.Copy(values, start, written, start, Math.Min(count, written.Length - start));
        return (ArchiveFormat.EncodeGroupRuns(kind, sample.Time, values, runs), Anchor: false);
    }
}
