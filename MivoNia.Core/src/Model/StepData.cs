using MivoNia.Core.Codes;

namespace MivoNia.Core.Model;

/// <summary>
/// Прочитанные с устройства состояние и код расстановки одной ступени.
/// </summary>
/// <param name="Code">
/// Код расстановки.
/// </param>
/// <param name="Counter">
/// Срабатывания за всё время — <c>null</c>, когда устройство его не ведёт.
/// </param>
public readonly record struct StepData(StepState State, ushort Code, uint? Counter)
{
	/// <summary>Ступень введена.</summary>
	public bool IsOn => State == StepState.On;

	/// <summary>Ступень доступна для ввода и для регулирования.</summary>
	public bool IsAvailable => StateTexts.IsAvailable(State);
}
