/*
 * Holds one register-map row. Its descriptive texts are computed once from the descriptor, or from
 * single-word defaults when there is none. The raw, value and tooltip texts are observable and are
 * rewritten by the panel on each refresh.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Model;
using MivoNia.Core.Registers;
using MivoNia.Presentation;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>Строка карты регистров: адрес, тип, текущее значение с расшифровкой.</summary>
public sealed partial class RegisterRow : ObservableObject
{
    public RegisterRow(int address, RegisterDescriptor? descriptor, bool hex = false)
    {
        Address = address;
        // An undescribed row spans one word, so End equals its start address; the panel's address
        // filter relies on this span.
        End = descriptor?.End ?? address;
        Descriptor = descriptor;
        // Multi-word registers show their span, e.g. 0x000A–0x000B in hex mode. Because the format
        // is fixed here, switching the hex display needs new rows.
        AddressText = descriptor is null || descriptor.Width == 1
            ? Format(address, hex)
            : $"{Format(address, hex)}–{Format(descriptor.End, hex)}";
        Title = descriptor?.Title ?? "Неописанный WORD";
        Group = descriptor?.Group ?? string.Empty;
        TypeText = (descriptor is null ? null : RegisterTypes.ToPlcName(descriptor.Type)) ?? "WORD";
        AccessText = descriptor is null ? string.Empty
            : descriptor.Role == RegisterRole.Command ? "команда"
            : descriptor.Writable ? "чтение/запись" : "чтение";
        Unit = descriptor?.Unit ?? string.Empty;
        // Only the title, group and type go into the lowercase search text, because addresses are
        // matched numerically instead.
        SearchText = $"{Title} {Group} {TypeText}".ToLowerInvariant();
    }

    private static string Format(int address, bool hex) =>
        hex ? "0x" + address.ToString("X4", CultureInfo.InvariantCulture) : address.ToString(CultureInfo.InvariantCulture);

    public int Address { get; }
    public int End { get; }
    public RegisterDescriptor? Descriptor { get; }
    public string AddressText { get; }
    public string Title { get; }
    public string Group { get; }
    public string TypeText { get; }
    public string AccessText { get; }
    public string Unit { get; }
    internal string SearchText { get; }
    [ObservableProperty] private string rawText = "—";
    [ObservableProperty] private string valueText = "—";
    [ObservableProperty] private string? valueToolTip;
}
