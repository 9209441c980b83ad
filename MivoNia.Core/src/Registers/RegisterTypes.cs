/*
 * Gives each RegisterType its width in 16-bit words, a short text code and a PLC type name, and
 * tells bit and byte types apart. TryParseNumeric accepts only the five numeric codes that
 * NumericNames lists, so bit and byte types can be printed by ToText but not parsed back here.
 */
namespace MivoNia.Core.Registers;

// Расширения типов регистров модулей.
public static class RegisterTypes
{
    // Слов занимает тип: 16-битные типы и байты — одно слово, прочее — два.
    public static int Width(this RegisterType type)
    {
        // U32, I32, F32 and Bits32 fall through to the default and take two words, as does any
        // value not listed.
        return type is RegisterType.U16 or RegisterType.I16
            or RegisterType.ByteLow or RegisterType.ByteHigh
            or RegisterType.Bits16 ? 1 : 2;
    }

    public static bool IsBits(this RegisterType type)
    {
        return type is RegisterType.Bits32 or RegisterType.Bits16;
    }

    /// <summary>
    /// An unknown enum value throws instead of producing text.
    /// </summary>
    public static string ToText(this RegisterType type) => type switch
    {
        RegisterType.U16 => "u16",
        RegisterType.I16 => "i16",
        RegisterType.U32 => "u32",
        RegisterType.I32 => "i32",
        RegisterType.F32 => "f32",
        RegisterType.Bits32 => "bits32",
        RegisterType.ByteLow => "u8lo",
        RegisterType.ByteHigh => "u8hi",
        RegisterType.Bits16 => "bits16",
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    public static string ToPlcName(this RegisterType type) => type switch
    {
        RegisterType.U16 => "WORD",
        RegisterType.I16 => "INT",
        RegisterType.U32 => "DWORD",
        RegisterType.I32 => "DINT",
        RegisterType.F32 => "REAL",
        RegisterType.Bits32 => "DWORD (биты)",
        RegisterType.ByteLow => "BYTE (младший)",
        RegisterType.ByteHigh => "BYTE (старший)",
        RegisterType.Bits16 => "WORD (биты)",
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    public static bool IsByte(this RegisterType type)
    {
        return type is RegisterType.ByteLow or RegisterType.ByteHigh;
    }

    // Численные типы сетки регистров; битовые и байтовые в ней не живут.
    public static bool TryParseNumeric(string? text, out RegisterType type)
    {
        // Input is trimmed, so " f32 " parses, but matching is case-sensitive, so "F32" fails, and
        // null matches nothing.
        switch (text?.Trim())
        {
            case "u16": type = RegisterType.U16; return true;
            case "i16": type = RegisterType.I16; return true;
            case "u32": type = RegisterType.U32; return true;
            case "i32": type = RegisterType.I32; return true;
            case "f32": type = RegisterType.F32; return true;
            // On failure type is still set to U16 because an out parameter must be assigned, so
            // only the return value shows success.
            default: type = RegisterType.U16; return false;
        }
    }

    public static IReadOnlyList<string> NumericNames { get; } =
        ["u16", "i16", "u32", "i32", "f32"];
}
