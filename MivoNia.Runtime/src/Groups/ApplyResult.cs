/*
 * Holds the outcome of one load request: requested versus selected watts and vars, the time,
 * origin and failures, with derived target pairs and flags for exactness and partial failure.
 */
using System;
using System.Collections.Generic;
using MivoNia.Core.Steps;

namespace MivoNia.Runtime.Groups;

public sealed record ApplyResult(
    long RequestedW,
    long SelectedW,
    DateTimeOffset Time,
    string Origin,
    IReadOnlyList<string> Failures)
{
    public long RequestedVar { get; init; }
    public long SelectedVar { get; init; }
    public LoadSetpoint Setpoint { get; init; }
    /// <summary>
    /// Any failure entry marks the result partial, even when IsExact is also true.
    /// </summary>
    public bool IsPartial => Failures.Count > 0;
    public LoadTarget Requested => new(RequestedW, RequestedVar);
    public LoadTarget Selected => new(SelectedW, SelectedVar);
    /// <summary>
    /// Both pairs must match, so 500 W with 10 var requested against 500 W with 0 var selected is
    /// not exact.
    /// </summary>
    public bool IsExact => RequestedW == SelectedW && RequestedVar == SelectedVar;
}
