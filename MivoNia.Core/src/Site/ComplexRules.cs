using MivoNia.Core.Model;

namespace MivoNia.Core.Site;

/// <summary>
/// The complex of the ticked modules as one set‑point group profile.
/// </summary>
public static class ComplexRules
{
    public const string ProfileId = "complex";
    public const string ProfileName = "Комплекс";

    /// <summary>
    /// A group of the inputs of the ticked modules, or the reason why it cannot be built.
    /// The modules' meters make the measurement.
    /// </summary>
    public static GroupProfile? Build(SystemModel model, out string? problem)
    {
        // Stays null whenever a profile is returned.
        problem = null;
        var inputs = model.Devices
            .SelectMany(device => device.Type.Inputs.Select(input => (Device: device, Input: input)))
            .ToList();
        if (inputs.Count == 0)
        {
            problem = "У отмеченных модулей нет вводов нагрузки.";
            return null;
        }

        // All inputs must share one supply kind; the message lists every kind found.
        var supplies = inputs.Select(item => item.Input.Supply).Distinct().ToArray();
        if (supplies.Length > 1)
        {
            problem = "Вводы разного рода тока (" + string.Join(", ", supplies.Select(SupplyKinds.ToText))
                + ") — одной группой их не собрать. Отметьте модули одного рода тока "
                + "или соберите группы вручную в «Настройки → Группы и профили».";
            return null;
        }

        // The group reuses the profile Id; with one device it takes that device's name.
        var group = new GroupDefinition
        {
            Id = ProfileId,
            Name = model.Devices.Count == 1 ? model.Devices[0].Name : ProfileName,
            Inputs = inputs.Select(item => new InputRef { Device = item.Device.Id, Input = item.Input.Id }).ToList(),
        };

        // Inputs of one device may share a meter, so each reference is collected once, compared
        // ignoring case, in first-seen order.
        var meters = new List<MeterRef>();
        foreach (var (device, input) in inputs)
        {
            foreach (var meter in GroupRules.MetersOf(device, input))
            {
                var reference = new MeterRef { Device = device.Id, Meter = meter.Id };
                if (!meters.Any(item => item.Matches(reference)))
                {
                    meters.Add(reference);
                }
            }
        }

        group.Measurement = GroupRules.MeasurementOf(meters);
        // Called after Inputs and Measurement are filled in, so it receives the complete group.
        group.Settings = GroupRules.DefaultSettings(model, group);

        var profile = new GroupProfile
        {
            Id = ProfileId,
            Name = ProfileName,
            Groups = [group],
        };

        // A profile that fails validation is not built; the first problem is reported.
        var validation = GroupRules.Validate(profile, model);
        // A null validation result counts as no problems.
        if (validation is { Count: > 0 })
        {
            problem = validation[0];
            return null;
        }

        return profile;
    }

    /// <summary>
    /// Installs the complex profile: replaces the one with the same Id and makes it active.
    /// Nothing about the rest of the document changes.
    /// </summary>
    public static void Apply(GroupsDocument document, GroupProfile complex)
    {
        // Every profile with the same Id, in any case, is removed first, so the complex profile
        // ends up exactly once, at the end of the list.
        document.Profiles.RemoveAll(profile => profile.Id.Equals(complex.Id, StringComparison.OrdinalIgnoreCase));
        document.Profiles.Add(complex);
        document.ActiveProfile = complex.Id;
    }
}
