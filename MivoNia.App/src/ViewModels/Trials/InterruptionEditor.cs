namespace MivoNia.App.ViewModels.Trials;

using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;
using MivoNia.Presentation;
using MivoNia.Runtime.Trials;

/// <summary>
/// Редактор условий прерывания испытания: аварийные границы напряжения и частоты,
/// выдержки и действие при сорванном эпизоде.
/// </summary>
public sealed partial class InterruptionEditor : ObservableObject
{
	// --- границы напряжения ---

	/// <summary>Порог «нет напряжения», в процентах от номинального.</summary>
	[ObservableProperty]
	private string voltageLossPercent = "50";

	/// <summary>Нижняя граница напряжения, в процентах от номинального.</summary>
	[ObservableProperty]
	private string voltageLowPercent = "70";

	/// <summary>Верхняя граница напряжения, в процентах от номинального.</summary>
	[ObservableProperty]
	private string voltageHighPercent = "130";

	/// <summary>
	/// Seconds without voltage before the test is interrupted.
	/// </summary>
	[ObservableProperty]
	private string voltageLossS = "1";

	/// <summary>Нижняя граница частоты, в процентах от номинальной (на постоянном токе не показывается).</summary>
	[ObservableProperty]
	private string frequencyLowPercent = "85";

	/// <summary>Верхняя граница частоты, в процентах от номинальной.</summary>
	[ObservableProperty]
	private string frequencyHighPercent = "115";

	/// <summary>
	/// Seconds outside the limits before the test is interrupted.
	/// </summary>
	[ObservableProperty]
	private string deviationS = "3";

	/// <summary>Краткая подпись выдержки вне границ: для ЩПТ проверяется только верхняя граница.</summary>
	public string DeviationLead => IsBattery ? "U выше" : "U вне";

	/// <summary>Подпись строки на панели испытаний: для ЩПТ уставка одна (верхняя граница), для остальных — обе.</summary>
	public string DeviationCondition => IsBattery
		? "Напряжение выше верхней границы"
		: ShowFrequency
			? "Напряжение или частота за аварийными границами"
			: "Напряжение за аварийными границами";

	/// <summary>Выдержка при потере связи, с.</summary>
	[ObservableProperty]
	private string linkLossS = "10";

	[ObservableProperty]
	private TrialOption selectedDropout = Dropouts[0];

	/// <summary>Показывать ли границы частоты (на постоянном токе — нет).</summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DeviationCondition))]
	private bool showFrequency = true;

	/// <summary>
	/// DeviationCondition, DeviationLead and ShowVoltageLow are computed from this flag. They get
	/// change notifications only because they are listed here.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DeviationCondition), nameof(DeviationLead), nameof(ShowVoltageLow))]
	private bool isBattery;

	[ObservableProperty]
	private string kindNote = string.Empty;

	/// <summary>Для ЩПТ нижняя граница напряжения не показывается.</summary>
	public bool ShowVoltageLow => !IsBattery;

	[ObservableProperty]
	private string abnormalText = string.Empty;

	/// <summary>
	/// По виду объекта: частота проверяется только на переменном токе, а для ЩПТ
	/// нижней границы напряжения нет.
	/// </summary>
	public void SetKind(TrialObjectKind kind)
	{
		// Setting ShowFrequency and IsBattery raises notifications for the labels computed from
		// them, so the screen updates without extra calls.
		ShowFrequency = !TrialObjectKinds.IsDirectCurrent(kind);
		IsBattery = !TrialGuardNotes.HasLowVoltageBound(kind);
		KindNote = TrialGuardNotes.For(kind);
	}

	/// <summary>
	/// This order is the order of the on-screen list. Its first entry, Repeat, is the default for
	/// selectedDropout. The field is static, so it is filled before any instance initializer reads
	/// it.
	/// </summary>
	public static readonly IReadOnlyList<TrialOption> Dropouts =
	[
		new("Repeat", "повторить эпизод (один повтор)"),
		new("Skip", "пропустить эпизод (пометка в протоколе)"),
		new("Interrupt", "прервать испытание"),
	];

	/// <summary>Варианты действия при сорванном эпизоде для списка на экране.</summary>
	public IReadOnlyList<TrialOption> DropoutOptions => Dropouts;

	/// <summary>Заполняет поля из сохранённых условий прерывания.</summary>
	public void Load(TrialInterruption interruption)
	{
		VoltageLossPercent = TrialText.Number(interruption.VoltageLossPercent, 3);
		VoltageLossS = TrialText.Number(interruption.VoltageLossS, 3);
		VoltageLowPercent = TrialText.Number(interruption.VoltageLowPercent, 3);
		VoltageHighPercent = TrialText.Number(interruption.VoltageHighPercent, 3);
		FrequencyLowPercent = TrialText.Number(interruption.FrequencyLowPercent, 3);
		FrequencyHighPercent = TrialText.Number(interruption.FrequencyHighPercent, 3);
		DeviationS = TrialText.Number(interruption.DeviationS, 3);
		LinkLossS = TrialText.Number(interruption.LinkLossS, 3);
		// First throws if no option Id matches the saved Dropout name, so every DropoutEpisode
		// member needs an entry in Dropouts.
		SelectedDropout = Dropouts.First(option => option.Id == interruption.Dropout.ToString());
	}

	/// <summary>Разбирает поля; ошибки добавляются в <paramref name="problems"/>,
	/// <paramref name="compensation"/> передаётся как есть.</summary>
	public TrialInterruption ToInterruption(List<string> problems, bool? compensation)
	{
		// Неразобранное поле даёт NaN и запись в список ошибок.
		double Number(string text, string what)
		{
			// A parsed infinity is rejected too, so a stored limit is either finite or NaN.
			if (Fmt.TryParseNumber(text, out double value) && double.IsFinite(value))
				return value;
			problems.Add("Прерывание: «" + what + "» — введите число.");
			return double.NaN;
		}

		// A value is always returned, even when fields fail to parse. Those fields hold NaN, so
		// callers must check problems before using it.
		return new TrialInterruption
		{
			VoltageLossPercent = Number(VoltageLossPercent, "нет напряжения, % U ном"),
			VoltageLossS = Number(VoltageLossS, "нет напряжения дольше, с"),
			VoltageLowPercent = Number(VoltageLowPercent, "U не ниже, % U ном"),
			VoltageHighPercent = Number(VoltageHighPercent, "U не выше, % U ном"),
			FrequencyLowPercent = Number(FrequencyLowPercent, "f не ниже, % f ном"),
			FrequencyHighPercent = Number(FrequencyHighPercent, "f не выше, % f ном"),
			DeviationS = Number(DeviationS, "вне границ дольше, с"),
			LinkLossS = Number(LinkLossS, "нет связи дольше, с"),
			Compensation = compensation,
			Dropout = Enum.Parse<DropoutEpisode>(SelectedDropout.Id),
		};
	}
}
