/*
 * Holds one installed module's index, identifiers, serial and profile, and takes its register map
 * from the profile's device type.
 */
namespace MivoNia.Core.Model;

public sealed class DeviceModel(int index, string id, string name, string serial, ModuleProfile profile)
{
    public int Index { get; } = index;

    public string Id { get; } = id;

    public string Name { get; } = name;

    public string Serial { get; } = serial;

    public ModuleProfile Profile { get; } = profile;

    /// <summary>Тип модуля по <see cref="Profile"/>.</summary>
    public DeviceTypeModel Type => Profile.DeviceType;

    /// <summary>
    /// A blank or whitespace serial gives just the name; otherwise name "A" with serial "7" gives
    /// "A · №7".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Serial) ? Name : $"{Name} · №{Serial}";

    public override string ToString() => DisplayName;
}
