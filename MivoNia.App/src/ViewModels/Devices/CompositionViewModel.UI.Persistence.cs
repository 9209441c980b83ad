/*
 * Writes the working composition and keeps the view in step with it. AcceptAsync adapts a module
 * record to what the live device reported and reverts the record if the restart is declined.
 * Persist works out which modules were removed or must be recreated, hands a copy of working to
 * the runtime and requests a restart. RefreshProfiles rebuilds the profile lists from disk, and
 * RebuildModules rebuilds the rows from working by comparing each module with the loaded
 * composition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Signing;
using MivoNia.Core.Site;
using MivoNia.Modbus;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Journal;
using MivoNia.Wpf;

namespace MivoNia.App.ViewModels.Devices;

public sealed partial class CompositionViewModel
{
	// Принимает модуль, чей номер или профиль не совпал с составом: запись состава подправляется под прочитанное
	// из модуля и после подтверждения применяется с перезапуском. Без подтверждения запись возвращается как была.
	public async Task AcceptAsync(IDeviceLink device)
	{
		var identity = device.State.Identity;
		// Nothing happens without a reported identity, or when the device's module is no longer in
		// working.
		if (identity is null || working.Find(device.Device.Id) is not { } module) return;

		// The original values are kept so that a declined confirmation restores the record.
		var savedSerial  = module.Serial;
		var savedProfile = module.Profile;
		string? make;
		string text;
		if (identity.Problem == IdentityProblem.WrongSerial && identity.Serial is { } serial)
		{
			// The new serial text uses the device type's serial format when it has one, otherwise
			// plain invariant digits.
			make = (device.Device.Type.Serial?.Format(serial) ?? serial.ToString(CultureInfo.InvariantCulture));
			// Refused when another composition module already carries that serial; the record
			// stays unchanged.
			if (Duplicate(module, serial) is { } front)
			{
				await dialogs.InformAsync("Модуль уже в составе", $"Модуль №{make} уже есть в составе — «{front.Name}». Проверьте адреса модулей.", Tone.Warning);
				return;
			}
			module.Serial = make;
			text = $"На месте «{module.Name}» теперь модуль №{make} (был №{device.Device.Serial}). Группы и настройки остаются, архив пишется по новому номеру.";
		}
		else if (identity.Problem == IdentityProblem.WrongProfile)
		{
			var profile = AcceptedProfiles.FirstOrDefault(item => item.Ide == identity.Ide);
			if (profile is null)
			{
				await dialogs.InformAsync("Нет профиля", $"Профиля для проекта {ModuleIdentity.FormatIde(identity.Ide)} нет — запросите его у производителя и добавьте файлом («Добавить профиль из файла…» в «Составе объекта»).", Tone.Warning);
				return;
			}
			// Заводской номер читается из модуля по новому профилю.
			var probe = await ModuleProbe.ReadAsync(device.Settings.Host, device.Settings.SharedPort ?? device.Settings.Port,
			                                        (byte)device.Settings.UnitId, [profile], default, Connector);
			// make stays null when the probe read no serial or the new profile has no serial
			// format. In that case only the profile changes.
			make = probe.Serial is { } read ? profile.DeviceType.Serial?.Format(read) : null;
			// The duplicate check uses the raw number read, even when it could not be formatted.
			if (probe.Serial is { } taken && Duplicate(module, taken) is { } other)
			{
				await dialogs.InformAsync("Модуль уже в составе", $"Модуль №{make} уже есть в составе — «{other.Name}». Проверьте адреса модулей.", Tone.Warning);
				return;
			}
			module.Profile = profile.IdeText;
			if (make is not null) module.Serial = make;
			text = make is null
				? $"На месте «{module.Name}» теперь модуль проекта {profile.Caption}. Заводской номер не прочитан — он проверится при подключении."
				: $"На месте «{module.Name}» теперь модуль №{make} с профилем {profile.Caption}.";
			// Inputs and meters are compared by id and in order. When they differ, Persist lists
			// the module as recreated.
			if (!SameStructure(device.Device.Type, profile.DeviceType))
				text += " Вводы и измерители у нового профиля другие — группы модуля будут созданы заново.";
		}
		else return;

		// Persist writes the whole of working, so pending edits go with it.
		if (IsDirty) text += " Другие изменения состава тоже будут применены.";
		if (!await ConfirmRestartAsync("Принять модуль", text))
		{
			module.Serial  = savedSerial;
			module.Profile = savedProfile;
			return;
		}
		Persist("Оператор: принят модуль — " + text);
	}

	// Другой модуль состава с тем же заводским номером.
	private SiteModule? Duplicate(SiteModule module, uint serial) => working.Modules.FirstOrDefault(other =>
		other != module && ModuleIdentity.SameSerial(other.Serial, serial));

	// Совпадают ли вводы и измерители двух профилей по идентификаторам.
	private static bool SameStructure(DeviceTypeModel before, DeviceTypeModel after) =>
		before.Inputs.Select(input => input.Id).SequenceEqual(after.Inputs.Select(input => input.Id), StringComparer.OrdinalIgnoreCase)
		&& before.Meters.Select(meter => meter.Id).SequenceEqual(after.Meters.Select(meter => meter.Id), StringComparer.OrdinalIgnoreCase);

	// Подтверждение записи состава с перезапуском программы.
	private Task<bool> ConfirmRestartAsync(string caption, string text) =>
		UnderLoad.ConfirmRestartAsync(runtime, dialogs, caption, text, "Применить и перезапустить");

	// Записывает состав и запрашивает перезапуск. `complex` — собранная автоматически группа, записывается вместе
	// с составом.
	private bool Persist(string action, GroupProfile? complex = null)
	{
		// Finds modules present in the loaded composition but gone from working.
		var removed = loaded.Site.Modules.Select(module => module.Id)
			.Where(id => working.Find(id) is null).ToList();

		// Модули, у которых сменился профиль с другими вводами или измерителями: их описание создаётся заново.
		var recreated = working.Modules.Where(module =>
		{
			// A module is recreated only when it has a runtime device, its profile text differs
			// from the device's, the new profile is accepted, and inputs or meters differ. A
			// profile change with the same input and meter ids is not in the list.
			if (runtime.FindDevice(module.Id) is not { } device) return false;
			if (module.Profile.Equals(device.Device.Profile.IdeText, StringComparison.OrdinalIgnoreCase)) return false;
			var newProfile = AcceptedProfiles.FirstOrDefault(profile => profile.IdeText.Equals(module.Profile, StringComparison.OrdinalIgnoreCase));
			return newProfile is not null && !SameStructure(device.Device.Type, newProfile.DeviceType);
		}).Select(module => module.Id).ToList();

		try
		{
			// The runtime gets a clone of working, so later edits cannot alter what was saved.
			// Removed and recreated ids are passed together, and AddedModel describes both new and
			// recreated modules.
			runtime.SaveComposition(Clone(working), baseline, [.. removed, .. recreated], AddedModel(recreated), complex);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			// On failure no restart is requested, and the error appears in the view's message.
			var text = "Состав не записан: " + exception.Message;
			Message     = text;
			MessageTone = Tone.Danger;
			return false;
		}

		runtime.Journal.Add(JournalLevel.Info, "Состав объекта", action);
		restart.Request();
		return true;
	}

	// Модель новых модулей и модулей, пересоздаваемых со сменой профиля.
	private SystemModel AddedModel(IReadOnlyCollection<string> rebuilt)
	{
		var site = new SiteDocument
		{
			Title   = working.Title,
			// модуль объекта уже в составе (замена профиля) — описывается по новому профилю
			Modules = working.Modules.Where(module => loaded.Site.Find(module.Id) is null || rebuilt.Contains(module.Id, StringComparer.OrdinalIgnoreCase)).ToList(),
		};
		// Only the model of the build result is used here.
		return SiteLoader.Build(site, profileFiles.Where(item => item.Accepted).ToArray()).Model;
	}

	public void Refresh()
	{
		// Re-reads each row's state and re-raises the values that depend on the runtime, such as
		// whether a trial is running.
		foreach (var row in Modules) row.Refresh();
		RaiseSummary();
		OnPropertyChanged(nameof(CanApply));
		OnPropertyChanged(nameof(ApplyToolTip));
	}

	private void RaiseSummary()
	{
		OnPropertyChanged(nameof(SummaryText));
		OnPropertyChanged(nameof(SummaryTone));
	}

	private void RefreshProfiles()
	{
		// Reads every profile file in the catalogue. Accepted ones are reduced to one per project:
		// the one with the latest Issued date, where a missing date counts as oldest and ties keep
		// the earlier file. The result is sorted by name in the current culture.
		profileFiles    = SiteLoader.ReadProfiles(paths.ProfilesDirectory, TrustedSigningKeys.Production, allowUnsigned);
		AcceptedProfiles = profileFiles.Where(item => item.Accepted).Select(item => item.Result.Profile!)
			.GroupBy(profile => profile.Ide).Select(group => group.OrderByDescending(profile => profile.Issued ?? DateOnly.MinValue).First())
			.OrderBy(profile => profile.Name, StringComparer.CurrentCulture).ToArray();

		Profiles.Clear();
		// Every file gets a row, rejected ones included. A profile is attached to the row only
		// when the file was accepted.
		foreach (var file in profileFiles)
		{
			var profile = file.Result.Profile;
			string text;
			Tone tone;
			if (file.Accepted)
			{
				if (file.Result.Signature.State != SignatureState.Valid)
				{
					text = "Без подписи — принимает только отладочная сборка";
					tone = Tone.Warning;
				}
				else
				{
					text = "Подписан, ключ " + file.Result.Signature.KeyId;
					tone = Tone.Success;
				}
			}
			else
			{
				text = "Не принят: " + file.Problem;
				tone = Tone.Danger;
			}
			// Falls back to the file name when the file did not load as a profile.
			Profiles.Add(new ProfileRowViewModel(file.File, profile?.Caption ?? System.IO.Path.GetFileName(file.File), text,
			                                     tone, file.Accepted ? profile : null));
		}
		OnPropertyChanged(nameof(AcceptedProfiles));
		OnPropertyChanged(nameof(HasProfiles));
	}

	private void RebuildModules()
	{
		Modules.Clear();
		foreach (var module in working.Modules)
		{
			var profile  = ModuleIdentity.TryParseIde(module.Profile, out var ide)
				? AcceptedProfiles.FirstOrDefault(item => item.Ide == ide) : null;
			// Status compares against the loaded composition, not against baseline.
			var known    = loaded.Site.Find(module.Id);
			// изменён — имя, профиль или номер отличаются от загруженного состава
			var edited   = known is null || Identity(known) != Identity(module);
			// Load problems are looked up by module id, ignoring case.
			var problem  = loaded.Problems.FirstOrDefault(item => item.ModuleId.Equals(module.Id, StringComparison.OrdinalIgnoreCase));
			// Status order: a module absent from the loaded composition is new, and an edited one
			// is changed. Otherwise a load problem shows in red, a missing runtime device asks for
			// a restart, and a loaded, unchanged module has no status text.
			var device   = runtime.FindDevice(module.Id);
			(string? Text, Tone Tone) status = known is null
				? ("Новый — заработает после перезапуска", Tone.Info)
				: !edited ? problem is null ? device is null ? ("Не загружен — перезапустите программу", Tone.Warning) : (null, Tone.Neutral) : (problem.Text, Tone.Danger)
				: ("Изменён — изменения после перезапуска", Tone.Info);

			// An edited module's row gets no device, so no live state is shown for it.
			Modules.Add(new CompositionModuleViewModel(module, profile, edited ? null : device, status.Text, status.Tone));
		}
		// Profile rows learn which modules use them, which RemoveProfileAsync checks before
		// deleting.
		foreach (var other in Profiles) other.UsedBy = UsersOf(other.Profile);

		OnPropertyChanged(nameof(IsEmpty));
		RaiseSummary();
	}

	private string UsersOf(ModuleProfile? profile) => profile is null ? string.Empty
		: string.Join(", ", working.Modules.Where(module => ModuleIdentity.TryParseIde(module.Profile, out var ide) && ide == profile.Ide)
		                            .Select(module => module.Name));

	private static (string Name, string Profile, string Serial) Identity(SiteModule module) => (module.Name, module.Profile, module.Serial);
}
