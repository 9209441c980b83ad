namespace MivoNia.Cloud.Client;

/// <summary>The modem's settings together with their hash.</summary>
public sealed record ModemSettingsResponse(string Hash, ModemSettings Settings);

/// <summary>One saved plan's identity as the modem's plan list hands it over.</summary>
public sealed record ModemPlanInfo(
    string Ide,
    string Model,
    string Fingerprint,
    string Hash,
    int Size);

/// <summary>The modem's saved plans together with their hash.</summary>
public sealed record ModemPlansResponse(string Hash, IReadOnlyList<ModemPlanInfo> Plans);

/// <summary>Which module the modem reported.</summary>
public sealed record ModemModule(string Serial, string Ide);

/// <summary>
/// What the agent reports while it waits on the modem: its version, boot, clock, the settings and plans
/// hashes it holds and the module. Seen: stream keys already sent to a server. Held: stream keys the agent
/// is holding for this modem.
/// </summary>
public sealed record ModemWaitRequest(
    string AgentVersion,
    int Boot,
    string Clock,
    string SettingsHash,
    string PlansHash,
    ModemModule Module,
    string? ModuleProblem = null,
    IReadOnlyList<string>? Seen = null,
    IReadOnlyList<HeldStream>? Held = null,
    string? PageVersion = null);

/// <summary>
/// The answer to a wait. ServerTimeUtc is the agent's clock correction. SettingsHash and PlansHash are the
/// server's current hashes. Watch tells the agent to watch the modem; Reason may name why. Held echoes the
/// stream keys the server is still holding.
/// </summary>
public sealed record ModemWaitResponse(
    DateTime ServerTimeUtc,
    string SettingsHash,
    string PlansHash,
    bool Watch,
    string? Reason,
    IReadOnlyList<HeldStream>? Held = null);
