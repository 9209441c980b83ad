/*
 * Turns a profile that has already passed validation into a DeviceTypeModel. Code tables and meter
 * types are built first, then the device: inputs, the alarm block, AC and then DC meters,
 * apparatus, parameters and groups, and identity and control registers. Later steps look up
 * earlier results by id: places find inputs, apparatus and parameters find code tables, and DC
 * meters and interlocks find alarm bits. So the alarm block must exist before meters and apparatus
 * are built. Links that point back, such as apparatus on inputs and sections, settings on
 * apparatus, and parameters in groups, are assigned only after both sides exist. TryCompile wraps
 * all this and turns a failure into a report entry.
 */
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Configuration;

/// <summary>
/// Сборка проверенного профиля в рабочую карту. Здесь сказанное словами собирается в адреса: секции ввода, биты аварий, места счётчиков.
///
/// Сборка идёт только из безошибочного профиля — ошибка здесь лишь защита от сбоя программы
/// </summary>
public static class ConfigCompiler
{
	/// <summary>Пробует собрать: при ошибке заносит её в отчёт и возвращает <c>null</c> — без броска</summary>
	public static DeviceTypeModel? TryCompile(ProfileContentDto content, ValidationReport report)
	{
		// Any exception except OutOfMemoryException is caught here. This covers a failed lookup or
		// a null value in Compile and also a failure in the trial decode below.
		try
		{
			var type = Compile(content);
			// Trial decode of a snapshot holding RegisterCount zeroed registers. It makes the
			// compiled map throw here, not later during polling, if its addresses or types don't
			// fit together.
			type.Decode(new RegisterSnapshot(new ushort[type.RegisterCount], DateTimeOffset.UnixEpoch, TimeSpan.Zero, 0, type.PolledMask));
			// Warnings are added only after compiling and decoding have both succeeded.
			WarnSplitStates(type, report);
			return type;
		}
		catch (Exception error) when (error is not OutOfMemoryException)
		{
			// The path is empty because this failure has no single place in the profile file.
			report.Error(string.Empty, $"Профиль прошёл проверку, но карта из него не собирается: {error.Message} Сообщите разработчику — это ошибка программы, а не файла.");
			return null;
		}		
	}
	
	/// <summary>Предупреждает, если состояния ступеней ввода не читаются одним запросом. Сам профиль это не запрещает, но ступени, прочитанные разными запросами, могут относиться к разным моментам.</summary>
	private static void WarnSplitStates(DeviceTypeModel type, ValidationReport report)
	{
		foreach (var input in type.Inputs)
		{
			// A warning is raised for every input whose state arrays form more than one range.
			var states = DeviceTypeModel.StateRanges(input).ToArray();
			if (states.Length > 1)
			{
				// The span is inclusive from the first range start to the last range end. For
				// example, start 100 and end 260 gives 161 registers.
				var span = states[^1].End - states[0].Start + 1;
				report.Warning(ConfigPath.Join("device", "inputs", input.Id), $"Состояния ступеней ввода занимают {span} регистров с промежутками — больше 125, одним запросом их не прочитать: в отдельном опросе картина ступеней может оказаться несогласованной. Расположите массивы состояний секций ближе друг к другу.");
			}
		}
	}

	/// <summary>Собирает карту из безошибочного профиля. На грязных данных выдаёт сбой — см. <see cref="TryCompile"/></summary>
	public static DeviceTypeModel Compile(ProfileContentDto content)
	{
		ArgumentNullException.ThrowIfNull(content);

		// A missing Types section gives an empty code table. Later lookups through codes.Find
		// depend on this table.
		var codes = new CodeTableModel((content.Types ?? []).Select(pair => CompileEnum(pair.Key, pair.Value)).ToArray());
		// Keys are compared ordinally, so the ids referenced in meter.Type must match exactly.
		var meterTypes = (content.MeterTypes ?? []).ToDictionary(pair => pair.Key, pair => CompileMeterType(pair.Key, pair.Value), StringComparer.Ordinal);

		// Описания типов счётчиков нужны и дальше: по ним строится раскладка регистров и адреса THD
		return CompileDevice(content.Device, codes, content.MeterTypes ?? [], meterTypes);
	}

	/// <summary>
	/// The display name falls back to the id. Code and Text are assumed present after validation,
	/// and the code is cast to ushort.
	/// </summary>
	private static EnumTypeModel CompileEnum(string id, EnumTypeDto dto)
	{
		return new EnumTypeModel(id, dto.Name?.Trim() ?? id, dto.Role?.Trim(),
			(dto.Values ?? []).Select(value =>
			{
				// The parse results are ignored, so an unparsed position or status keeps its
				// default value. An unparsed command becomes null.
				ApparatusRoles.TryParsePosition(value.Position, out var position);
				ApparatusRoles.TryParseStatus(value.Status, out var status);
				return new EnumValueModel(
					(ushort)value.Code!.Value,
					value.Text!.Trim(),
					string.IsNullOrWhiteSpace(value.Role) ? null : value.Role.Trim(),
					position,
					status,
					string.IsNullOrWhiteSpace(value.Short) ? null : value.Short.Trim(),
					ApparatusRoles.TryParseCommand(value.Command, out var command) ? command : null);
			}).ToArray());
	}

	/// <summary>
	/// Only blocks named "sec1" and "fast" are used. Refresh data is kept only when a counter is
	/// given.
	/// </summary>
	private static MeterTypeModel CompileMeterType(string id, MeterTypeDto dto) => new(id, dto.Name!.Trim(), dto.Size!.Value, dto.Wiring, dto.PhaseOrder, MeterBlock(dto, "sec1"), MeterBlock(dto,"fast"), Thd(dto.Thd), dto.Refresh is { Counter: { } counter } ? new MeterRefreshModel(counter, dto.Refresh.PerSecond) : null);
	
	/// <summary>
	/// The THD block uses offsets relative to zero. Each listed value takes a slot of its type's
	/// width, even when its quantity is not recognised.
	/// </summary>
	private static MeterBlockModel? Thd(MeterThdDto? dto)
	{
		if (dto == null) return null;
		RegisterTypes.TryParseNumeric(dto.Type, out var type);
		var list = dto.Values ?? [];
		var values = new List<MeterValueModel>();
		for (var index = 0; index < list.Count; index ++)
		{
			if (StateTexts.TryParseQuantity(list[index], out var quantity))
			{
				// Ключ «offset» счётчика не нужен: величины на карте идут подряд от её начала
				values.Add(new MeterValueModel(quantity, index * RegisterTypes.Width(type), dto.Scale ?? 1.0));
			}
		}
		// Size is the count multiplied by the width. For example, three u32 values give offsets 0,
		// 2 and 4 and a size of 6.
		return new MeterBlockModel("thd", 0, type, values, list.Count * RegisterTypes.Width(type));
	}
	
	/// <summary>
	/// A block missing from the meter type gives null.
	/// </summary>
	private static MeterBlockModel? MeterBlock(MeterTypeDto dto, string key)
	{
		if (dto.Blocks == null || !dto.Blocks.TryGetValue(key, out var dtoBlock)) return null;
		RegisterTypes.TryParseNumeric(dtoBlock.Type, out var type);
		var values = new List<MeterValueModel>();
		var list = dtoBlock.Values ?? [];
		for (var index = 0; index < list.Count; index++)
		{
			if (!StateTexts.TryParseQuantity(list[index], out var quantity)) continue;
			// The scale is looked up by the raw value name and defaults to 1.0.
			var scale = dtoBlock.Scale != null && dtoBlock.Scale.TryGetValue(list[index], out var factor) ? factor : 1.0;
			// Addresses are absolute from the block offset. For example, offset 10 and width 2 put
			// the third value at 14.
			values.Add(new MeterValueModel(quantity, dtoBlock.Offset!.Value + index * RegisterTypes.Width(type), scale));
		}

		return new MeterBlockModel(key, dtoBlock.Offset!.Value, type, values, 0);
	}

	private static DeviceTypeModel CompileDevice(DeviceTypeDto dto, CodeTableModel codes, IReadOnlyDictionary<string, MeterTypeDto> meterTypeDtos, IReadOnlyDictionary<string, MeterTypeModel> meterTypes)
	{
		// The parse result is ignored, so an unparsed byte order stays at its default value.
		ByteOrderText.TryParse(dto.ByteOrder, out var byteOrder);
		var control = dto.Control;

		// The input index is its position in the profile list.
		var inputs = (dto.Inputs ?? []).Select((input, index) =>
		{
			// A missing supply is treated as "AC3".
			SupplyKinds.TryParse(input.Supply ?? "AC3", out var supplyKind);
			var sections = InputSections.Of(input, string.Empty).Select(section => new SectionSpec(section.Id ?? string.Empty, section.Name ?? string.Empty, section.Kind, section.StartBit, section.States!.Value, section.StatesType, section.Counters, [..section.Powers], section.Elements, section.Tolerance?.Minus, section.Tolerance?.Plus, section.FirstNumber)).ToArray();
			var (mask, maskLength) = input.Mask.Dimension();
			var maskSpec = new MaskSpec(input.Mask.Addr!.Value, mask, maskLength!.Value, input.Mask.CommandBit, input.HideMask?.Addr);
			return new LoadInputModel(index, input.Id.Trim(), input.Name.Trim(), supplyKind, InputSections.HasSections(input), sections, maskSpec, InputSections.Coefficients(input), byteOrder, input.RatedVoltages?.Distinct().ToArray());
		}).ToArray();

		var alarms = CompileAlarms(dto);

		var meters = dto.Meters ?? [];
		// Only non-DC inputs take part in placing meters by order. The positions in byOrder index
		// this array, not the full list.
		var acInputs = inputs.Where(input => input.Supply != SupplyKind.DC).ToArray();

		// Если хоть у одного счётчика места указаны явно, явные места берутся у всех
		var placed = meters.Any(meter => meter.Place is { Count: > 0 });
		var byOrder = MeterPlaces.ByOrder(acInputs.Length, meters.Count);
		var meterStates = meters.Select((meter, index) =>
		{
			var scope = index;
			var id = meter.Id.Trim();
			var name = meter.Name.Trim();
			var type = meterTypes[meter.Type!];
			var address = meter.Addr!.Value;
			var place = !placed ? byOrder[index].Select(position => new InputPlace(acInputs[position], null)).ToArray()
				: (meter.Place ?? []).Select(reference => Place(reference, inputs)).ToArray();
			
			// Явный адрес THD главнее смещения блока THD из типа счётчика
			DcMeterModel? dc = null;
			// If no explicit address is given, the address is the type's THD offset plus the meter
			// address. Offset 40 and address 1000 give 1040. If either value is missing, the
			// lifted sum is null.
			var thd = meter.ThdAddr ?? meterTypeDtos[meter.Type!].Thd?.Offset + meter.Addr;
			return new MeterModel(scope, id, name, type, address, place, dc, thd);
		}).ToList();

		// Счётчики постоянного тока идут за счётчиками переменного, каждый на своём вводе
		foreach (var meter in dto.DcMeters ?? [])
		{
			// The input is matched case-insensitively, and First throws if no input matches.
			var input = inputs.First(item => item.Id.Equals(meter.Input.Trim(), StringComparison.OrdinalIgnoreCase));
			var dc = new DcMeterModel(input, meter.NominalVoltage!.Value, AlarmBit(meter.LinkAlarms!.Voltmeter!), meter.LinkAlarms.Ammeters!.Select(AlarmBit).ToArray());
			meterStates.Add(new MeterModel(meterStates.Count, meter.Id.Trim(), meter.Name.Trim(), DcMeterModel.MeterType, meter.Addr!.Value, [new InputPlace(input, null)], dc, null));
		}
		
		// This local function captures alarms, so any profile that refers to alarm bits needs an
		// alarm block. The parse result is not checked.
		AlarmBitModel AlarmBit(string code)
		{
			AlarmBlockModel.TryParseCode(code, out var bit, out var position);
			return alarms!.Get(bit, position);
		}
		
		var apparatus = (dto.Apparatus ?? []).Select((item, index) => CompileApparatus(item, index, inputs, codes, AlarmBit)).ToArray();
			// Back-links are filled here because apparatus can only be built once all inputs and
			// sections exist.
			foreach (var input in inputs)
			{
				input.Apparatus = apparatus.Where(item => item.Inputs.Contains(input)).ToArray();
				foreach (var section in input.Sections) 
				{
					section.Apparatus = apparatus.Where(item => item.Sections.Contains(section)).ToArray();
				}
			}
			
			var dtoGroups = dto.ParameterGroups ?? [];
			var parameterGroups = dtoGroups.Select((group, index) => new ParameterGroupModel(index, group.Id.Trim(), group.Name.Trim())).ToArray();
			var dtoParameters = dto.Parameters ?? [];
			// The parameters array keeps the order of dtoParameters, and the loops below rely on
			// that to read both by the same index.
			var parameters = dtoParameters.Select((parameter, index) =>
			{
				ParameterTypes.TryParse(parameter.Type, out var type);
				ParameterRoles.TryParseWrite(parameter.Write, out var write);
				ParameterRoles.TryParse(parameter.Role, out var role);
				var enumParameter = type == ParameterType.Code;
				var writable = write != ParameterWrite.None;
				// Code parameters always get scale 1, no decimals, no limits and an enum from the
				// code table. Min and max are kept only for writable numeric parameters. The index
				// is kept only for the AutoSetpoint role. The group is matched by exact ordinal
				// id, and a missing group throws.
				return new ParameterModel(index, parameter.Addr!.Value, type, parameter.Name.Trim(), parameter.Unit?.Trim() ?? string.Empty, enumParameter ? 1 : parameter.Scale ?? 1, enumParameter ? null : parameter.Decimals, writable && !enumParameter ? parameter.Min : null, writable && !enumParameter ? parameter.Max : null, write, parameter.Group == null ? null : parameterGroups.First(group => group.Id == parameter.Group.Trim()), enumParameter ? codes.Find(parameter.Enum!.Trim()) : null, role, role == ParameterRole.AutoSetpoint ? parameter.Index : null, parameter.Service ?? false);
			}).ToArray();
			for(var index = 0; index < parameters.Length; index ++)
			{
				if (ParameterRoles.IsApparatusSetting(parameters[index].Role))
				{
					// Apparatus ids are matched case-insensitively, and an unknown id throws.
					parameters[index].Apparatus = (dtoParameters[index].Apparatus ?? []).Select(id => apparatus.First(item => item.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase))).ToArray();
				}
			}
			
			foreach (var item in apparatus) item.Settings = parameters.Where(parameter => parameter.Apparatus.Contains(item)).ToArray();
			foreach (var group in parameterGroups) group.Parameters = parameters.Where(parameter => parameter.Group == group).ToArray();
			// dtoGroups and parameterGroups share indices. An auto group links both ways: the
			// group gets its input, and the input gets an AutoModel for that group.
			for (var index = 0; index < parameterGroups.Length; index ++)
			{
				var autoId = dtoGroups[index].Auto;
				if (autoId == null) continue;
				var auto = inputs.First(item => item.Id.Equals(autoId.Trim(), StringComparison.OrdinalIgnoreCase));
				parameterGroups[index].AutoInput = auto;
				auto.Auto = new AutoModel(auto, parameterGroups[index]);
			}

			ModuleIdentity.TryParseIde(dto.Ide, out var ide);

			// Only the exact text "u16" selects U16. Any other type, or no type, gives U32, and
			// missing digits give 0.
			var serial = dto.Identity?.Serial is { Addr: { } serialAddr } ? new SerialRegisterModel(serialAddr, dto.Identity.Serial.Type?.Trim() == "u16" ? RegisterType.U16 : RegisterType.U32, dto.Identity.Serial.Digits ?? 0) : null;
			// Ports are built only when both the control and shared entries have a port and a
			// connection count.
			var ports = dto.Ports is { Control: { Port: { } controlPort, Connections: { } controlConnections }, Shared: { Port: { } sharedPort, Connections: { } sharedConnections } } ? new ModulePortsModel(new ModulePortModel(controlPort, controlConnections), new ModulePortModel(sharedPort, sharedConnections)) : null;
			// The clock unit defaults to 10 when it is not given.
			var clock = dto.Identity?.Clock is { Addr: { } clockAddr } ? new ClockCounterModel(clockAddr, dto.Identity.Clock.Type?.Trim() == "u16" ? RegisterType.U16 : RegisterType.U32, dto.Identity.Clock.UnitMin ?? 10) : null;
			
			// The register layout is built directly from the DTOs, apart from the models above.
			var layout = DeviceTypeLayout.Build(dto, meterTypeDtos);
			var typeId = ModuleIdentity.FormatIde(ide);
			var typeName = dto.Name.Trim();
			var registerCount = dto.RegisterCount!.Value;
			var mode = control.Mode!.Value;
			// The heartbeat period is given in seconds.
			var heartbeat = control.Heartbeat is { } heartbeatDto ? new HeartbeatModel(heartbeatDto.Addr!.Value, (ushort)heartbeatDto.Value!.Value, TimeSpan.FromSeconds(heartbeatDto.PeriodS!.Value)) : null;
			var alarmReset = control.AlarmReset is { } alarmResetDto ? new AlarmResetModel(alarmResetDto.Addr!.Value, (ushort)alarmResetDto.Value!.Value) : null;
			
			return new DeviceTypeModel(typeId, typeName, byteOrder, registerCount, codes, mode, heartbeat, alarmReset, inputs, meterStates, apparatus, alarms, layout.Registers, parameterGroups, parameters, ide, serial, ports, clock);		
	}

	/// <summary>
	/// A reference names an input and may name a section. Without a section, the place covers the
	/// whole input. An unknown id makes First throw.
	/// </summary>
	private static InputPlace Place(string reference, IReadOnlyList<LoadInputModel> inputs)
	{
		PlaceReference.TryParse(reference, out var inputId, out var sectionId);
		var input = inputs.First(item => item.Id.Equals(inputId, StringComparison.OrdinalIgnoreCase));
		return new InputPlace(input, sectionId == null ? null : input.Sections.First(section => section.Id.Equals(sectionId, StringComparison.OrdinalIgnoreCase)));
	}
	
	private static ApparatusModel CompileApparatus(ApparatusDto dto, int index, IReadOnlyList<LoadInputModel> inputs, CodeTableModel codes, Func<string, AlarmBitModel> alarmBit)
	{
		ApparatusViews.TryParse(dto.View, out var view);
		var place = (dto.Place ?? []).Select(reference => Place(reference, inputs)).ToArray();
		var rows = (dto.Values ?? []).Select(value =>
		{
			// Values of type "code" are read as U16 with scale 1 and no unit, and resolve their
			// enum from the code table. A missing type means "u16".
			var code = string.Equals(value.Type?.Trim(), "code", StringComparison.Ordinal);
			RegisterTypes.TryParseNumeric(value.Type ?? "u16", out var type);
			var name = value.Name.Trim();
			var role = string.IsNullOrWhiteSpace(value.Role) ? null : value.Role.Trim();
			var address = value.Addr!.Value;
			var numericType = code ? RegisterType.U16 : type;
			var scale = code ? 1.0 : value.Scale ?? 1.0;
			var unit = !code ? value.Unit?.Trim() ?? string.Empty : string.Empty;
			var enumeration = code ? codes.Find(value.Enum!.Trim()) : null;
			return new ApparatusValueModel(name, role, address, numericType, scale, unit, enumeration);
		}).ToArray();

		var interlocks = (dto.Interlocks ?? []).Select(interlock =>
		{
			ApparatusRoles.TryParseCommand(interlock.Forbids, out var forbids);
			return new InterlockModel(alarmBit(interlock.Bit!), forbids, InterlockText(interlock), string.IsNullOrWhiteSpace(interlock.Role) ? null : interlock.Role.Trim());
		}).ToArray();
		var commandDto = dto.Command;
		// An empty or missing On list becomes null, while Off is always converted.
		var command = commandDto == null ? null : new ApparatusCommandModel(commandDto.Addr!.Value, commandDto.On is { Count: > 0 } on ? on.Select(value => (ushort)value).ToArray() : null, commandDto.Off.Select(value => (ushort)value).ToArray());
		
		var eventsText = dto.Events;
		// Explicit events apply only when their text parses. Otherwise the view decides the
		// defaults, and it also decides the kind and the two load flags below.
		var events = eventsText != null && ApparatusViews.TryParseEvents(eventsText, out var explicitEvents) ? explicitEvents : ApparatusViews.DefaultEvents(view);

		var kind = string.IsNullOrWhiteSpace(dto.Kind) ? ApparatusViews.DefaultKind(view) : dto.Kind.Trim();
		var stateAddress = dto.State.Addr!.Value;
		var stateEnum = codes.Find(dto.State.Enum!.Trim());
		var alarms = (dto.Alarms ?? []).Select(alarmBit).ToArray();

		return new ApparatusModel(index, dto.Id.Trim(), dto.Name.Trim(), kind, view, place, stateAddress, stateEnum, rows, alarms, interlocks, command, dto.BlockWhenLoaded ?? ApparatusViews.DefaultBlockWhenLoaded(view), dto.ConfirmUnderLoad ?? ApparatusViews.DefaultConfirmUnderLoad(view), events);
	}

	/// <summary>
	/// Blank interlock text gets a fixed default label.
	/// </summary>
	private static string InterlockText(InterlockDto interlock) => string.IsNullOrWhiteSpace(interlock.Text) ? "Линия заземлена" : interlock.Text.Trim();

	/// <summary>Собирает блок аварийных битов с надписями и признаками блокировки управления; без блока аварий в профиле возвращает <c>null</c></summary>
	private static AlarmBlockModel? CompileAlarms(DeviceTypeDto dto)
	{
		// Without an alarm block, every alarm bit lookup made through AlarmBit fails.
		var alarms = dto.Alarms;
		if (alarms == null) return null;

		// Надписи по умолчанию берутся из блокировок аппаратов и из аварий связи счётчиков постоянного тока
		var defaultTexts = new Dictionary<string, string>(StringComparer.Ordinal);
		// TryAdd keeps the first text found for each code, so an earlier apparatus beats later
		// ones and apparatus beat DC meters.
		foreach (var apparatus in dto.Apparatus ?? [])
		{
			foreach (var interlock in apparatus.Interlocks ?? [])
			{
				if (interlock.Bit is {} code) defaultTexts.TryAdd(code, $"{InterlockText(interlock)} ({apparatus.Name.Trim()})");
			}
		}
		
		foreach (var meter in dto.DcMeters ?? [])
		{
			var name = meter.Name.Trim();
			if (meter.LinkAlarms?.Voltmeter is { } voltmeter) defaultTexts.TryAdd(voltmeter, $"Нет связи с вольтметром ({name})");
			
			var ammeters = meter.LinkAlarms?.Ammeters ?? [];
			// A single ammeter is not numbered. With several, they are numbered from 1, so the
			// second one reads "амперметром 2".
			for (var index = 0; index < ammeters.Count; index++) defaultTexts.TryAdd(ammeters[index], ammeters.Count == 1 ? $"Нет связи с амперметром ({name})" : $"Нет связи с амперметром {index + 1} ({name})");
		}

		var blockers = new HashSet<string>(alarms.BlockControl ?? [], StringComparer.Ordinal);
		var texts = alarms.Texts ?? [];
		// The unit sets the number of bits per word and the width sets the number of words. For
		// example, 2 words of 16 bits give 32 bit models.
		var (unit, width) = alarms.Dimension();
		var bits = MaskUnits.Bits(unit);
		var list = new List<AlarmBitModel>();
		for (var dword = 0; dword < width!.Value; dword ++)
		{
			for (var bit = 0; bit < bits; bit ++)
			{
				var code = AlarmBlockModel.Code(dword, bit);
				// Explicit text that is empty or whitespace counts as missing, and the default
				// text is used instead.
				var explicitText = texts.TryGetValue(code, out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;
				var name = explicitText ?? defaultTexts.GetValueOrDefault(code);
				// Every bit gets a model, even one that has no description. The flag shows whether
				// any text was found.
				list.Add(new AlarmBitModel(dword, bit, code, name ?? "Неописанная авария", name != null, blockers.Contains(code), bits));
			}
		}
		
		return new AlarmBlockModel(alarms.Addr!.Value, unit, width!.Value, list);
	}
}
