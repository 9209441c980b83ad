/*
 * Converts module identity values between device register words and text. The IDE is printed as
 * "0x" plus eight hex digits, and the serial number is printed in decimal. The Read methods take
 * the register words and a byte order. They return 0 or null when the span is too short. The
 * TryParse methods reject zero as well as malformed text.
 */
using System.Globalization;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Паспорт модуля: IDE юнита, серийный номер и счётчик часов, прочитанные
/// из регистров устройства.
/// </summary>
public static class ModuleIdentity
{
    public const int IdeAddress = 0;
    public const int SerialAddress = 2;
    public const string IdeKey = "identity/ide";
    public const string SerialKey = "identity/serial";
    public const string ClockKey = "identity/clock";

    /// <summary>
    /// Наибольшее число цифр серийного номера при печати.
    /// </summary>
    public const int MaxDigits = 10;

    public static string FormatIde(uint ide) => $"0x{ide:X8}";

    public static bool TryParseIde(string? text, out uint ide)
    {
        ide = 0;
        var trimmed = text?.Trim();
        // Accepts "0x" (either case) followed by one to eight hex digits, so the trimmed length is
        // 3 to 10. "0x08000101" passes; "0x" alone and "0x0" fail.
        if (trimmed is null
            || !trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            || trimmed.Length is < 3 or > 10)
            return false;
        return uint.TryParse(trimmed.AsSpan(2), NumberStyles.AllowHexSpecifier,
                   CultureInfo.InvariantCulture, out ide)
               && ide != 0;
    }

    /// <summary>
    /// A span of fewer than two words gives 0, the same value TryParseIde refuses.
    /// </summary>
    public static uint ReadIde(ReadOnlySpan<ushort> words, ByteOrder order)
        => words.Length < 2 ? 0 : RegisterCodec.ToUInt32(words[0], words[1], order);

    public static uint? ReadSerial(ReadOnlySpan<ushort> words, SerialRegisterModel register, ByteOrder order)
    {
        // Null when the register does not fit in the span. For example, Address 5 with Width 2
        // over 6 words gives 7 > 6.
        if (register.Address < 0 || register.Address + register.Width > words.Length)
            return null;
        return register.Type == RegisterType.U16
            ? words[register.Address]
            : RegisterCodec.ToUInt32(words[register.Address], words[register.Address + 1], order);
    }

    /// <summary>Значение счётчика часов; за пределами карты — без результата.</summary>
    public static uint? ReadClock(ReadOnlySpan<ushort> words, ClockCounterModel counter, ByteOrder order)
    {
        if (counter.Address < 0 || counter.Address + counter.Width > words.Length)
            return null;
        return counter.Type == RegisterType.U16
            ? words[counter.Address]
            : RegisterCodec.ToUInt32(words[counter.Address], words[counter.Address + 1], order);
    }

    /// <summary>
    /// Zero-pads to at most MaxDigits digits: FormatSerial(42, 5) gives "00042". A digits value of
    /// zero or less gives no padding.
    /// </summary>
    public static string FormatSerial(uint value, int digits)
        => digits <= 0
            ? value.ToString(CultureInfo.InvariantCulture)
            : value.ToString($"D{Math.Min(digits, MaxDigits)}", CultureInfo.InvariantCulture);

    public static bool TryParseSerial(string? text, out uint value)
    {
        value = 0;
        var trimmed = text?.Trim();
        // Allows up to twelve ASCII digits, so zero-padded text passes this check. Values above
        // uint.MaxValue still fail in uint.TryParse.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxDigits + 2 || !trimmed.All(char.IsAsciiDigit))
            return false;
        return uint.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value != 0;
    }

    /// <summary>Серийный номер совпал с ожидаемым.</summary>
    public static bool SameSerial(string expected, uint actual)
        => TryParseSerial(expected, out var parsed) && parsed == actual;
}
