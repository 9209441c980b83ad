using System.Collections.Generic;

using MivoNia.Core.Codes;
using MivoNia.Core.Steps;

namespace MivoNia.Core.Model;

/// <summary>
/// Состояния ступеней входа и суммы по ним.
/// </summary>
public sealed class InputData
{
	internal InputData(
		IReadOnlyList<StepData> steps,
		LoadInputModel input,
		uint[] maskWords,
		uint[] hideWords,
		AutoData auto
	)
	{
		Steps = steps;
		MaskWords = maskWords;
		HideWords = hideWords;
		Auto = auto;
		// One flag per step, all false when the device gives no hide words. HiddenByOperator
		// therefore always matches Steps in length.
		bool[] hidden = new bool[steps.Count];
		if (hideWords != null)
		{
			for (int j = 0; j < hidden.Length; j++)
			{
				// StepBits, StepKinds, StepReactiveVar and StepActiveW must each have at least
				// steps.Count entries, or indexing throws.
				hidden[j] = StepMask.IsSet(hideWords, input.StepBits[j]);
			}
		}
		HiddenByOperator = hidden;
		for (int j = 0; j < steps.Count; j++)
		{
			StepData step = steps[j];
			LoadKind kind = input.StepKinds[j];
			long reactive = input.StepReactiveVar[j];
			// The "On" totals include steps hidden by the operator. The "Available" totals exclude
			// them.
			if (step.IsOn)
			{
				OnActiveW += input.StepActiveW[j];
				OnReactiveVar += reactive;
				if (kind == LoadKind.Inductive)
				{
					OnInductiveVar += reactive;
				}
				if (kind == LoadKind.Capacitive)
				{
					// Capacitive power is subtracted, so two 25000 var capacitive steps that are
					// on give OnCapacitiveVar -50000 while OnReactiveVar is +50000.
					OnCapacitiveVar -= reactive;
				}
				OnCount++;
			}
			if (step.IsAvailable && !hidden[j])
			{
				switch (kind)
				{
					case LoadKind.Active:
						AvailableActiveW += input.StepActiveW[j];
						break;
					case LoadKind.Inductive:
						AvailableInductiveVar += reactive;
						break;
					case LoadKind.Capacitive:
						AvailableCapacitiveVar -= reactive;
						break;
				}
				// Active steps and steps of any other kind are counted here too.
				AvailableCount++;
			}
			else if (!hidden[j] && step.State is not (
				StepState.NoData or StepState.Hidden
			))
			{
				// Only visible, unavailable steps count as faults. Steps in the NoData or Hidden
				// state never do.
				FaultCount++;
			}
		}
	}

	/// <summary>Состояния ступеней.</summary>
	public IReadOnlyList<StepData> Steps { get; }

	/// <summary>Маски ступеней.</summary>
	public IReadOnlyList<uint> MaskWords { get; }

	/// <summary>Ступени, скрытые оператором, — <c>null</c>, если устройство этого не умеет.</summary>
	public IReadOnlyList<uint>? HideWords { get; }

	/// <summary>Какие ступени скрыты оператором.</summary>
	public IReadOnlyList<bool> HiddenByOperator { get; }

	/// <summary>Регулирование этого входа, или <c>null</c>, если у него нет своего.</summary>
	public AutoData? Auto { get; }

	/// <summary>Сумма активных мощностей введённых ступеней.</summary>
	public long OnActiveW { get; }

	public long OnReactiveVar { get; }
	public long OnInductiveVar { get; }
	public long OnCapacitiveVar { get; }

	/// <summary>Сумма активных мощностей доступных и не скрытых ступеней.</summary>
	public long AvailableActiveW { get; }

	public long AvailableInductiveVar { get; }
	public long AvailableCapacitiveVar { get; }

	public int OnCount { get; }
	public int AvailableCount { get; }

	/// <summary>Ступени, которые из-за неисправности недоступны.</summary>
	public int FaultCount { get; }

	/// <summary>Реактивная мощность доступных ступеней заданного вида, под знаком.</summary>
	public long AvailableReactiveVar(LoadKind kind) => kind switch
	{
		LoadKind.Inductive => AvailableInductiveVar,
		LoadKind.Capacitive => AvailableCapacitiveVar,
		_ => 0,
	};

	/// <summary>Ступень доступна и не скрыта оператором.</summary>
	public bool IsUsable(int index)
		=> Steps[index].IsAvailable && !HiddenByOperator[index];
}
