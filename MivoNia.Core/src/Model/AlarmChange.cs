/*
 * Records one alarm bit that became active (Raised true) or cleared.
 */
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

public sealed record AlarmChange(AlarmBitModel Alarm, bool Raised);
