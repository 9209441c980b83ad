using MivoNia.Core.Archive;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

/// <summary>One compiled catalogue channel.</summary>
public sealed record PlanChannel(
    string          Key,
    string          Title,
    string          Unit,
    PlanChannelKind Kind,
    int?            Input     = null,
    bool            Reactive  = false,
    int?            Meter     = null,
    IReadOnlyList<PlanValue>? Values = null,
    bool            Mean      = false,
    PlanDcNeed      Dc        = PlanDcNeed.None);

/// <summary>One compiled meter.</summary>
public sealed record PlanMeter(
    string               Id,
    string               Name,
    bool                 Dc,
    PlanRegister?        Phase       = null,
    IReadOnlyList<ushort>? PhaseUsable = null,
    PlanRefresh?         Refresh     = null,
    PlanBit?             Voltmeter   = null,
    IReadOnlyList<PlanBit>? Ammeters = null);

/// <summary>The refresh counter of a meter and its stale timing.</summary>
public sealed record PlanRefresh(int Counter, int? PerSecond, int StaleAfterMs, string Key, string StaleText, string RefreshedText);

/// <summary>One bit of a word.</summary>
public sealed record PlanBit(int Word, int Bit);

/// <summary>One parameter field.</summary>
public sealed record PlanParameter(
    int                Address,
    RegisterType       Type,
    double             Scale,
    bool               Code,
    ParameterRule      Rule);
