/*
 * Step selection policy, setpoint field and setpoint mode; each defaults to its first member.
 */
namespace MivoNia.Core.Steps;

public enum SelectionPolicy { Nearest, NotAbove, NotBelow }

public enum SetpointField { First, Second }

public enum SetpointMode { ActiveReactive, ActivePowerFactor, ApparentPowerFactor }
