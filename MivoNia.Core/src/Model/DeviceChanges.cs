/*
 * Compares two device snapshots index by index and collects step, alarm, apparatus and
 * auto-regulation changes, plus the control mode before and after. Detect is the only way to build
 * an instance. With no previous snapshot, the step and alarm lists stay empty. Every apparatus
 * within the type's count is reported, and so is every input that has auto data. Callers then read
 * IsFirst, IsEmpty, ModeChanged or StepsOf instead of diffing snapshots themselves.
 */
using System.Linq;
using System.Collections.Generic;

using MivoNia.Core.Codes;


namespace MivoNia.Core.Model;

/// <summary>
/// То, что поменялось за один прочитанный снимок, — ступени, аварии, аппараты, авторегулирование.
/// </summary>
public sealed class DeviceChanges
{
	/// <summary>
	/// Private, so instances come only from Detect; the lists are stored as passed.
	/// </summary>
	private DeviceChanges(
		IReadOnlyList<StepChange> steps,
		IReadOnlyList<AlarmChange> alarms,
		IReadOnlyList<ApparatusChange> apparatus,
		IReadOnlyList<AutoChange> auto,
		ControlMode? modeBefore,
		ControlMode modeAfter,
		bool isFirst
	)
	{
		Steps = steps;
		Alarms = alarms;
		Apparatus = apparatus;
		Auto = auto;
		ModeBefore = modeBefore;
		ModeAfter = modeAfter;
		IsFirst = isFirst;
	}

	/// <summary>
	/// Ordered by input, then step, because Detect fills it in nested loops; StepsOf relies on this
	/// order.
	/// </summary>
	public IReadOnlyList<StepChange> Steps { get; }

	/// <summary>
	/// Raised alarms come first, in after's order, followed by cleared ones in before's order.
	/// </summary>
	public IReadOnlyList<AlarmChange> Alarms { get; }

	public IReadOnlyList<ApparatusChange> Apparatus { get; }

	public IReadOnlyList<AutoChange> Auto { get; }

	/// <summary>Режим управления в прошлом снимке; <c>null</c> для первого.</summary>
	public ControlMode? ModeBefore { get; }

	/// <summary>Режим управления в новом снимке.</summary>
	public ControlMode ModeAfter { get; }

	/// <summary>Включили или выключили автоматическое управление.</summary>
	public bool ModeChanged => ModeBefore is { } before && before != ModeAfter;

	/// <summary>
	/// Это <em>первый</em> снимок — сравнивать его не с чем.
	/// </summary>
	public bool IsFirst { get; }

	/// <summary>Изменений нет — в том числе и в первом кадре.</summary>
	public bool IsEmpty =>
		Steps.Count == 0
		&& Alarms.Count == 0
		&& Apparatus.Count == 0
		&& Auto.Count == 0
		&& !ModeChanged;

	/// <summary>Изменения одного входа — в порядке ступеней.</summary>
	public IEnumerable<StepChange> StepsOf(int input)
		=> Steps.Where(change => change.Input == input);

	/// <summary>
	/// Что поменялось из <paramref name="before"/> в <paramref name="after"/>.
	/// </summary>
	/// <param name="before">Прошлый снимок; <c>null</c> для первого.</param>
	public static DeviceChanges Detect(
		DeviceTypeModel type,
		DeviceData? before,
		DeviceData after
	)
	{
		ArgumentNullException.ThrowIfNull(type);
		ArgumentNullException.ThrowIfNull(after);

		List<StepChange> steps = [];
		List<AlarmChange> alarms = [];
		// Without a previous snapshot there is nothing to compare steps or alarms against, so both
		// lists stay empty.
		if (before is not null)
		{
			// Only indices present in both snapshots are compared; for example, 3 inputs before
			// and 2 after compares inputs 0 and 1 only.
			for (int i = 0; i < Math.Min(before.Inputs.Count, after.Inputs.Count); i++)
			{
				InputData old = before.Inputs[i];
				InputData now = after.Inputs[i];
				for (int j = 0; j < Math.Min(old.Steps.Count, now.Steps.Count); j++)
				{
					StepState oldState = old.Steps[j].State;
					StepState newState = now.Steps[j].State;
					bool wasHidden = Hidden(old, j);
					bool nowHidden = Hidden(now, j);
					// A step is reported when its state differs or when only its operator-hidden
					// flag flips.
					if (oldState != newState || wasHidden != nowHidden)
					{
						steps.Add(new StepChange(
							i, j, oldState, newState, wasHidden, nowHidden));
					}
				}
			}

			// Активные аварии сравниваются по номеру аварийного бита.
			HashSet<int> oldAlarms = before.ActiveAlarms
				.Select(alarm => alarm.Position).ToHashSet();
			// Alarms are matched by bit position, so two alarms with the same Position count as
			// one.
			HashSet<int> newAlarms = after.ActiveAlarms
				.Select(alarm => alarm.Position).ToHashSet();
			alarms.AddRange(after.ActiveAlarms
				.Where(alarm => !oldAlarms.Contains(alarm.Position))
				.Select(alarm => new AlarmChange(alarm, true)));
			// A cleared alarm carries the AlarmBitModel taken from the previous snapshot.
			alarms.AddRange(before.ActiveAlarms
				.Where(alarm => !newAlarms.Contains(alarm.Position))
				.Select(alarm => new AlarmChange(alarm, false)));
		}

		List<ApparatusChange> apparatus = [];
		// Bounded by both the snapshot and the type, so apparatus beyond the type's count are
		// ignored.
		for (int i = 0; i < Math.Min(after.Apparatus.Count, type.Apparatus.Count); i++)
		{
			// A missing previous entry yields null, which always counts as a change.
			ApparatusData? old = before is not null && i < before.Apparatus.Count
				? before.Apparatus[i]
				: null;
			ApparatusData now = after.Apparatus[i];
			// Only Code is compared; a differing Position alone adds no entry.
			if (old == null || old.Code != now.Code)
			{
				apparatus.Add(new ApparatusChange(i, old, now));
			}
		}

		List<AutoChange> auto = [];
		// Walks all current inputs, including ones the previous snapshot lacked.
		for (int i = 0; i < after.Inputs.Count; i++)
		{
			AutoData? now = after.Inputs[i].Auto;
			if (now == null)
			{
				// Inputs without their own regulation are skipped, so losing auto data produces no
				// entry.
				continue;
			}
			AutoData? old = before is not null && i < before.Inputs.Count
				? before.Inputs[i].Auto
				: null;
			// When old is null, old?.IsOn is null and never equals a bool, so && short-circuits
			// before old.ActiveNumber and the input is reported.
			if (old?.IsOn == now.IsOn && old.ActiveNumber == now.ActiveNumber)
			{
				continue;
			}
			auto.Add(new AutoChange(i, old, now));
		}

		// On the first snapshot ModeBefore is null, so ModeChanged is false and only IsFirst marks
		// it.
		return new DeviceChanges(
			steps,
			alarms,
			apparatus,
			auto,
			before?.ControlMode,
			after.ControlMode,
			isFirst: before == null
		);
	}

	/// <summary>
	/// Indices past the end of HiddenByOperator count as not hidden.
	/// </summary>
	private static bool Hidden(InputData input, int step)
		=> step < input.HiddenByOperator.Count && input.HiddenByOperator[step];
}
