/*
 * Holds the editing commands for the composition's module list and profile catalogue, plus the
 * helpers the module finder calls. Adding and editing a module go through a ModuleEditorViewModel,
 * whose draft Save validates and writes into working. Removal edits working directly, and each
 * module edit ends with RebuildModules and UpdateDirty so rows and the dirty flag follow working.
 * Profiles come from a file or from the cloud catalogue and pass the same loading and signature
 * checks, after which RefreshProfiles reloads the catalogue from disk. ScanEndpoints, FoundRows,
 * CompleteFromCloudAsync and ReprobeAsync feed the search window with addresses, table rows and
 * profile lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Cloud.Client;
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
	[RelayCommand(CanExecute = nameof(CanEdit))]
	private void AddModule()
	{
		// Opening the editor closes the finder. The third editor argument is true here, as it is
		// in EditModule when the runtime has no device for the module.
		Message   = string.Empty;
		Finder    = null;
		Editor    = new ModuleEditorViewModel(this, null, true);
	}

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private void FindModules()
	{
		Message   = string.Empty;
		Editor    = null;
		Finder    = new ModuleFinderViewModel(this);
		// Scanning starts as soon as the finder opens.
		Finder.ScanCommand.Execute(null);
	}

	// «Свернуть» и «Собрать комплекс» — из окна поиска.
	internal void CloseFinder() => Finder = null;

	/// <summary>
	/// A null Trials counts as not running, so only a running trial blocks assembling.
	/// </summary>
	internal bool CanAssembleComplex => runtime.Trials?.IsRunning != true;

	internal ModbusConnector Connector => runtime.Connector;

	// Адреса для поиска: общий порт модулей состава, которые сейчас не на связи, плюс диапазон сканирования.
	// Адреса, занятые соединениями программы, пропускаются.
	internal IReadOnlyList<ScanEndpoint> ScanEndpoints(IReadOnlyList<ScanEndpoint> network)
	{
		// Collects the endpoint texts of every connected device, at its own port and at its shared
		// port (or the own port again when there is none), compared ignoring case.
		var busy   = runtime.Devices.Where(device => device.State.IsConnected)
		                   .SelectMany(device => new[] { device.Settings.Port, device.Settings.SharedPort ?? device.Settings.Port }
		                        .Select(port => new ScanEndpoint(device.Settings.Host.Trim(), port, (byte)device.Settings.UnitId).Text))
		                   .ToHashSet(StringComparer.OrdinalIgnoreCase);
		var online = OnlineModules();

		var result = new List<ScanEndpoint>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Add skips busy endpoints and keeps only the first occurrence of each text. Composition
		// modules therefore come before the scan range, and duplicates collapse.
		void Add(ScanEndpoint endpoint) { if (!busy.Contains(endpoint.Text) && seen.Add(endpoint.Text)) result.Add(endpoint); }

		foreach (var module in working.Modules.Where(module => !online.Contains(module.Id)))
		{
			// The module's project id is resolved against accepted profiles only. When none
			// matches, Network is given null ports.
			var profile    = ModuleIdentity.TryParseIde(module.Profile, out var ide)
				? AcceptedProfiles.FirstOrDefault(item => item.Ide == ide) : null;
			var address    = module.Network(profile?.DeviceType.Ports);
			// An offline module is looked for on its shared port when it has one, otherwise on its
			// own port.
			Add(new(address.Host, address.SharedPort ?? address.Port, (byte)address.UnitId));
		}

		foreach (var endpoint in network) Add(endpoint);
		return result;
	}

	/// <summary>
	/// Gives the ids of connected devices, ignoring case, used to tell which composition modules
	/// are on the link.
	/// </summary>
	private HashSet<string> OnlineModules() => runtime.Devices.Where(device => device.State.IsConnected)
	                                                  .Select(device => device.Device.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

	// Строки таблицы поиска.
	internal List<FoundModuleViewModel> FoundRows(IReadOnlyList<ScanHit> hits,
	                                              IReadOnlyDictionary<string, (string Text, Tone Tone)>? notes = null) =>
		FoundModules.Rows(working, OnlineModules(), hits, AcceptedProfiles,
		                  hit => hit.Probe is { ControlConnections: > 0, Profile.DeviceType.Ports: { } ports }
		                      && !OwnControl(hit.Endpoint.Host, ports.Control.Port), notes, HasCloud);

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private void EditModule(CompositionModuleViewModel? row)
	{
		// Without a row the command does nothing.
		if (row is null) return;
		Message = string.Empty;
		// The third argument is true when the runtime holds no device for this module.
		Editor  = new ModuleEditorViewModel(this, row.Module, runtime.FindDevice(row.Module.Id) is null);
	}

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task RemoveModuleAsync(CompositionModuleViewModel? row)
	{
		if (row is null) return;
		if (!await dialogs.ConfirmAsync("Убрать модуль из состава",
			$"Убрать «{row.Name}» из состава объекта? Его вводы уйдут из групп, архив модуля останется. "
			+ "Изменение вступит в силу после «Применить и перезапустить».",
			"Убрать", false)) return;
		// An editor open on the removed module is closed, so its Save cannot write into a module
		// that is no longer in working.
		if (Editor?.Original == row.Module) Editor = null;
		// Only the in-memory working document changes; nothing is written until Apply.
		working.Modules.Remove(row.Module);
		RebuildModules();
		UpdateDirty();
	}

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task AcceptModuleAsync(CompositionModuleViewModel? row)
	{
		// Rows without a live device are ignored.
		if (row?.Device is { } device) await AcceptAsync(device);
	}

	// Сохраняет черновик формы. Возвращает текст ошибки или null, когда всё сошлось.
	internal string? Save(ModuleEditorViewModel form)
	{
		// Checks run in order and return the first error text. working is touched only after every
		// check passes.
		var name = form.Name.Trim();
		if (name.Length == 0) return "Задайте имя модуля.";
		// Names must be unique ignoring case and surrounding spaces. The module being edited is
		// excluded, so keeping its own name passes.
		if (working.Modules.Any(module => module != form.Original
		                                  && module.Name.Trim().Equals(name, StringComparison.CurrentCultureIgnoreCase)))
			return $"Имя «{name}» уже есть в составе.";

		var profile = form.SelectedProfile;
		if (profile is null) return "Выберите профиль (или прочитайте его из модуля).";

		// Serial uniqueness compares the parsed number through ModuleIdentity.SameSerial, again
		// excluding the module being edited.
		if (!ModuleIdentity.TryParseSerial(form.Serial, out var serial)) return "Заводской номер — только цифры (с шильдика или «Прочитать из модуля»).";
		if (working.Modules.Any(module => module != form.Original && ModuleIdentity.SameSerial(module.Serial, serial)))
			return $"Модуль №{form.Serial.Trim()} уже есть в составе.";

		DeviceNetworkSettings? address = null;
		// Network fields are validated and applied only when the form edits them; otherwise the
		// module keeps its current address.
		if (form.EditNetwork)
		{
			if (string.IsNullOrWhiteSpace(form.Host)) return "Задайте IP-адрес или имя модуля.";
			if (!TryPort(form.Port, out var port)) return "Порт: целое число 1…65535.";
			if (!byte.TryParse(form.UnitId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unitId)) return "Unit ID: целое число 0…255.";

			int? shared = null;
			// A shared port is asked for only when the profile's device type defines ports, and it
			// must differ from the control port. For example, control 502 with shared 502 is
			// rejected.
			if (profile.DeviceType.Ports is not null)
			{
				if (!TryPort(form.SharedPort, out var sharedPort)) return "Общий порт: целое число 1…65535.";
				if (sharedPort == port) return "Порт управления и общий порт должны различаться.";
				shared = sharedPort;
			}

			// Starting from the module's existing settings keeps the fields that the form does not
			// touch; a new module starts with auto-connect on, as it is created below.
			address          = (form.Original ?? new SiteModule { AutoConnect = true }).Network(profile.DeviceType.Ports);
			address.Host     = form.Host.Trim();
			address.Port     = port;
			address.SharedPort = shared;
			address.UnitId   = unitId;
		}

		// A new module's id has the base "m" plus the serial in invariant digits, such as m1234
		// for serial 1234, made unique against existing ids by GroupRules.UniqueId.
		var module = form.Original ?? new SiteModule
		{
			Id          = GroupRules.UniqueId("m" + serial.ToString(CultureInfo.InvariantCulture), working.Modules.Select(item => item.Id)),
			AutoConnect = true,
		};
		module.Name    = name;
		module.Profile = profile.IdeText;
		module.Serial  = form.Serial.Trim();
		if (address is not null) module.SetNetwork(address, profile.DeviceType.Ports);

		// An existing module was edited in place, so only a new one is added to the list.
		if (form.Original is null) working.Modules.Add(module);
		Editor = null;
		RebuildModules();
		UpdateDirty();
		return null;
	}

	internal void CancelEditor() => Editor = null;

	// Имя другого модуля состава с тем же заводским номером.
	internal string? ModuleWithSerial(uint serial, SiteModule except) => working.Modules
		.FirstOrDefault(module => module != except && ModuleIdentity.SameSerial(module.Serial, serial))?.Name;

	// Порт текстом формы: только положительное целое (до 65535).
	internal static bool TryPort(string text, out int port) =>
		int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535;

	// Программа сама держит управляющее соединение с этим адресом и портом.
	internal bool OwnControl(string host, int controlPort) => runtime.Devices.Any(device =>
	{
		// Devices without state are skipped. Only a connected control-role link whose port matches
		// and whose host matches the trimmed host, ignoring case, counts.
		var state = device.State;
		return state is not null && state.IsConnected && state.Role == ConnectionRole.Control
		    && device.Settings.Port == controlPort && device.Settings.Host.Equals(host.Trim(), StringComparison.OrdinalIgnoreCase);
	});

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task AddProfileAsync()
	{
		// A cancelled file dialog gives null, and nothing happens.
		var path = dialogs.OpenFile("Профиль проекта ПЛК (*.lqprofile)|*.lqprofile", "Добавить профиль");
		if (path is not null) await AddProfileFromFileAsync(path);
	}

	// Копирует проверенный профиль в каталог. Возвращает false, если файл не принят или не встал на место.
	internal async Task<bool> AddProfileFromFileAsync(string path)
	{
		// Loading verifies the file against the production signing keys. When the file does not
		// load as a profile, its load report is shown.
		var loaded = ProfileLoader.LoadFile(path, TrustedSigningKeys.Production);
		if (!loaded.IsLoaded)
		{
			await dialogs.InformAsync("Профиль не добавлен", "Файл не является профилем MIVONIA или содержит ошибки:\n" + loaded.Report.ToText(8),
				Tone.Danger);
			return false;
		}
		var profile = loaded.Profile!;
		// A loaded profile can still be refused for its signature; allowUnsigned is passed to that
		// check.
		var problem = SiteLoader.SignatureProblem(loaded.Signature, allowUnsigned);
		if (problem is not null)
		{
			await dialogs.InformAsync("Профиль не добавлен", $"Профиль «{profile.Caption}» не принят: {problem}.", Tone.Danger);
			return false;
		}

		var source    = Path.GetFullPath(path);
		// Профили того же проекта в каталоге: новый файл заменяет их, другие файлы — после подтверждения.
		var sameProject = profileFiles.Where(item => item.Result.Profile?.Ide == profile.Ide).ToArray();
		// Files of the same project at another path need confirmation. Re-adding the very file
		// already in the catalogue replaces it without asking.
		var different   = sameProject.Where(item => !Path.GetFullPath(item.File).Equals(source, StringComparison.OrdinalIgnoreCase)).ToArray();
		if (different.Length > 0)
		{
			var users = string.Join("; ", different.Select(item => item.Result.Profile!.Caption));
			if (!await dialogs.ConfirmAsync("Заменить профиль",
				$"Профиль проекта {profile.IdeText} уже есть: {users}.\nЗаменить его на {profile.Caption}?", "Заменить", false))
				return false;
		}

		// Install gets the source bytes and the catalogue files of the same project. Only IO and
		// access errors are reported here; other exceptions propagate.
		try { ProfileFiles.Install(paths.ProfilesDirectory, profile.Ide, profile.Name, await File.ReadAllBytesAsync(source), sameProject.Select(item => item.File), DateTime.Now); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			await dialogs.InformAsync("Профиль не добавлен", "Не удалось скопировать файл: " + exception.Message, Tone.Danger);
			return false;
		}
		runtime.Journal.Add(JournalLevel.Info, "Состав объекта", $"Оператор: добавлен профиль {profile.Caption}.");
		// profilesChanged keeps IsDirty true even when working is unchanged, so Apply becomes
		// available.
		profilesChanged = true;
		// The catalogue is refreshed before the rows, because rows resolve profiles from
		// AcceptedProfiles.
		RefreshProfiles();
		RebuildModules();
		UpdateDirty();
		Message     = "Профиль добавлен. Модули с ним заработают после «Применить и перезапустить».";
		MessageTone = Tone.Info;
		return true;
	}

	// Облачный каталог профилей подключён.
	internal bool HasCloud => cloud is not null;

	// Для найденных модулей без профиля запрашивает профиль в облаке; если что-то установлено, такие модули
	// опрашиваются заново.
	internal async Task<IReadOnlyList<ScanHit>> CompleteFromCloudAsync(IReadOnlyList<ScanHit> hits,
	                                                                   IDictionary<string, (string Text, Tone Tone)> notes, CancellationToken token)
	{
		// Without a cloud the hits come back unchanged.
		if (cloud is null) return hits;
		var result        = hits.ToList();
		// Each (project, serial) pair is asked about at most once per call, even when several hits
		// share it.
		var asked        = new HashSet<(uint Ide, uint Serial)>();
		var installed    = false;

		for (var index = 0; index < result.Count && !token.IsCancellationRequested; index++)
		{
			var hit = result[index];
			// A hit with no local profile but a known project and serial asks the cloud without a
			// fingerprint. Its note is recorded whenever an outcome comes back.
			if (hit.Probe is { Profile: null, Ide: { } ide, StandardSerial: { } serial })
			{
				if (!asked.Add((ide, serial))) continue;
				var outcome = await CloudProfileAsync(ide, serial.ToString(CultureInfo.InvariantCulture), null, token);
				if (outcome is null) continue;
				notes[hit.Endpoint.Text] = (outcome.Text, outcome.Tone);
				installed |= outcome.Installed;
			}
			else if (!cloud.IsSignedIn && hit.Probe is { Profile: { } profile, Serial: { } count })
			{
				// When not signed in, a hit that already has a profile is checked with that
				// profile's fingerprint. A note is kept only when something was installed, so an
				// unchanged profile leaves no note.
				if (!asked.Add((profile.Ide, count))) continue;
				var outcome = await CloudProfileAsync(profile.Ide, count.ToString(CultureInfo.InvariantCulture), profile.Fingerprint, token);
				if (outcome is not null && outcome.Installed) notes[hit.Endpoint.Text] = (outcome.Text, outcome.Tone);
			}
		}
		// installed is set only by the branch for hits without a profile, and only then does
		// reprobing run.
		if (!installed) return result;

		// Only hits without a profile whose project now has an accepted profile are read again.
		// Each read gets the token, but the loop itself does not check it between hits.
		for (var index = 0; index < result.Count; index++)
			if (result[index].Probe is { Profile: null, Ide: { } ide } && AcceptedProfiles.Any(profile => profile.Ide == ide))
				result[index] = await ReprobeAsync(result[index].Endpoint, token);
		return result;
	}

	internal async Task<ScanHit> ReprobeAsync(ScanEndpoint endpoint, CancellationToken token)
	{
		// Reads through the runtime connector with the scanner's connect and request timeouts,
		// matching the module against the accepted profiles.
		var probe = await ModuleProbe.ReadAsync(endpoint.Host, endpoint.Port, endpoint.UnitId, AcceptedProfiles, token,
		                                        Connector, ModuleScanner.ConnectTimeout, ModuleScanner.RequestTimeout);
		return new(endpoint, probe);
	}

	internal sealed record CloudProfileOutcome(bool Installed, string Text, Tone Tone);

	// Запрашивает в публичном каталоге облака профиль проекта `ide` по заводскому номеру модуля и ставит его в
	// каталог профилей, как «Добавить профиль из файла». `have` — отпечаток своего профиля: тот же в облаке не
	// скачивается. Null — облака нет или запрос отменён.
	internal async Task<CloudProfileOutcome?> CloudProfileAsync(uint ide, string serial, string? have = null, CancellationToken token = default)
	{
		if (cloud is null) return null;
		PublicProfileResponse answer;
		// Cancellation by the caller returns null; a cancellation not caused by the token
		// propagates. Network failures become a short warning, and other cloud errors show their
		// message without the trailing period.
		try { answer = await cloud.PublicProfileAsync(new PublicProfileRequest(serial, ModuleIdentity.FormatIde(ide), have), token); }
		catch (OperationCanceledException) when (token.IsCancellationRequested) { return null; }
		catch (CloudException exception)
		{
			return new(false, exception.IsNetwork ? "облако недоступно" : exception.Message.TrimEnd('.'), Tone.Warning);
		}
		// Unchanged means the cloud matched the have fingerprint, so no file is processed.
		if (answer.Unchanged) return new(false, "в облаке тот же профиль", Tone.Neutral);

		byte[] content;
		// The file arrives Base64-encoded. Bad encoding is reported instead of thrown.
		try { content = Convert.FromBase64String(answer.File); }
		catch (FormatException) { return new(false, "облако прислало повреждённый файл", Tone.Danger); }
		// The same checks as for a file added by hand: a valid container, an accepted signature and the asked project.
		var loaded = ProfileLoader.Load(content, TrustedSigningKeys.Production, answer.FileName);
		if (!loaded.IsLoaded) return new(false, "профиль из облака не принят: " + loaded.Report.ToText(3), Tone.Danger);
		if (SiteLoader.SignatureProblem(loaded.Signature, allowUnsigned) is { } problem)
			return new(false, "профиль из облака не принят: " + problem, Tone.Danger);
		var profile = loaded.Profile!;
		// Refuses a file whose project differs from the one asked for.
		if (profile.Ide != ide) return new(false, "профиль из облака — другого проекта ПЛК", Tone.Danger);

		try
		{
			// Every catalogue file of the same project is handed over for replacement without
			// asking, unlike the manual path, which asks first.
			ProfileFiles.Install(paths.ProfilesDirectory, profile.Ide, profile.Name, content,
			                     profileFiles.Where(item => item.Result.Profile?.Ide == profile.Ide).Select(item => item.File), DateTime.Now);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return new(false, "профиль не записан: " + exception.Message, Tone.Danger);
		}
		runtime.Journal.Add(JournalLevel.Info, "Состав объекта", $"Оператор: профиль {profile.Caption} получен из облака.");
		profilesChanged = true;
		RefreshProfiles();
		RebuildModules();
		UpdateDirty();
		return new(true, $"профиль {profile.Caption} получен из облака", Tone.Success);
	}

	[RelayCommand(CanExecute = nameof(CanEdit))]
	private async Task RemoveProfileAsync(ProfileRowViewModel? row)
	{
		if (row is null) return;
		// A profile still used by composition modules cannot be removed. UsedBy is filled in by
		// RebuildModules.
		if (row.UsedBy.Length > 0)
		{
			await dialogs.InformAsync("Профиль используется", $"С профилем «{row.Caption}» работают модули: {row.UsedBy}. Сначала уберите их из состава.",
				Tone.Info);
			return;
		}
		if (!await dialogs.ConfirmAsync("Удалить профиль", $"Удалить файл профиля «{row.Caption}»?", "Удалить", false)) return;
		// Deletes the file, after which AcceptedProfiles and the rows are recomputed from disk.
		try { ProfileFiles.Remove(row.File); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			await dialogs.InformAsync("Профиль не удалён", exception.Message, Tone.Danger);
			return;
		}
		runtime.Journal.Add(JournalLevel.Info, "Состав объекта", $"Оператор: удалён профиль {row.Caption}.");
		RefreshProfiles();
		RebuildModules();
	}
}
