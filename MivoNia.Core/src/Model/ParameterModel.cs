using System.Globalization;
using MivoNia.Core.Codes;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Model;

/// <summary>
/// Группа параметров одного входа модуля
/// </summary>
public sealed class ParameterGroupModel
{
    internal ParameterGroupModel(int index, string id, string name)
    {
        Index = index;
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Порядковый номер группы
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Необязательный идентификатор в профиле
    /// </summary>
    public string? Id { get; }

    /// <summary>
    /// Наименование группы и заголовок вкладки
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Параметры группы
    /// </summary>
    public IReadOnlyList<ParameterModel> Parameters { get; internal set; }
        = Array.Empty<ParameterModel>();

    /// <summary>
    /// Вход нагрузки, автоматический режим которого описывает группа
    /// </summary>
    public LoadInputModel? AutoInput { get; internal set; }
}

/// <summary>
/// Параметр прибора, описанный словом, 32-битным словом или числом с
/// плавающей запятой
/// </summary>
public sealed class ParameterModel
{
    internal ParameterModel(
        int index, int address, ParameterType type, string name, string unit,
        double scale, int? decimals, double? min, double? max,
        ParameterWrite write, ParameterGroupModel? group, EnumTypeModel? codes,
        ParameterRole role = ParameterRole.None, int? autoIndex = null,
        bool service = false)
    {
        Index = index;
        Address = address;
        Type = type;
        Name = name;
        Unit = unit;
        Scale = scale;
        Decimals = decimals;
        Min = min;
        Max = max;
        Write = write;
        Group = group;
        Codes = codes;
        Role = role;
        AutoIndex = autoIndex;
        // The service flag is dropped for a read-only parameter, so Service is true only when
        // Writable is true.
        Service = service && write != ParameterWrite.None;
    }

    /// <summary>
    /// Порядковый номер параметра
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Начальный адрес в регистрах обмена, с нуля
    /// </summary>
    public int Address { get; }

    /// <summary>
    /// Описание значения в регистрах
    /// </summary>
    public ParameterType Type { get; }

    /// <summary>
    /// Тип регистра обмена значения параметра; код передаётся словом
    /// </summary>
    public RegisterType RegisterType => Type.ToRegisterType();

    /// <summary>
    /// Число регистров, занятых значением
    /// </summary>
    public int Width => RegisterTypes.Width(RegisterType);

    /// <summary>
    /// Наименование из ведомости
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Единица измерения пересчитанного значения
    /// </summary>
    public string Unit { get; }

    /// <summary>
    /// Множитель от сырого значения к пересчитанному; у кода не применяется
    /// </summary>
    public double Scale { get; }

    /// <summary>
    /// Число знаков после запятой, предписанное ведомостью
    /// </summary>
    public int? Decimals { get; }

    /// <summary>
    /// Задокументированный нижний предел пересчитанного значения
    /// </summary>
    public double? Min { get; }

    /// <summary>
    /// Задокументированный верхний предел пересчитанного значения
    /// </summary>
    public double? Max { get; }

    /// <summary>
    /// Условие записи программой
    /// </summary>
    public ParameterWrite Write { get; }

    /// <summary>
    /// Параметр задокументирован как записываемый программой
    /// </summary>
    public bool Writable => Write != ParameterWrite.None;

    /// <summary>
    /// Параметр помечен служебным; признак действует только у записываемого
    /// параметра
    /// </summary>
    public bool Service { get; }

    /// <summary>
    /// Группа параметра; пуста у прочих параметров
    /// </summary>
    public ParameterGroupModel? Group { get; }

    /// <summary>
    /// Роль параметра, когда ведомость её знает или она назначена в профиле
    /// </summary>
    public ParameterRole Role { get; }

    /// <summary>
    /// Номер уставки в наборе автоматического режима, когда роль его содержит
    /// </summary>
    public int? AutoIndex { get; }

    /// <summary>
    /// Параметр без роли автоматического режима и вне группы входа нагрузки
    /// </summary>
    public bool IsPlain => Role is ParameterRole.None or ParameterRole.LoadSetpoint
        && Group?.AutoInput is null;

    /// <summary>
    /// Параметр задокументирован к записи программой и не является заданием
    /// нагрузки
    /// </summary>
    public bool ProgramWritable =>
        Writable && Role != ParameterRole.LoadSetpoint;

    /// <summary>
    /// Описание значений кода и их форматирование
    /// </summary>
    public EnumTypeModel? Codes { get; }

    /// <summary>
    /// Параметр закодирован словом без пересчёта
    /// </summary>
    public bool IsCode => Type == ParameterType.Code;

    /// <summary>
    /// Стабильный ключ в наборе устройства и документе профиля
    /// </summary>
    public string Key => $"{KeyPrefix}{Address}";

    /// <summary>
    /// Имя вкладки для параметров без группы
    /// </summary>
    public const string OtherTitle = "Прочие параметры";

    /// <summary>
    /// Уставки аппарата, связанные с параметром
    /// </summary>
    public IReadOnlyList<ApparatusModel> Apparatus { get; internal set; }
        = Array.Empty<ApparatusModel>();

    /// <summary>
    /// Префикс адресных ключей параметров
    /// </summary>
    public const string KeyPrefix = "params/";

    /// <summary>
    /// Наибольшее число знаков после запятой
    /// </summary>
    public const int MaxDecimals = 6;

    /// <summary>
    /// Заголовок вкладки параметра с учётом прочих параметров
    /// </summary>
    public string GroupTitle => Group?.Name ?? OtherTitle;

    /// <summary>
    /// Пересчитанное значение из сырых слов обмена
    /// </summary>
    public double? Read(ReadOnlySpan<ushort> words, ByteOrder order)
    {
        // A value at a negative address, or one that runs past the read block, reports as unread
        // instead of throwing. For example, a two-register value at address 10 needs at least 12
        // words.
        if (Address < 0 || Address + Width > words.Length)
            return null;
        double raw = RegisterCodec.ReadNumber(words, Address, RegisterType, order);
        // A non-finite number from the codec is reported as unread, so it is never scaled or
        // shown.
        if (!double.IsFinite(raw))
            return null;
        // A code is returned raw because Scale does not apply to it.
        return IsCode ? raw : raw * Scale;
    }

    /// <summary>
    /// Отображение значения; у кода — текст значения
    /// </summary>
    public string Format(double value, CultureInfo? culture = null)
    {
        culture ??= TextFormat.Culture;
        if (IsCode)
        {
            // The value is rounded and clamped to the word range before the lookup. For example,
            // 70000 looks up 65535 and -3 looks up 0.
            ushort raw = (ushort)Math.Clamp(Math.Round(value), 0, 65535);
            string? text = Codes?.TextOf(raw);
            // With no code list, or with a value missing from it, the number is shown with a note
            // instead of failing.
            return text ?? $"код {raw} (не описан)";
        }
        if (Decimals is int digits)
            return TextFormat.Fixed(value, digits, culture);
        // Without prescribed decimals up to six digits are shown, but from 1 000 000 in magnitude
        // only one is shown. For example, 1234567.891 gives 1234567,9 in a culture with a decimal
        // comma.
        return value.ToString(Math.Abs(value) >= 1_000_000
            ? "0.#" : "0.######", culture);
    }

    /// <summary>
    /// Допустимый диапазон пересчитанного значения: область типа, приведённая
    /// к пересчитанному значению с учётом знака множителя и суженная
    /// задокументированными пределами
    /// </summary>
    public (double Min, double Max) Limits
    {
        get
        {
            (double lo, double hi) = Type.RawRange();
            // Codes ignore Scale, so their limits are the raw word range.
            double scale = IsCode ? 1.0 : Scale;
            // A negative multiplier swaps the ends. For I16 with scale -0.1, the raw range
            // -32768…32767 becomes -3276.7…3276.8.
            if (!(scale >= 0))
                (lo, hi) = (hi * scale, lo * scale);
            else
                (lo, hi) = (lo * scale, hi * scale);
            // Documented limits only narrow the type range and never widen it. For U16 with scale
            // 0.1 the range is 0…6553.5. Max 100 gives 0…100, but Max 10000 stays 6553.5.
            double low = Min is double min ? Math.Max(lo, min) : lo;
            double high = Max is double max ? Math.Min(hi, max) : hi;
            return (low, high);
        }
    }

    /// <summary>
    /// Сообщение о значении, непригодном для записи; null, когда значение
    /// пригодно. Кроме предела и шага проверяется, что значение кодируется в
    /// регистры
    /// </summary>
    public string? Check(double value)
    {
        // Non-finite input is rejected before any other check.
        if (!double.IsFinite(value))
            return "Введите число.";
        if (IsCode)
        {
            // A code is checked only against its described list. Without a list any finite value
            // passes, and neither the range nor Encode is checked.
            if (Codes is not null
                && Codes.TextOf((ushort)Math.Clamp(Math.Round(value), 0, 65535))
                    is null)
                return "Выберите значение из списка.";
            return null;
        }
        string unit = Unit.Length > 0 ? " " + Unit : string.Empty;
        (double lo, double hi) = Limits;
        // Both bounds are inclusive.
        if (value < lo || value > hi)
            return $"Допустимо {Format(lo)}…{Format(hi)}{unit}.";
        // Сырое значение целочисленного типа должно быть целым; допуск
        // учитывает погрешность деления на множитель
        if (Type != ParameterType.F32)
        {
            // With scale 0.1, the value 12.35 gives 123.5 and is rejected as not a multiple of
            // 0.1. The value 12.3 gives about 122.99999999999999 and passes within the tolerance.
            double step = value / Scale;
            if (Math.Abs(step - Math.Round(step))
                > 1e-9 * Math.Max(1.0, Math.Abs(step)))
                return Math.Abs(Scale) != 1
                    ? $"Значение должно быть кратно "
                      + $"{Math.Abs(Scale).ToString("0.##########", TextFormat.Culture)}"
                      + $"{unit}."
                    : "Значение должно быть целым.";
        }
        // A trial encoding catches values the codec refuses. Only ArgumentException becomes a
        // message; any other exception propagates to the caller.
        try
        {
            Encode(value, ByteOrder.Order3412);
        }
        catch (ArgumentException error)
        {
            // The codec's own text is shown to the user unchanged.
            return error.Message;
        }
        return null;
    }

    /// <summary>
    /// Слова записи значения в заданном порядке байтов
    /// </summary>
    public ushort[] Encode(double value, ByteOrder order) =>
        RegisterCodec.Encode(value, RegisterType, IsCode ? 1.0 : Scale, order);
}
