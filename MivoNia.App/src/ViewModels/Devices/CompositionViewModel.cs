/*
 * Holds the state behind the site composition editor: the loaded composition, a baseline and a
 * working copy that edits change, and the profile files on disk. Both copies are JSON round-trip
 * clones of loaded.Site, so edits never touch the loaded document. IsDirty compares their
 * serialised forms, and a change to it re-raises CanApply and the summary. Revert and Reload reset
 * both copies from loaded.Site, while Apply persists working. The demo edition disables editing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime;
using MivoNia.Wpf;

namespace MivoNia.App.ViewModels.Devices;

public sealed partial class CompositionViewModel : ObservableObject
{
	private readonly AppPaths        paths;
	private readonly MivoNiaRuntime   runtime;
	private readonly DialogService   dialogs;
	private readonly AppRestart      restart;
	private readonly SiteLoadResult  loaded;
	private readonly bool            allowUnsigned;
	/// <summary>
	/// Null when no cloud catalogue is connected; the cloud paths then return early.
	/// </summary>
	private readonly IPublicProfiles? cloud;

	/// <summary>
	/// The comparison point for IsDirty. Every assignment here clones loaded.Site.
	/// </summary>
	private SiteDocument baseline;
	private SiteDocument working;
	/// <summary>
	/// Set when a profile is installed from a file or the cloud, and cleared by no member here, not
	/// even Revert, so IsDirty stays true once it is set.
	/// </summary>
	private bool         profilesChanged;
	private IReadOnlyList<ProfileFileInfo> profileFiles = Array.Empty<ProfileFileInfo>();

	[ObservableProperty] private string title;
	[ObservableProperty] private bool isDirty;
	[ObservableProperty] private ModuleEditorViewModel? editor;
	[ObservableProperty] private ModuleFinderViewModel? finder;
	[ObservableProperty] private Tone messageTone;
	[ObservableProperty] private string message = string.Empty;

	public bool CanEdit { get; } = !ProgramInfo.IsDemoEdition;

	public ObservableCollection<CompositionModuleViewModel> Modules { get; } = new();

	public ObservableCollection<ProfileRowViewModel> Profiles { get; } = new();

	public IReadOnlyList<ModuleProfile> AcceptedProfiles { get; private set; } = Array.Empty<ModuleProfile>();

	public CompositionViewModel(AppPaths paths, MivoNiaRuntime runtime, DialogService dialogs, AppRestart restart,
	                            SiteLoadResult loaded, bool allowUnsigned = true, IPublicProfiles? cloud = null)
	{
		this.paths         = paths;
		this.runtime       = runtime;
		this.dialogs       = dialogs;
		this.restart       = restart;
		this.loaded        = loaded;
		this.allowUnsigned = allowUnsigned;
		this.cloud         = cloud;

		// Profiles are read before modules, because rows resolve profiles from AcceptedProfiles.
		baseline = Clone(loaded.Site);
		working  = Clone(loaded.Site);
		title    = working.Title;
		RefreshProfiles();
		RebuildModules();

		if (!CanEdit)
		{
			message     = "В демо-версии состав объекта задан: модуль встроенный. Другой модуль — «Сменить модуль» в «Настройки → О программе».";
			messageTone = Tone.Info;
		}
	}

	/// <summary>
	/// The empty placeholder shows only when there are no rows and neither the editor nor the
	/// finder is open. Their change handlers re-raise this value.
	/// </summary>
	public bool IsEmpty => Modules.Count == 0 && Editor is null && Finder is null;

	public bool HasProfiles => Profiles.Count > 0;

	public bool CanApply => CanEdit && IsDirty && runtime.Trials?.IsRunning != true;

	public string ApplyToolTip => runtime.Trials?.IsRunning == true
		? "Идёт испытание — состав объекта можно изменить после его завершения"
		: "Записать состав и перезапустить программу: связь с модулями закроется на несколько секунд";

	public string SummaryText => Summary().Text;

	public Tone SummaryTone => Summary().Tone;

	private (string Text, Tone Tone) Summary()
	{
		// Pending changes take precedence over everything else. Otherwise rows in Danger tone are
		// counted; for example, 1 of 3 such rows gives an attention text with 1 of 3 in Danger
		// tone.
		if (IsDirty) return ("изменён — нужен перезапуск", Tone.Warning);
		if (Modules.Count == 0) return ("модулей нет — добавьте", Tone.Warning);

		var attention = Modules.Count(row => row.StatusTone == Tone.Danger);
		return attention > 0
			? ($"требуют внимания: {attention} из {Modules.Count}", Tone.Danger)
			: ($"модулей: {Modules.Count}", Tone.Neutral);
	}

	// Перечитывает состав, если оператор ничего не правит.
	public void Reload()
	{
		// Skipped while edits are pending or the editor is open, so operator input is not thrown
		// away.
		if (IsDirty || Editor is not null) return;
		baseline = Clone(loaded.Site);
		working  = Clone(loaded.Site);
		Title    = working.Title;
		RefreshProfiles();
		RebuildModules();
	}

	[RelayCommand]
	private void Revert()
	{
		// Discards all edits to the composition. profilesChanged is left as it is, so installed
		// profiles still keep it dirty.
		baseline = Clone(loaded.Site);
		working  = Clone(loaded.Site);
		Title    = working.Title;
		Editor   = null;
		Message  = string.Empty;
		RebuildModules();
		UpdateDirty();
	}

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task ApplyAsync()
	{
		// Re-checked here because the command's CanExecute looks only at CanEdit.
		if (!CanApply) return;
		if (!await ConfirmRestartAsync("Применить состав объекта", "Состав объекта изменён.")) return;
		Persist("Оператор: состав объекта изменён — перезапуск.");
	}

	/// <summary>
	/// Comparing serialised JSON compares content rather than references, so renaming a module and
	/// then renaming it back leaves the composition clean.
	/// </summary>
	private void UpdateDirty() => IsDirty = profilesChanged || Json(working) != Json(baseline);

	private static string Json(object value) => JsonSerializer.Serialize(value, ConfigJson.WriteOptions);

	/// <summary>
	/// A JSON round trip gives a deep copy that shares no objects with the source.
	/// </summary>
	private static SiteDocument Clone(SiteDocument document) =>
		JsonSerializer.Deserialize<SiteDocument>(JsonSerializer.Serialize(document, ConfigJson.WriteOptions), ConfigJson.ReadOptions)!;

	partial void OnTitleChanged(string value)
	{
		// The document stores the trimmed title, while the bound property keeps the operator's
		// text.
		working.Title = value.Trim();
		UpdateDirty();
	}

	partial void OnIsDirtyChanged(bool value)
	{
		OnPropertyChanged(nameof(CanApply));
		RaiseSummary();
	}

	partial void OnEditorChanged(ModuleEditorViewModel? value) => OnPropertyChanged(nameof(IsEmpty));

	partial void OnFinderChanged(ModuleFinderViewModel? value) => OnPropertyChanged(nameof(IsEmpty));
}
