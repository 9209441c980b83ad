using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Ключи, подписи, типы регистров и диапазоны типов параметров
/// </summary>
public static class ParameterTypes
{
    /// <summary>
    /// Ключи типов в ведомости и профиле в порядке <see cref="ParameterType"/>
    /// </summary>
    public static IReadOnlyList<string> Names { get; } =
        ["u16", "i16", "u32", "i32", "f32", "code"];

    /// <summary>
    /// Распознать ключ типа из документа или профиля, учитывая пробелы вокруг
    /// него
    /// </summary>
    public static bool TryParse(string? text, out ParameterType type)
    {
        // Null becomes an empty key, and an empty key matches no case, so it fails. Matching is
        // case-sensitive after trimming.
        switch ((text ?? string.Empty).Trim())
        {
            case "u16":
                type = ParameterType.U16;
                return true;
            case "i16":
                type = ParameterType.I16;
                return true;
            case "u32":
                type = ParameterType.U32;
                return true;
            case "i32":
                type = ParameterType.I32;
                return true;
            case "f32":
                type = ParameterType.F32;
                return true;
            // Code has its own key, but ToRegisterType sends it as a U16 word.
            case "code":
                type = ParameterType.Code;
                return true;
            default:
                // On failure the out value is still set to U16, the first member, so callers must
                // check the return value, not the type.
                type = ParameterType.U16;
                return false;
        }
    }

    /// <summary>
    /// Ключ типа в ведомости, профиле и текстах
    /// </summary>
    public static string ToKey(this ParameterType type) => Names[(int)type];

    /// <summary>
    /// Подпись типа в списке выбора
    /// </summary>
    public static string Caption(this ParameterType type) => type switch
    {
        ParameterType.U16 => "u16 (WORD)",
        ParameterType.I16 => "i16 (INT)",
        ParameterType.U32 => "u32 (DWORD)",
        ParameterType.I32 => "i32 (DINT)",
        ParameterType.F32 => "f32 (REAL)",
        _ => "code (код)",
    };

    /// <summary>
    /// Тип регистра обмена для параметра; код передаётся словом
    /// </summary>
    public static RegisterType ToRegisterType(this ParameterType type) =>
        type switch
        {
            ParameterType.I16 => RegisterType.I16,
            ParameterType.U32 => RegisterType.U32,
            ParameterType.I32 => RegisterType.I32,
            ParameterType.F32 => RegisterType.F32,
            _ => RegisterType.U16,
        };

    /// <summary>
    /// Диапазон сырого значения для типа, в котором каноническое значение
    /// выражается до пересчёта; для кода это тот же диапазон слова
    /// </summary>
    public static (double Min, double Max) RawRange(this ParameterType type) =>
        type switch
        {
            ParameterType.I16 => (short.MinValue, short.MaxValue),
            ParameterType.U32 => (uint.MinValue, uint.MaxValue),
            ParameterType.I32 => (int.MinValue, int.MaxValue),
            ParameterType.F32 => (float.MinValue, float.MaxValue),
            _ => (ushort.MinValue, ushort.MaxValue),
        };
}
