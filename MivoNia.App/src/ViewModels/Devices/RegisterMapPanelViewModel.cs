/*
 * Presents a device type's full Modbus register map as filterable rows and fills them with decoded
 * values from the device's latest poll snapshot. The constructor builds the rows and wires a
 * filtered collection view over them. Values appear only after Refresh is called, and each call
 * rewrites every row's value texts and the status line. Toggling raw mode or hex addresses
 * rebuilds the rows and refreshes them at once. Editing the filter only re-evaluates the view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Codes;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Presentation;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>Панель полной карты Modbus-регистров устройства.</summary>
public sealed partial class RegisterMapPanelViewModel : ObservableObject
{
    private readonly IDeviceLink device;
    [ObservableProperty] private bool showRaw;
    [ObservableProperty] private bool hexAddresses;
    [ObservableProperty] private string filter = string.Empty;
    [ObservableProperty] private string status = string.Empty;

    public RegisterMapPanelViewModel(IDeviceLink device)
    {
        this.device = device;
        Rows = new ObservableCollection<RegisterRow>();
        View = CollectionViewSource.GetDefaultView(Rows);
        // The predicate reads the Filter property each time it is evaluated, so OnFilterChanged
        // only has to refresh the view.
        View.Filter = item => item is RegisterRow row && Matches(row, Filter);
        BuildRows();
    }

    internal static bool Matches(RegisterRow row, string filter)
    {
        var text = filter.Trim();
        if (text.Length == 0)
            return true;
        // Text that parses as an address is never searched as text. A decimal or 0x-hex number
        // selects every row whose span covers it, so "0x10" (16) matches a row spanning 15–16.
        if (TryParseAddress(text, out var address))
            return row.Address <= address && address <= row.End;
        // SearchText is stored lowercase, so lowering the filter makes the search
        // case-insensitive.
        return row.SearchText.Contains(text.ToLowerInvariant(), StringComparison.Ordinal);
    }

    private static bool TryParseAddress(string text, out int address)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out address);
        // NumberStyles.None rejects signs, spaces and group separators, so "-5" or "1,000" fall
        // back to text search.
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out address);
    }

    public ObservableCollection<RegisterRow> Rows { get; }
    public ICollectionView View { get; }

    public string Summary
    {
        get
        {
            var type = device.Device.Type;
            return $"Карта {type.RegisterCount} WORD · описано регистров: {type.Registers.Count} · блоков опроса: {type.PollPlan.Count}";
        }
    }

    /// <summary>Обновляет значения из последнего снимка и информацию о связи.</summary>
    public void Refresh()
    {
        var state = device.State;
        var type = device.Device.Type;
        var snapshot = state.Data?.Snapshot;
        // The words are copied once per refresh and shared by all rows.
        var words = snapshot?.Words.ToArray();
        foreach (var row in Rows)
        {
            if (snapshot is not null && words is not null && state.IsConnected)
            {
                // A row counts as polled only when both its first and last word were read. A
                // two-word value straddling the edge of a poll block is therefore shown as not
                // polled.
                var polled = snapshot.IsPolled(row.Address)
                    && (row.Descriptor is null || snapshot.IsPolled(row.Descriptor.End));
                Fill(row, words, type, polled);
            }
            else
            {
                row.RawText = "—";
                row.ValueText = "—";
                row.ValueToolTip = null;
            }
        }

        // A lost connection outranks invalid data, which in turn outranks the normal timestamp
        // message.
        Status = !state.IsConnected ? "Нет связи с устройством."
            : !state.DataValid ? "Данные недостоверны после ошибки чтения."
            : $"Снимок {state.LastPoll:HH:mm:ss.f}, чтение {Fmt.Ms(state.LastReadDuration)}.";
    }

    private void BuildRows()
    {
        Rows.Clear();
        var type = device.Device.Type;
        if (!ShowRaw)
        {
            foreach (var register in type.Registers)
                Rows.Add(new RegisterRow(register.Address, register, HexAddresses));
            return;
        }

        // In raw mode every address from zero up to RegisterCount gets a row. Several descriptors
        // sharing a start address each get their own row, and the walk then skips by the widest of
        // them, e.g. a two-word value at 10 moves the walk to 12.
        var byAddress = type.Registers.GroupBy(register => register.Address)
            .ToDictionary(group => group.Key, group => group.ToArray());
        for (var address = 0; address < type.RegisterCount;)
        {
            if (byAddress.TryGetValue(address, out var descriptors))
            {
                foreach (var descriptor in descriptors)
                    Rows.Add(new RegisterRow(address, descriptor, HexAddresses));
                address += descriptors.Max(register => register.Width);
            }
            else
            {
                // An address without a descriptor becomes a one-word undescribed row.
                Rows.Add(new RegisterRow(address, null, HexAddresses));
                address++;
            }
        }
    }

    private static void Fill(RegisterRow row, ushort[] words, DeviceTypeModel type, bool polled)
    {
        var descriptor = row.Descriptor;
        var width = descriptor?.Width ?? 1;
        // A row that would reach past the end of the snapshot keeps whatever texts it already had.
        if (row.Address + width > words.Length)
            return;
        row.ValueToolTip = null;
        if (!polled)
        {
            row.RawText = "—";
            row.ValueText = descriptor?.Role == RegisterRole.Command ? "команда (не опрашивается)" : "не опрашивается";
            return;
        }

        // Raw text shows one or two hex words, matching the register width.
        row.RawText = width == 1 ? $"0x{words[row.Address]:X4}" : $"0x{words[row.Address]:X4} 0x{words[row.Address + 1]:X4}";
        if (descriptor is null)
        {
            row.ValueText = words[row.Address].ToString(CultureInfo.CurrentCulture);
            return;
        }
        var order = type.ByteOrder;
        var codes = type.Codes;

        // Alarm bit words are expanded: each set bit below alarms.WordBits is looked up by word
        // index and bit number. The tooltip lists the same alarms one per line.
        if (AlarmWord(descriptor, type) is { } alarmWord && type.Alarms is { } alarms)
        {
            var bits = descriptor.Width == 1 ? words[row.Address]
                : RegisterCodec.ToUInt32(words[row.Address], words[row.Address + 1], order);
            var active = Enumerable.Range(0, alarms.WordBits).Where(bit => (bits & (1 << bit)) != 0)
                .Select(bit => alarms.Get(alarmWord, bit)).ToArray();
            row.ValueText = active.Length == 0 ? "аварий нет"
                : string.Join("; ", active.Select(alarm => alarm.DisplayCode + " " + alarm.Text));
            row.ValueToolTip = active.Length == 0 ? null
                : string.Join(Environment.NewLine, active.Select(alarm => alarm.DisplayCode + " — " + alarm.Text));
            return;
        }
        // Code kinds treat the value as an unsigned 16-bit code, read as a byte when the
        // descriptor's type is a byte type.
        var raw = (ushort)RegisterCodec.ReadNumber(words, row.Address,
            RegisterTypes.IsByte(descriptor.Type) ? descriptor.Type : RegisterType.U16, order);
        // Kinds not listed here fall through to a number: the value read by the descriptor's type,
        // times Scale, formatted by Number.
        row.ValueText = descriptor.Kind switch
        {
            ValueKind.StepCode => $"{StateTexts.ToText(codes.Step(raw))} ({raw})",
            ValueKind.EnumCode => $"{codes.Find(descriptor.Enum)?.TextOf(raw) ?? "неописанный код"} ({raw})",
            ValueKind.ControlCode => $"{StateTexts.ToText(codes.Control(raw))} ({raw})",
            ValueKind.PhaseCode => $"{StateTexts.ToText(codes.Phase(raw))} ({raw})",
            ValueKind.WiringCode => $"{codes.WiringName(raw) ?? "неизвестная схема"} ({raw})",
            ValueKind.Bits => descriptor.Width == 1 ? Bits(words[row.Address], 16)
                : Bits(RegisterCodec.ToUInt32(words[row.Address], words[row.Address + 1], order), 32),
            ValueKind.Identifier => ModuleIdentity.FormatIde(RegisterCodec.ToUInt32(words[row.Address], words[row.Address + 1], order)),
            _ => Number(RegisterCodec.ReadNumber(words, row.Address, descriptor.Type, order) * descriptor.Scale),
        };
    }

    /// <summary>
    /// Returns the alarm word index only for a Bits register keyed "alarms/N", where N is a plain
    /// decimal below alarms.Dwords. For example, "alarms/2" yields 2 when there are at least three
    /// alarm words; otherwise the result is null.
    /// </summary>
    private static int? AlarmWord(RegisterDescriptor descriptor, DeviceTypeModel type)
    {
        if (descriptor.Kind == ValueKind.Bits && descriptor.Key.StartsWith("alarms/", StringComparison.Ordinal)
            && int.TryParse(descriptor.Key.AsSpan("alarms/".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var word)
            && type.Alarms is { } alarms && word < alarms.Dwords)
            return word;
        return null;
    }

    /// <summary>
    /// Values of magnitude 1000 or more keep one decimal and smaller ones keep up to three, so
    /// 1234.56 shows as 1234.6 and 0.12345 as 0.123. NaN and infinities show as not a number.
    /// </summary>
    private static string Number(double value) => double.IsFinite(value)
        ? value.ToString(Math.Abs(value) >= 1000 ? "0.#" : "0.###", CultureInfo.CurrentCulture) : "не число";

    private static string Bits(uint value, int width)
    {
        var formatted = width == 16 ? $"0x{value:X4}" : $"0x{value:X8}";
        if (value == 0)
            return formatted + " (нет)";
        // Set bits are listed in ascending order, so 0x0005 with width 16 gives "0x0005 (биты 0,
        // 2)".
        var active = Enumerable.Range(0, width).Where(bit => (value & (1 << bit)) != 0)
            .Select(bit => bit.ToString(CultureInfo.InvariantCulture));
        return formatted + " (биты " + string.Join(", ", active) + ")";
    }

    partial void OnFilterChanged(string value) => View.Refresh();
    /// <summary>
    /// AddressText and the set of rows are fixed once a row is built, so both toggles rebuild the
    /// rows and then refill their values from the snapshot.
    /// </summary>
    partial void OnShowRawChanged(bool value) { BuildRows(); Refresh(); }
    partial void OnHexAddressesChanged(bool value) { BuildRows(); Refresh(); }
}
