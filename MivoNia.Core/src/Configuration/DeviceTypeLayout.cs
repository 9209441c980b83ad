/*
 * Builds a flat list of register descriptors and reserved address ranges for one device type from
 * its configuration object and a lookup of meter types. Build creates an empty layout and calls
 * the section methods in a fixed order: identity, ports, control, inputs, meters, DC meters,
 * apparatus, alarms, parameters. Each section method appends to the shared Registers list, so the
 * list order follows that call order and each item's position in its collection. Entries without
 * an address are skipped rather than rejected. The public static path and caption helpers produce
 * the same strings that are stored in the descriptors, so other code can match descriptors to
 * configuration items.
 */
namespace MivoNia.Core.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;

/// <summary>
/// Плоский список адресов некоторого типа устройства. Контроллер на другом конце провода
/// своей карты никому не называет: ни имён, ни групп, ни адресов. Поэтому эта карта собирается
/// на нашей стороне из конфигурации типа: адреса, имена и группы регистров.
/// Группы задают подпись для группировки регистров и экспорта. Имена — текст для подписей
/// полей ввода.
/// </summary>
public sealed class DeviceTypeLayout
{
    /// <summary>Корень путей конфигурации устройства.</summary>
    public const string Root = "device";

    /// <summary>Построить плоский список регистров устройства и зарезервированных адресов</summary>
    public static DeviceTypeLayout Build(DeviceTypeDto dto, IReadOnlyDictionary<string, MeterTypeDto> meterTypes)
    {
        // The new layout starts with empty Registers and Reservations lists, and every call below
        // only appends to them.
        var layout = new DeviceTypeLayout();
        // The order of these calls decides the order of Registers, so the identity, port and
        // control registers always come first.
        layout.AddIdentity(Root, dto);
        layout.AddPorts(Root, dto.Ports);
        layout.AddControl(Root, dto.Control);

        // A null collection is treated as empty; the same pattern is used for meters, DC meters
        // and apparatus below.
        var inputs = dto.Inputs ?? new();
        // If the byte order is missing or cannot be parsed, the word-low-first order (3412) is used.
        var byteOrder = ByteOrderText.TryParse(dto.ByteOrder, out var parsed) ? parsed : ByteOrder.Order3412;
        // The index is passed so that an input without an Id still gets a positional id, and every
        // input uses the same byte order.
        for (var index = 0; index < inputs.Count; index++) { layout.AddInput(Root, inputs[index], index, byteOrder); }

        var meters = dto.Meters ?? new();
        for (var index = 0; index < meters.Count; index++)
        {
            MeterRefDto  meter = meters[index];
            // The type stays null when the reference names no type, the lookup is null, or the
            // name is not a key in it; AddMeter then adds neither registers nor a reservation for
            // that meter, even if it has an address.
            MeterTypeDto type  = null;
            if (meter.Type is not null && meterTypes is not null)
            {
                meterTypes.TryGetValue(meter.Type, out type);
            }
            layout.AddMeter(Root, meter, index, type);
        }

        var dcMeters = dto.DcMeters ?? new();
        for (var index = 0; index < dcMeters.Count; index++) { layout.AddDcMeter(Root, dcMeters[index], index); }

        var apparatus = dto.Apparatus ?? new();
        for (var index = 0; index < apparatus.Count; index++) { layout.AddApparatus(Root, apparatus[index], index); }

        // Alarms and then parameters are added last, so parameter descriptors always sit at the
        // end of Registers.
        layout.AddAlarms(Root, dto.Alarms);
        layout.AddParameters(Root, dto);
        return layout;
    }

    #region Параметры

    /// <summary>
    /// Заголовок сгруппированных регистров параметров: «Параметры · » с именем группы;
    /// без группы — «Параметры · прочие».
    /// </summary>
    public static string ParameterGroupCaption(string groupName)
    {
        // Surrounding whitespace is dropped, so " Насосы " gives "Параметры · Насосы", while null,
        // empty or blank input gives the "прочие" caption.
        return string.IsNullOrWhiteSpace(groupName) ? "Параметры · прочие" : "Параметры · " + groupName.Trim();
    }

    /// <summary>
    /// Путь описания параметра в карте регистров: адрес — позиция в списке параметров.
    /// </summary>
    public static string ParameterPath(string root, int index) => ConfigPath.Join(root, "parameters", ConfigPath.Item(null, index));

    #endregion

    /// <summary>Путь описания аппарата в карте регистров (тот же, что у задания адреса и имени)</summary>
    public static string ApparatusPath(string root, ApparatusDto apparatus, int index) =>
        ConfigPath.Join(root, "apparatus", ConfigPath.Item(apparatus.Id, index));

    /// <summary>
    /// Подпись группы регистров аппарата: имя аппарата, у автомата — дополненное словом «Автомат»,
    /// если оно не начинается с него.
    /// </summary>
    public static string ApparatusGroup(string view, string name)
    {
        // The name is returned unchanged when the view does not parse, when it is not a breaker,
        // or when the name already starts with "Автомат" in any letter case under the current
        // culture; a breaker named "QF1" becomes "Автомат QF1".
        if (!ApparatusViews.TryParse(view, out var kind) || kind is not ApparatusView.Breaker || name.StartsWith("Автомат", StringComparison.CurrentCultureIgnoreCase))
        {
            return name;
        }

        return "Автомат " + name;
    }

    #region Запись

    void AddParameters(string root, DeviceTypeDto dto)
    {
        // Builds a map from group id to group name: groups with a blank Id are dropped, Ids are
        // trimmed, and for a duplicated Id the first group's Name wins, compared ordinally; a
        // mapped name may itself be null.
        var groups = (dto.ParameterGroups ?? new()).Where(group => !string.IsNullOrWhiteSpace(group.Id)).GroupBy(group => group.Id.Trim(), StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First().Name);

        var parameters = dto.Parameters ?? new();
        for (var position = 0; position < parameters.Count; position++)
        {
            ParameterDto parameter = parameters[position];
            // Parameters without an address or with a type that does not parse are skipped, but
            // the position still advances, so ParameterPath keeps pointing at the item's real
            // place in the list.
            if (parameter.Addr is not { } address || !ParameterTypes.TryParse(parameter.Type, out var type))
            {
                continue;
            }

            // Despite its name, key holds the group's display name; an unknown group id, a missing
            // group, or a group without a name gives null, and the caption then falls back to
            // "прочие".
            var  key          = parameter.Group is not null && groups.TryGetValue(parameter.Group.Trim(), out var name) ? name : null;
            // An unnamed parameter at address 40 gets the title "Параметр 40".
            var  title        = string.IsNullOrWhiteSpace(parameter.Name) ? $"Параметр {address}" : parameter.Name.Trim();

            var  isCode       = type is ParameterType.Code;
            // A parameter counts as a command, and is therefore writable, only when its write role
            // parses to a nonzero value.
            var  isCommand    = ParameterRoles.TryParseWrite(parameter.Write, out var write) && write != 0;
            // Code-valued parameters always use scale 1 and ignore any configured scale; for other
            // parameters a missing scale also becomes 1.
            var  scale        = isCode ? 1D : parameter.Scale ?? 1D;
            var  unit         = parameter.Unit?.Trim() ?? string.Empty;
            var  kind         = isCode ? ValueKind.EnumCode : ValueKind.Number;

            // The key is built from the register address, while the owner path is built from the
            // list position, so the two identify the parameter in different ways.
            var  descriptor = new RegisterDescriptor($"params/{address}", title, ParameterGroupCaption(key), address, ParameterTypes.ToRegisterType(type), isCommand, RegisterRole.Data, scale, unit, kind, ParameterPath(root, position))
            {
                IsParameter = true,
                Enum        = isCode ? parameter.Enum?.Trim() : null
            };
            // The descriptor is added directly rather than through Add because IsParameter and
            // Enum are set as init properties.
            this.Registers.Add(descriptor);
        }
    }

    void AddIdentity(string root, DeviceTypeDto dto)
    {
        // The project identifier register is always added at its fixed address, even when the
        // configuration has no Identity section.
        Add(ModuleIdentity.IdeKey, "Идентификатор проекта (ide)", "Идентичность", ModuleIdentity.IdeAddress, RegisterType.U32, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Identifier, ConfigPath.Join(root, "ide"));

        if (dto.Identity?.Serial is { Addr: { } serialAddress } serial)
        {
            // Only the text "u16" after trimming selects a 16-bit register; null or any other text
            // gives U32.
            var type = serial.Type?.Trim() is "u16" ? RegisterType.U16 : RegisterType.U32;
            Add(ModuleIdentity.SerialKey, "Заводской номер", "Идентичность", serialAddress, type, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Number, ConfigPath.Join(root, "identity", "serial"));
        }

        if (dto.Identity?.Clock is { Addr: { } clockAddress } clock)
        {
            var type = clock.Type?.Trim() is "u16" ? RegisterType.U16 : RegisterType.U32;
            // The unit is "мин" only when UnitMin equals 1; any other value, including null, gives
            // the "×10 мин" unit.
            Add(ModuleIdentity.ClockKey, "Счётчик времени ПЛК", "Идентичность", clockAddress, type, false, RegisterRole.Data, 1D, clock.UnitMin == 1 ? "мин" : "×10 мин", ValueKind.Number, ConfigPath.Join(root, "identity", "clock"));
        }
    }

    void AddPorts(string root, PortsDto ports)
    {
        // The configured Connections value is used directly as the register address.
        if (ports?.Control?.Connections is { } control)
        {
            Add("ports/control/connections", "Подключений к порту управления", "Связь", control, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Number, ConfigPath.Join(root, "ports", "control", "connections"));
        }

        if (ports?.Shared?.Connections is { } shared)
        {
            Add("ports/shared/connections", "Подключений к общему порту", "Связь", shared, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Number, ConfigPath.Join(root, "ports", "shared", "connections"));
        }
    }

    void AddControl(string root, ControlDto control)
    {
        // A missing control section contributes no registers.
        if (control is null)
        {
            return;
        }

        var group = ConfigPath.Join(root, "control");

        if (control.Mode is { } mode)
        {
            Add("control/mode", "Режим управления", "Управление", mode, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.ControlCode, ConfigPath.Join(group, "mode"));
        }

        if (control.Heartbeat?.Addr is { } heartbeat)
        {
            // Heartbeat and alarm reset are writable command registers, whereas the mode register
            // above is read-only data shown as a control code.
            Add("control/heartbeat", "Heartbeat (связь с верхним уровнем)", "Управление", heartbeat, RegisterType.U16, true, RegisterRole.Command, 1D, string.Empty, ValueKind.Number, ConfigPath.Join(group, "heartbeat"));
        }

        if (control.AlarmReset?.Addr is { } alarmReset)
        {
            Add("control/alarmReset", "Команда сброса аварий", "Управление", alarmReset, RegisterType.U16, true, RegisterRole.Command, 1D, string.Empty, ValueKind.Number, ConfigPath.Join(group, "alarmReset"));
        }
    }

    #region Входы

    void AddInput(string root, InputDto input, int index, ByteOrder order)
    {
        // The id falls back to a positional item, and the name falls back to that id.
        var id   = ConfigPath.Item(input.Id, index);
        var name = string.IsNullOrWhiteSpace(input.Name) ? id : input.Name.Trim();
        // itemPath is the configuration path used as the owner path; signalPath is the key prefix
        // and does not include the root.
        var itemPath   = ConfigPath.Join(root, "inputs", id);
        var signalPath = "inputs/" + id;

        var sections = InputSections.Of(input, itemPath);

        #region Маски ступеней

        // Without a mask description the default is one DWORD; Dimension may return a null count,
        // which becomes 1 on the next line.
        var (maskUnit, maskCount) = input.Mask?.Dimension() ?? (MaskUnit.Dword, 1);
        // The count is kept between 1 and the unit's maximum, so a count of 0 still yields one
        // mask word.
        var  dimension            = Math.Clamp(maskCount ?? 1, 1, MaskUnits.MaximumSize(maskUnit));
        var  maskType             = maskUnit is MaskUnit.Word ? RegisterType.Bits16 : RegisterType.Bits32;

        if (input.Mask?.Addr is { } mask)
        {
            for (var item = 0; item < dimension; item++)
            {
                // Mask word i is at mask + i × Registers(unit); with the mask at 100 and a unit
                // that spans R registers, the third word (item 2) is at 100 + 2R.
                Add($"{signalPath}/mask/{item}", $"{name} · маска ступеней, {MaskUnits.ToText(maskUnit)} {item + 1}", name, mask + item * MaskUnits.Registers(maskUnit), maskType, true, RegisterRole.Data, 1D, string.Empty, ValueKind.Bits, InputSections.MaskPath(itemPath));
            }
        }

        if (input.HideMask?.Addr is { } hideMask)
        {
            for (var item = 0; item < dimension; item++)
            {
                // The hide mask reuses the dimension and unit taken from input.Mask, so it is
                // sized the same way as the stage mask, or as one DWORD when no mask is described.
                Add($"{signalPath}/hideMask/{item}", $"{name} · маска скрытия, {MaskUnits.ToText(maskUnit)} {item + 1}", name, hideMask + item * MaskUnits.Registers(maskUnit), maskType, true, RegisterRole.Data, 1D, string.Empty, ValueKind.Bits, InputSections.HideMaskPath(itemPath));
            }
        }

        #endregion

        #region Разделы ступеней

        // level counts the steps already placed across sections, so the total number of steps for
        // one input is capped at 500.
        var level = 0;
        foreach (InputSections.Section section in sections)
        {
            // With two sections of 300 steps each, the first keeps 300 and the second is cut to
            // 200; any later sections get 0, and a negative step count also becomes 0.
            var count = Math.Clamp(section.StepCount, 0, Math.Max(0, 500 - level));
            // Explicit sections are labelled with the input name plus the section name, or plus
            // the section's positional id when the name is blank; implicit sections use only the
            // input name.
            var label = section.IsExplicit ? name + " · " + (string.IsNullOrWhiteSpace(section.Name) ? ConfigPath.Item(section.Id, section.Index) : section.Name) : name;
            var signal = section.IsExplicit ? signalPath + "/" + ConfigPath.Item(section.Id, section.Index) : signalPath;

            if (section.States is { } states)
            {
                for (var step = 0; step < count; step++)
                {
                    // StepStateSlot maps each step to an address and a register type from the
                    // states start, the states type and the byte order; the type may be a single
                    // byte half, which the caption then reports.
                    StepStateSlot slot    = StepStateSlot.Of(states, step, section.StatesType, order);
                    var  byteCaption = slot.Type switch
                    {
                        RegisterType.ByteLow => " (младший байт)", RegisterType.ByteHigh => " (старший байт)", _ => string.Empty
                    };
                    Add($"{signal}/states/{step}", $"{label} · состояние ступени {step + 1}{byteCaption}", name, slot.Address, slot.Type, false, RegisterRole.Data, 1D, string.Empty, ValueKind.StepCode, section.StatesPath);
                }
            }

            if (section.Counters is { } counters)
            {
                for (var step = 0; step < count; step++)
                {
                    // Each counter is a U32 taking two registers, so the counter for step 3 is
                    // read at counters + 6.
                    Add($"{signal}/counters/{step}", $"{label} · отключений ступени {step + 1}", name, counters + step * 2, RegisterType.U32, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Number, section.CountersPath);
                }
            }

            // level grows by the clamped count rather than the configured count.
            level += count;
        }

        #endregion
    }

    #endregion

    #region Измерители

    void AddMeter(string root, MeterRefDto meter, int index, MeterTypeDto type)
    {
        var id   = ConfigPath.Item(meter.Id, index);
        var name = string.IsNullOrWhiteSpace(meter.Name) ? id : meter.Name.Trim();
        var group = ConfigPath.Join(root, "meters", id);

        // A meter without an address contributes nothing, not even a reservation.
        if (meter.Addr is not { } address)
        {
            return;
        }

        if (type is not null)
        {
            // The whole meter block is reserved from the meter address onward, but only when the
            // type gives a positive size.
            if (type.Size is { } size && size > 0)
            {
                this.Reservations.Add(new RegisterReservation(new AddressRange(address, size), "Измеритель «" + name + "»", group));
            }

            // The group caption gets the "Измеритель" prefix unless the name already starts with
            // it, in any letter case.
            var meterName = name.StartsWith("Измеритель", StringComparison.CurrentCultureIgnoreCase) ? name : "Измеритель " + name;

            if (type.Wiring is { } wiring)
            {
                // All offsets from the meter type are relative to the meter's own address.
                Add($"meters/{id}/wiring", name + " · схема подключения", meterName, address + wiring, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.WiringCode, group);
            }

            if (type.PhaseOrder is { } phaseOrder)
            {
                Add($"meters/{id}/phaseOrder", name + " · чередование фаз", meterName, address + phaseOrder, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.PhaseCode, group);
            }

            if (type.Refresh is { } refresh)
            {
                if (refresh.Counter is { } counter)
                {
                    Add($"meters/{id}/refresh/counter", name + " · счётчик обновлений", meterName, address + counter, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Number, group);
                }
                if (refresh.PerSecond is { } perSecond)
                {
                    Add($"meters/{id}/refresh/perSecond", name + " · обновлений за секунду", meterName, address + perSecond, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Number, group);
                }
            }

            // Blocks is keyed by averaging name; the key "fast" is captioned "быстрые" and any
            // other key "1 с".
            foreach ((var average, MeterBlockDto block) in type.Blocks ?? new())
            {
                if (block.Offset is not { } offset)
                {
                    continue;
                }

                // Blocks whose type is not a numeric register type are skipped entirely.
                if (!RegisterTypes.TryParseNumeric(block.Type, out RegisterType blockType))
                {
                    continue;
                }
                // step is the width of one value, used as the distance between consecutive values
                // in the block.
                var  step    = RegisterTypes.Width(blockType);

                var  values  = block.Values ?? new();
                // Values whose quantity does not parse are skipped, but their slot still counts:
                // for values ["Ua", "?", "Uc"], Uc is read at address + offset + 2 × step.
                for (var index2 = 0; index2 < values.Count; index2++)
                {
                    if (!StateTexts.TryParseQuantity(values[index2], out Quantity quantity))
                    {
                        continue;
                    }
                    // The scale is looked up by the raw value text and defaults to 1 when the
                    // block has no scale map or no entry for it.
                    var  value   = block.Scale is not null && block.Scale.TryGetValue(values[index2], out var sc) ? sc : 1D;

                    var  caption = average == "fast" ? "быстрые" : "1 с";
                    Add($"meters/{id}/{average}/{StateTexts.ToKey(quantity)}", $"{name} · {StateTexts.ToCaption(quantity)} ({caption})", meterName, address + offset + index2 * step, blockType, false, RegisterRole.Data, value, StateTexts.ToUnit(quantity), ValueKind.Number, group);
                }
            }

            // An explicit THD address on the meter reference takes precedence over the THD offset
            // from the meter type.
            int? location = meter.ThdAddr;
            if (location is null && type.Thd?.Offset is { } thdOffset)
            {
                location = address + thdOffset;
            }

            if (location is { } thdStart)
            {
                // Even with an explicit THD address, THD registers are added only when the type
                // has a THD description whose type is numeric.
                if (type.Thd is { } thd && RegisterTypes.TryParseNumeric(thd.Type, out RegisterType thdType))
                {
                    // An explicitly placed THD block is owned by the reference's thdAddr path, so
                    // its descriptors point at that setting rather than at the meter as a whole.
                    var path   = meter.ThdAddr is not null ? ConfigPath.Join(group, "thdAddr") : group;
                    var  thdStep = RegisterTypes.Width(thdType);

                    var  values  = thd.Values ?? new();
                    for (var index2 = 0; index2 < values.Count; index2++)
                    {
                        // Only quantities that parse and are THD quantities are added; skipped
                        // entries still take up their slot in the address sequence.
                        if (StateTexts.TryParseQuantity(values[index2], out Quantity quantity) && StateTexts.IsThd(quantity))
                        {
                            // Every THD value shares the single scale of the THD block, which
                            // defaults to 1.
                            Add($"meters/{id}/thd/{StateTexts.ToKey(quantity)}", name + " · " + StateTexts.ToCaption(quantity), meterName, thdStart + index2 * thdStep, thdType, false, RegisterRole.Data, thd.Scale ?? 1D, StateTexts.ToUnit(quantity), ValueKind.Number, path);
                        }
                    }
                }
            }
        }
    }

    #endregion

    void AddDcMeter(string root, DcMeterDto meter, int index)
    {
        var id   = ConfigPath.Item(meter.Id, index);
        var name = string.IsNullOrWhiteSpace(meter.Name) ? id : meter.Name.Trim();
        var group = ConfigPath.Join(root, "dcMeters", id);

        if (meter.Addr is not { } address)
        {
            return;
        }

        // The three DC quantities are F32 values at fixed offsets two registers apart: voltage at
        // the address, current at +2, power at +4.
        Add($"dcMeters/{id}/u", name + " · U — напряжение",  name, address,     RegisterType.F32, false, RegisterRole.Data, 1D, StateTexts.ToUnit(Quantity.Udc), ValueKind.Number, group);
        Add($"dcMeters/{id}/i", name + " · I — ток (сумма амперметров)", name, address + 2, RegisterType.F32, false, RegisterRole.Data, 1D, StateTexts.ToUnit(Quantity.Idc), ValueKind.Number, group);
        Add($"dcMeters/{id}/p",  name + " · P — мощность (Kw)",       name, address + 4, RegisterType.F32, false, RegisterRole.Data, 1D, StateTexts.ToUnit(Quantity.P), ValueKind.Number, group);
    }

    #region Аппараты

    void AddApparatus(string root, ApparatusDto apparatus, int index)
    {
        var id   = ConfigPath.Item(apparatus.Id, index);
        var name = string.IsNullOrWhiteSpace(apparatus.Name) ? id : apparatus.Name.Trim();
        var path = ApparatusPath(root, apparatus, index);
        var group = ApparatusGroup(apparatus.View, name);
        var signal = "apparatus/" + id;

        if (apparatus.State?.Addr is { } state)
        {
            // The state register is an enum-coded U16 and is added directly so that its Enum name
            // can be set.
            this.Registers.Add(new RegisterDescriptor(signal + "/state", group + " · состояние", group, state, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.EnumCode, ConfigPath.Join(path, "state")) { Enum = apparatus.State.Enum?.Trim() });
        }

        var values = apparatus.Values ?? new();
        for (var index2 = 0; index2 < values.Count; index2++)
        {
            ApparatusValueDto value = values[index2];
            // Values without an address are skipped, but index2 keeps counting, so keys and paths
            // match the item's position in the configuration.
            if (value.Addr is not { } address)
            {
                continue;
            }

            var location = ValuePath(path, index2);
            // An unnamed value is called "значение N" counting from 1; a named one is appended to
            // the group caption with its first letter lowered by LowerFirst.
            var valueName  = group + " · " + (string.IsNullOrWhiteSpace(value.Name) ? $"значение {index2 + 1}" : LowerFirst(value.Name.Trim()));

            // Only the exact text "code", after trimming and compared ordinally, makes an
            // enum-coded U16; other texts are treated as numeric.
            if (string.Equals(value.Type?.Trim(), "code", StringComparison.Ordinal))
            {
                this.Registers.Add(new RegisterDescriptor($"{signal}/values/{index2}", valueName, group, address, RegisterType.U16, false, RegisterRole.Data, 1D, string.Empty, ValueKind.EnumCode, location) { Enum = value.Enum?.Trim() });
            }
            else
            {
                // A missing type defaults to "u16", and a type that does not parse also falls back
                // to U16.
                var type = RegisterTypes.TryParseNumeric(value.Type ?? "u16", out var parsed) ? parsed : RegisterType.U16;
                Add($"{signal}/values/{index2}", valueName, group, address, type, false, RegisterRole.Data, value.Scale ?? 1D, value.Unit?.Trim() ?? string.Empty, ValueKind.Number, location);
            }
        }

        if (apparatus.Command?.Addr is { } command)
        {
            // The command spans as many words as the longer of the On and Off lists, clamped to
            // 1..MaxCommandWords; On with 3 words and Off with 2 gives 3, no lists give 1, and 6
            // gives 4.
            var slots = Math.Clamp(Math.Max(apparatus.Command.On?.Count ?? 0, apparatus.Command.Off?.Count ?? 0), 1, DeviceLimits.MaxCommandWords);
            // Fans are captioned as start/stop commands; every other view, or a view that does not
            // parse, as on/off commands.
            var action = ApparatusViews.TryParse(apparatus.View, out var viewKind) && viewKind is ApparatusView.Fan ? "команда пуска/останова" : "команда включения/отключения";
            for (var slot = 0; slot < slots; slot++)
            {
                // Command words occupy consecutive addresses starting at command, and each one is
                // a writable command register.
                Add($"{signal}/command/{slot}", $"{group} · {action}, WORD {slot + 1}", group, command + slot, RegisterType.U16, true, RegisterRole.Command, 1D, string.Empty, ValueKind.Number, ConfigPath.Join(path, "command"));
            }
        }
    }

    /// <summary>Путь описания значения аппарата</summary>
    public static string ValuePath(string apparatusPath, int position)
    {
        // The value item is identified only by its position, so it matches the index2 that
        // AddApparatus uses.
        return ConfigPath.Join(apparatusPath, "values", ConfigPath.Item(null, position));
    }

    #endregion

    /// <summary>
    /// Lowers only the first character, and only when there are at least two characters and the
    /// second is not uppercase, so "Ток" becomes "ток" while an all-caps abbreviation such as "ТТ"
    /// is kept as it is.
    /// </summary>
    static string LowerFirst(string text)
        => text.Length > 1 && char.IsUpper(text[0]) && !char.IsUpper(text[1]) ? char.ToLower(text[0], TextFormat.Culture) + text[1..] : text;

    #region Аварии

    void AddAlarms(string root, AlarmsDto alarms)
    {
        // Nothing is added when the alarms section or its address is missing.
        if (alarms?.Addr is not { } address)
        {
            return;
        }

        (MaskUnit unit, var words) = alarms.Dimension();
        // A missing word count gives no alarm registers; otherwise the count is capped at the
        // number of words that fit into MaxAlarmBits for the unit.
        var  count = Math.Clamp(words ?? 0, 0, DeviceLimits.MaxAlarmWords(unit));
        for (var index = 0; index < count; index++)
        {
            // Word i covers the codes (i+1).00 to (i+1).(Bits-1) and sits at address + i ×
            // Registers(unit); if Bits(unit) is 32, the first word is captioned "коды 1.00–1.31".
            Add($"alarms/{index}", $"Аварии, {MaskUnits.ToText(unit)} {index + 1} (коды {index + 1}.00–{index + 1}.{MaskUnits.Bits(unit) - 1:00})", "Аварии", address + index * MaskUnits.Registers(unit), unit is MaskUnit.Word ? RegisterType.Bits16 : RegisterType.Bits32, false, RegisterRole.Data, 1D, string.Empty, ValueKind.Bits, ConfigPath.Join(root, "alarms"));
        }
    }

    #endregion

    #endregion

    /// <summary>Собранные адреса, по порядку записи конфигурации</summary>
    public List<RegisterDescriptor> Registers { get; } = new();

    /// <summary>Зарезервированные диапазоны</summary>
    public List<RegisterReservation> Reservations { get; } = new();

    /// <summary>Добавить регистр</summary>
    void Add(string key, string title, string group, int address, RegisterType type, bool writable, RegisterRole role, double scale, string unit, ValueKind kind, string ownerPath)
    {
        // Shared constructor for plain descriptors; registers that need init properties such as
        // Enum or IsParameter are created directly at their call sites instead.
        this.Registers.Add(new RegisterDescriptor(key, title, group, address, type, writable, role, scale, unit, kind, ownerPath));
    }
}

/// <summary>Пределы устройства, общие для её описания, сборки карты и проверки конфигурации</summary>
public static class DeviceLimits
{
    /// <summary>Наибольшее число слов в команде управления аппаратом</summary>
    public const int MaxCommandWords = 4;

    /// <summary>
    /// Объём слов аварий — 2048 бит: 64 слова DWORD или 128 слов WORD.
    /// </summary>
    public const int MaxAlarmBits = 2048;

    /// <summary>Число DWORD-слов аварий</summary>
    public const int MaxAlarmDwords = 64;

    /// <summary>Наибольшее число слов аварий данной единицы</summary>
    public static int MaxAlarmWords(MaskUnit unit) => MaxAlarmBits / MaskUnits.Bits(unit);
}
