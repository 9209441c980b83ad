/*
 * Immutable snapshot of one group member's input, connection, eligibility, block details, data and
 * mode.
 */
using MivoNia.Core;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Runtime.Control;

namespace MivoNia.Runtime.Groups;

public sealed record MemberState(
    InputControl Input,
    bool Connected,
    bool Eligible,
    string? BlockReason,
    Tone BlockTone,
    InputData? Data,
    ControlMode Mode);
