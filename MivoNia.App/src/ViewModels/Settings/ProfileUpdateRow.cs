/*
 * Shows one profile update as a row: a title, a text comparing cloud and local releases, and an
 * install command that passes this row to the owner's callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MivoNia.App.ViewModels.Settings;
public sealed partial class ProfileUpdateRow(ProfileUpdate update, Func<ProfileUpdateRow, Task> install) : ObservableObject
{
    private readonly Func<ProfileUpdateRow, Task> _install = install;
    public ProfileUpdate Update { get; } = update;
    public string Title => Update.Model + " · " + Update.Cloud.Ide;
    public string Text
    {
        get
        {
            // A zero offset makes the cloud issue time UTC, so Describe converts it to local time.
            return $"в облаке: {Describe(
                Update.Cloud.Version,
                Update.Cloud.IssuedUtc is { } issued ? new DateTimeOffset(issued, TimeSpan.Zero) : null)}; " +
                $"у программы: {Describe(Update.LocalVersion, Update.LocalIssued)}";
        }
    }

    /// <summary>
    /// The toolkit generates InstallCommand from this method.
    /// </summary>
    [RelayCommand]
    private Task InstallAsync() => _install(this);

    private static string Describe(
        string? version,
        DateTimeOffset? issued)
    {
        var label = string.IsNullOrWhiteSpace(version)
            ? null
            : $"ПО ПЛК {version}";
        var date = issued is { } value
            ? $"выпущен {value.LocalDateTime.ToString(
                "dd.MM.yyyy HH:mm",
                TextFormat.Culture)}"
            : "время выпуска не указано";
        // A blank version drops the label; "1.2" with no date gives "ПО ПЛК 1.2, время выпуска не
        // указано".
        return string.Join(", ", new [] { label, date }.Where(part => part != null));
    }
}
