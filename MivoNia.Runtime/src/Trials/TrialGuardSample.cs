namespace MivoNia.Runtime.Trials;

/// <summary>One call of the guard: how long ago the command was given, whether the engine is still starting, whether a battery is discharging and what was measured.</summary>
internal readonly record struct GuardSample(
    double SinceCommandS,
    bool EngineStarting = false,
    bool Discharging = false,
    /// <summary>The trial's voltage measured in its last second. NaN — there is no such measurement.</summary>
    double LastSecondV = double.NaN,
    /// <summary>The open-circuit voltage before the discharge. NaN — the discharge has not started yet.</summary>
    double OpenCircuitV = double.NaN,
    /// <summary>Where in the discharge the plan is, seconds.</summary>
    double DischargeS = double.NaN);

/// <summary>A member of a trial link: its id, its name and whether the trial can use its data.</summary>
internal readonly record struct GuardLink(string Id, string Name, bool CanUseData);

/// <summary>One member's state. <see cref="HasData"/> — the member can give the trial its own data.</summary>
internal readonly record struct GuardMember(bool HasData, string BlockingAlarm, bool Remote, string BlockReason, bool Auto = false, bool Observer = false, string Name = "");
