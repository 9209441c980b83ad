/*
 * Immutable records describe a group's status at one Sequence value: installed and available W and
 * var figures, with available var split by inductive and capacitive kind, plus whether control is
 * allowed, block details, auto-mode data and each member's state. StepLoss records one loss event
 * with its time, prior target, lost amounts and steps.
 */
using System;
using System.Collections.Generic;
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;

namespace MivoNia.Runtime.Groups;

public sealed record GroupState(
    long InstalledW,
    long AvailableW,
    bool CanControl,
    string? BlockReason,
    Tone BlockTone,
    string? NonRemoteWarning,
    bool IsAutoMode,
    AutoData AutoData,
    IReadOnlyList<MemberState> Members,
    long Sequence)
{
    public long InstalledVar { get; init; }
    public long AvailableInductiveVar { get; init; }
    public long AvailableCapacitiveVar { get; init; }
    public LoadKind? InstalledCharacter { get; init; }
    public string? BlockingAlarm { get; init; }
    public bool NoAvailableLoad { get; init; }
    /// <summary>
    /// Recomputed on each read by pairing InstalledW with InstalledVar.
    /// </summary>
    public LoadTarget Installed => new(InstalledW, InstalledVar);

    /// <summary>
    /// Any kind other than Inductive or Capacitive yields 0 rather than throwing.
    /// </summary>
    public long AvailableReactiveVar(LoadKind kind) => kind switch
    {
        LoadKind.Inductive => AvailableInductiveVar,
        LoadKind.Capacitive => AvailableCapacitiveVar,
        _ => 0
    };
}

public sealed record StepLoss(
    DateTimeOffset Time,
    LoadTarget Previous,
    long LostW,
    long LostVar,
    IReadOnlyList<string> Steps,
    string Text);
