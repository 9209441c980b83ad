namespace MivoNia.Core.Model;

/// <summary>
/// Авария в процессе операции.
/// Значение — <paramref name="Code"/>; DINT — <paramref name="Dword"/>; разряд — <paramref name="Bit"/>.
/// Описанность — <paramref name="IsDescribed"/> (ключ в качестве описан в списке сообщений).
/// </summary>
public sealed record AlarmBitModel(int Dword, int Bit, string Code, string Text, bool IsDescribed,
    bool BlocksControl, int WordBits = 32)
{
    /// <summary>Отображаемый код: DINT и разряд с единицы, второй разряд всегда двузначный ("1.00"…"1.31").</summary>
    public string DisplayCode => AlarmBlockModel.DisplayCode(Dword, Bit);

    /// <summary>Абсолютная позиция внутри блока — для стабильной сортировки.</summary>
    public int Position => Dword * WordBits + Bit;

    /// <summary>Аварийный ли разряд по его позиции в загруженном образе (32 разряда DINT, 16 разрядов типового INT; false вне блока).</summary>
    public bool IsSet(IReadOnlyList<uint> alarmWords) =>
        Dword < alarmWords.Count && (alarmWords[Dword] & (1 << Bit)) != 0;
}

/// <summary>
/// Блок аварий в процессе операции. Модель immutable: код строится при разборе.
/// </summary>
public sealed class AlarmBlockModel
{
    /// <summary>Текст неописанной аварии — единый для всей программы.</summary>
    public const string UndescribedText = "Неописанная авария";

    public int Address { get; }
    public MaskUnit Unit { get; }
    public int Dwords { get; }
    /// <summary>Размер слова маски в разрядах: 32 у DINT, 16 у типового INT.</summary>
    public int WordBits => MaskUnits.Bits(Unit);
    /// <summary>Число 16-битных регистров, которое занимает блок в памяти ПЛК.</summary>
    public int RegisterCount => Dwords * MaskUnits.Registers(Unit);
    /// <summary>Строго по позиции: [dword*бит + bit] = dword 0…N, bit 0…31 (у типового INT слово занимает два значения).</summary>
    public IReadOnlyList<AlarmBitModel> Bits { get; }

    /// <summary>
    /// Bits must be in Position order, one per bit of every word, because Get indexes the list by
    /// position.
    /// </summary>
    internal AlarmBlockModel(int address, MaskUnit unit, int size, IReadOnlyList<AlarmBitModel> bits)
        { Address = address; Unit = unit; Dwords = size; Bits = bits; }

    /// <summary>
    /// Same index as Position: with 32-bit words, dword 1, bit 3 gives index 35. Out-of-range
    /// arguments throw instead of returning null.
    /// </summary>
    public AlarmBitModel Get(int dword, int bit) => Bits[dword * WordBits + bit];

    /// <summary>
    /// Ключ словаря: DINT — его смещение (0…1, 2…3, …), разряд — 00…31 ("0.00"); код на контроллере — IntToString(ALARM_NNN)
    /// с выравниванием цифр. Запись ["1.31"]: слово DINT ["1"] — значение — индекс DINT, разряд — младшие два байта.
    /// </summary>
    public static string Code(int dword, int bit) => $"{dword}.{bit:00}";

    /// <summary>Код текстом с единицы — как показывается пользователю на каждом уровне ("1.00"…"1.31").</summary>
    public static string DisplayCode(int dword, int bit) => $"{dword + 1}.{bit:00}";

    /// <summary>Ключ словаря перевести в отображаемый код ("0.31" → "1.31"); иное не меняется.</summary>
    public static string DisplayCode(string code)
        => TryParseCode(code, out var dword, out var bit) ? DisplayCode(dword, bit) : code;

    /// <summary>
    /// Reads a zero-based dictionary key. "0.31" gives dword 0, bit 31.
    /// </summary>
    public static bool TryParseCode(string? code, out int dword, out int bit) => TryParse(code, 0, out dword, out bit);

    /// <summary>Как <see cref="TryParseCode"/>, но ждет дисплейный двузначный DINT с единицы: "1.00" становится словарным 0.00.</summary>
    public static bool TryParseDisplayCode(string? code, out int dword, out int bit) => TryParse(code, 1, out dword, out bit);

    /// <summary>
    /// firstDword is subtracted from the number before the dot. With 1, "1.05" gives dword 0, bit
    /// 5. The part after the dot must have exactly two digits and be 0–31. NumberStyles.None
    /// rejects signs and inner spaces. Trim only removes spaces around the whole code.
    /// </summary>
    private static bool TryParse(string? code, int firstDword, out int dword, out int bit)
    {
        // Both outputs are -1 on every failure, including null input.
        dword = bit = -1;
        if (code is null) return false;
        var parts = code.Trim().Split('.');
        if (parts.Length != 2 || parts[1].Length != 2 ||
            !int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var d) ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out bit) || d < firstDword || bit is < 0 or >= 32)
        {
            // Reset again because the second TryParse may already have written bit before a later
            // check fails.
            bit = dword = -1; return false;
        }
        dword = d - firstDword;
        return true;
    }
}
