/*
 * Keeps the protocol header and footer settings in bindable fields. The constructor fills them
 * from the service through Reload, and ChooseLogo sets the logo path from a file dialog. Save
 * checks that path, builds a new TrialSettings from the fields, passes it to the service and
 * reports the result through Message.
 */
namespace MivoNia.App.ViewModels.Trials;

using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Runtime.Trials;

/// <summary>
/// Настройки шапки и подвала протокола: организация, адрес, реквизиты, логотип и данные
/// специалиста.
/// </summary>
public sealed partial class TrialSettingsViewModel : ObservableObject
{
	public StatusMessage Message { get; } = new();

	[ObservableProperty]
	private string organization = string.Empty;

	[ObservableProperty]
	private string address = string.Empty;

	[ObservableProperty]
	private string details = string.Empty;

	[ObservableProperty]
	private string logoFile = string.Empty;

	/// <summary>Ф. И. О. специалиста; если поле пустое, специалист не сохраняется.</summary>
	[ObservableProperty]
	private string testerName = string.Empty;

	[ObservableProperty]
	private string testerPosition = string.Empty;

	/// <summary>Включать ли в протокол методику испытаний.</summary>
	[ObservableProperty]
	private bool protocolMethodology;

	private readonly TrialService service;
	private readonly DialogService dialogs;

	public TrialSettingsViewModel(TrialService service, DialogService dialogs)
	{
		this.service = service;
		this.dialogs = dialogs;
		// Fields are filled right away, so the screen opens with the saved values.
		Reload();
	}

	/// <summary>Перечитывает сохранённые настройки испытаний.</summary>
	public void Reload()
	{
		TrialSettings s = service.Settings;
		Organization = s.Organization;
		Address = s.Address;
		Details = s.Details;
		// A null logo or a missing tester becomes an empty string, so every field holds text; Save
		// turns an empty logo back into null.
		LogoFile = s.LogoFile ?? string.Empty;
		TesterName = s.Tester?.Name ?? string.Empty;
		TesterPosition = s.Tester?.Position ?? string.Empty;
		ProtocolMethodology = s.ProtocolMethodology;
	}

	// --- логотип ---------------------------------------------------------

	[RelayCommand]
	private void ChooseLogo()
	{
		string? file = dialogs.OpenFile(
			"Изображения (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
			"Логотип организации для протокола");
		// A cancelled dialog gives null and keeps the previous path.
		if (file is not null)
			LogoFile = file;
	}

	// --- сохранение ------------------------------------------------------

	[RelayCommand]
	private void Save()
	{
		// An empty path means no logo and passes; a non-empty path must name an existing file, or
		// nothing is saved.
		if (LogoFile.Length > 0 && !File.Exists(LogoFile))
		{
			Message.Show("Файл логотипа не найден.", Tone.Danger, 10);
			return;
		}
		try
		{
			// A blank or whitespace-only name drops the whole tester: name "  " with position
			// "Engineer" saves Tester as null.
			service.SaveSettings(new TrialSettings
			{
				Organization = Organization,
				Address = Address,
				Details = Details,
				LogoFile = LogoFile.Length == 0 ? null : LogoFile,
				Tester = string.IsNullOrWhiteSpace(TesterName)
					? null
					: new TrialPerson { Name = TesterName.Trim(), Position = UnitInfoEditor.Trim(TesterPosition) },
				ProtocolMethodology = ProtocolMethodology,
			});
			Message.Show("Настройки испытаний сохранены.", Tone.Success, 10);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Only file and access errors are caught here; any other exception goes up to the
			// caller.
			Message.Show("Не сохранено: " + ex.Message, Tone.Danger, 10);
		}
	}

	public void Tick() => Message.Expire();
}
