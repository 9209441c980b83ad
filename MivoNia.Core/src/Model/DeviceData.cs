/*
 * Holds one decoded read of the device next to its raw RegisterSnapshot. It keeps the decoded
 * ControlMode together with its raw code. The internal constructor stores the given lists without
 * checking them.
 */
using System.Linq;

using MivoNia.Core.Codes;
using MivoNia.Core.Registers;
using MivoNia.Core.Steps;

namespace MivoNia.Core.Model;

/// <summary>
/// Прочитанное с устройства — входы, счётчики, аппараты, аварии.
/// </summary>
public sealed class DeviceData
{
	internal DeviceData(
		RegisterSnapshot snapshot,
		ControlMode controlMode,
		ushort controlModeCode,
		IReadOnlyList<InputData> inputs,
		IReadOnlyList<MeterReading> meters,
		IReadOnlyList<ApparatusData> apparatus,
		IReadOnlyList<uint> alarmWords,
		IReadOnlyList<AlarmBitModel> activeAlarms
	)
	{
		Snapshot = snapshot;
		ControlMode = controlMode;
		ControlModeCode = controlModeCode;
		Inputs = inputs;
		Meters = meters;
		Apparatus = apparatus;
		AlarmWords = alarmWords;
		ActiveAlarms = activeAlarms;
		// Computed once, as the first active alarm with BlocksControl in list order; null when
		// none blocks.
		BlockingAlarm = activeAlarms.FirstOrDefault(alarm => alarm.BlocksControl);
	}

	public RegisterSnapshot Snapshot { get; }

	public ControlMode ControlMode { get; }

	public ushort ControlModeCode { get; }

	public IReadOnlyList<InputData> Inputs { get; }

	public IReadOnlyList<MeterReading> Meters { get; }

	public IReadOnlyList<ApparatusData> Apparatus { get; }

	public IReadOnlyList<uint> AlarmWords { get; }

	public IReadOnlyList<AlarmBitModel> ActiveAlarms { get; }

	/// <summary>Авария, из-за которой автоматика не работает, если она есть.</summary>
	public AlarmBitModel? BlockingAlarm { get; }
}
