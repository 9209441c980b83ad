/*
 * Health status of a step; Unknown is zero, so the default.
 */
namespace MivoNia.Core.Health;

public enum StepHealthStatus { Unknown, Normal, Reduced, NoPower, Above }
