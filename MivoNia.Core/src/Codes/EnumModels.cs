namespace MivoNia.Core.Codes;

/// <summary>
/// Одно значение перечисления варианта описания: код и текст.
/// Роль пустая для значений, которыми конфигурация не интересуется.
/// </summary>
/// <param name="Code">Цифровой код значения.</param>
/// <param name="Text">Текст значения варианта описания.</param>
/// <param name="Role">Машинная роль заранее известного значения, иначе <c>null</c>.</param>
/// <param name="Position">Положение аппарата, иначе <see cref="ApparatusPosition.Unknown"/>.</param>
/// <param name="Status">Важность состояния аппарата, иначе <see cref="ApparatusStatus.None"/>.</param>
/// <param name="Short">Краткое слово, если отличается от полного текста.</param>
/// <param name="Command">Команда, связанная со значением; null, если вариант описания её не даёт.</param>
public sealed record EnumValueModel(
    ushort Code,
    string Text,
    string? Role = null,
    ApparatusPosition Position = ApparatusPosition.Unknown,
    ApparatusStatus Status = ApparatusStatus.None,
    string? Short = null,
    ApparatusCommand? Command = null)
{
    /// <summary>Текст, показываемый оператору.</summary>
    public string Caption => Text;
}

/// <summary>
/// Перечисление варианта описания: идентификатор, имя, роль и значения.
/// </summary>
public sealed class EnumTypeModel
{
    /// <summary>
    /// Lookup by code; when codes repeat, the first declared value wins.
    /// </summary>
    private readonly Dictionary<ushort, EnumValueModel> byCode;

    /// <summary>Создаёт модель по именам варианта и напрямую из объявлений значений.</summary>
    /// <param name="id">Идентификатор перечисления.</param>
    /// <param name="name">Имя перечисления из справочника описания.</param>
    /// <param name="role">Машинная роль перечисления или пустая строка для обычного справочника.</param>
    /// <param name="values">Значения перечисления в порядке описания варианта.</param>
    public EnumTypeModel(string id, string name, string? role, IReadOnlyList<EnumValueModel> values)
    {
        Id = id;
        // A blank name falls back to the id, so messages always have some label.
        Name = string.IsNullOrWhiteSpace(name) ? id : name;
        // A blank role becomes null, so a whitespace role never matches a role key in
        // CodeTableModel.
        Role = string.IsNullOrWhiteSpace(role) ? null : role;
        // Values keeps every entry, including repeated codes, while Find sees only the first one
        // for each code.
        Values = values;
        // GroupBy keeps source order, so First is the earliest declaration. For example, codes
        // (1,"A"), (1,"B") make Find(1) return "A". A code missing from values makes Find return
        // null.
        byCode = values.GroupBy(value => value.Code).ToDictionary(group => group.Key, group => group.First());
    }

    /// <summary>Создаёт модель по значениям без ролей, положений и команд — для тестов и вспомогательных контекстов.</summary>
    public EnumTypeModel(string id, string name, IReadOnlyList<(ushort Code, string Text)> values)
        : this(
            id,
            name,
            null,
            [.. values.Select(value => new EnumValueModel(value.Code, value.Text, null))])
    {
    }

    /// <summary>Идентификатор перечисления.</summary>
    public string Id { get; }

    /// <summary>Имя перечисления из справочника описания или идентификатор, если имя пустое.</summary>
    public string Name { get; }

    /// <summary>Машинная роль перечисления из справочника описания или <c>null</c>.</summary>
    public string? Role { get; }

    /// <summary>Значения перечисления в порядке описания варианта.</summary>
    public IReadOnlyList<EnumValueModel> Values { get; }

    /// <summary>Возвращает значение по коду или <c>null</c>.</summary>
    /// <param name="code">Искомый код значения перечисления.</param>
    public EnumValueModel? Find(ushort code) => byCode.GetValueOrDefault(code);

    /// <summary>Возвращает подпись значения по коду или <c>null</c>.</summary>
    /// <param name="code">Код значения, подпись которого нужна.</param>
    public string? TextOf(ushort code) => Find(code)?.Text;

    /// <summary>Возвращает значение с указанной ролью или <c>null</c>.</summary>
    /// <param name="role">Требуемая машинная роль значения.</param>
    public EnumValueModel? WithRole(string role)
        => Values.FirstOrDefault(value => string.Equals(value.Role, role, StringComparison.Ordinal));
}
