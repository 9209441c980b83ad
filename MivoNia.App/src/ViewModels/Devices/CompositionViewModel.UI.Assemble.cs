/*
 * Builds a candidate composition from the modules ticked in the search window and builds it
 * against the accepted profile files. It then derives one group from the resulting model. After
 * the restart confirmation it makes that candidate the working composition and persists it
 * together with the group. Build problems, a missing group or a declined confirmation stop before
 * working changes, and a failed write puts the previous working document back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Signing;
using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Runtime;
using MivoNia.Runtime.Devices;
using MivoNia.Wpf;

namespace MivoNia.App.ViewModels.Devices;

public sealed partial class CompositionViewModel
{
	// «Собрать комплекс»: из отмеченных модулей строится новый состав и одна группа; после подтверждения состав
	// записывается и программа перезапускается.
	internal async Task AssembleAsync(IReadOnlyList<FoundModuleViewModel> selected)
	{
		// With nothing selected, or while a trial runs, the call does nothing and shows no
		// message.
		if (selected.Count == 0 || !CanAssembleComplex) return;

		var site = FoundModules.Compose(working, selected);
		var result = SiteLoader.Build(site, profileFiles.Where(item => item.Accepted).ToArray());
		if (result.Problems.Count > 0)
		{
			await dialogs.InformAsync("Комплекс не собран", string.Join(Environment.NewLine, result.Problems.Select(problem => problem.Text)),
				Tone.Warning);
			return;
		}

		// ComplexRules.Build returns null on failure and may leave reason null, which is why there
		// is a fallback text.
		var complex = ComplexRules.Build(result.Model, out var reason);
		if (complex is null)
		{
			await dialogs.InformAsync("Комплекс не собран", reason ?? "Группу собрать не удалось.", Tone.Warning);
			return;
		}
		// Only the first group goes into the confirmation text. A mode that does not parse reads
		// the same as no measurement.
		var group = complex.Groups[0];
		var mode  = MeasurementModes.TryParse(group.Measurement.Mode, out var measurement) ? measurement switch
		{
			MeasurementMode.Sum        => $"сумма {TextFormat.Count(group.Measurement.Meters.Count, "измерителя", "измерителей", "измерителей")}",
			MeasurementMode.Single     => "один измеритель",
			_                          => "без измерений",
		} : "без измерений";

		var added   = string.Join(", ", site.Modules.Select(module => module.Name));
		// Lists modules of the current working composition that the new one lacks, so the operator
		// sees what leaves before confirming.
		var removed = working.Modules.Where(module => site.Find(module.Id) is null).Select(module => module.Name).ToList();
		var text = $"В составе — {TextFormat.Count(site.Modules.Count, "модуль", "модуля", "модулей")}: {added}. Группа «{group.Name}» — до {TextFormat.Number(group.Settings.MaxSetpointKw, 0)} кВт, измерение — {mode}."
		         + (removed.Count == 0 ? string.Empty : " Уйдут из состава: " + string.Join(", ", removed) + " (архивы модулей останутся).");
		if (!await ConfirmRestartAsync("Собрать комплекс", text)) return;

		// working is swapped before Persist because Persist writes working. On a failed write the
		// previous document is restored, so the editor keeps its former state.
		var saved = working;
		working   = site;
		if (!Persist($"Оператор: собран комплекс — {added}; группа «{group.Name}».", complex))
		{
			working = saved;
			return;
		}
		// The finder closes only after a successful write.
		Finder = null;
	}
}
