/*
 * Plan channel kinds and which DC measurements a plan needs.
 */
namespace MivoNia.Core.Modem;

public enum PlanChannelKind { Load, Meter }

public enum PlanDcNeed { None, Voltmeter, Ammeters, All }
