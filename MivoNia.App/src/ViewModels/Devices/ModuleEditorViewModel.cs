/*
 * View model behind a form that either adds a new module to the composition or edits an existing
 * one. It holds name, serial, profile and network settings as text fields the form can bind to.
 * When an existing module is passed in, the constructor fills those fields from it; otherwise the
 * field defaults stay. ReadFromModuleAsync probes the device over the network, can fetch a missing
 * profile from the cloud and probe again, then fills profile, ports, serial and name from the
 * reply. Save and Cancel hand control back to the owning CompositionViewModel.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>Редактор состава: один модуль или сетевые данные — общий для ввода и правки.</summary>
public sealed partial class ModuleEditorViewModel : ObservableObject
{
    /// <summary>
    /// Supplies accepted profiles, the connector, cloud lookup and the duplicate-serial check, and
    /// receives Save and Cancel from this editor.
    /// </summary>
    private readonly CompositionViewModel owner;

    public ModuleEditorViewModel(CompositionViewModel owner, SiteModule? original, bool editNetwork)
    {
        this.owner = owner;
        Original = original;
        EditNetwork = editNetwork;

        if (original is null)
        {
            return;
        }

        // A profile is found only when the stored Profile string parses as an identity that
        // matches an accepted profile. Otherwise it is null, and Network is given null ports.
        var profile = ModuleIdentity.TryParseIde(original.Profile, out var ide)
            ? owner.AcceptedProfiles.FirstOrDefault(item => item.Ide == ide) : null;
        var network = original.Network(profile?.DeviceType.Ports);

        name = original.Name;
        serial = original.Serial;
        selectedProfile = profile;
        host = network.Host;
        // Invariant culture keeps the text in the same form that TryPort and byte.TryParse read
        // back.
        port = network.Port.ToString(CultureInfo.InvariantCulture);
        // Stays empty when the stored network has no shared port.
        sharedPort = network.SharedPort?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        unitId = network.UnitId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Редактируемый модуль — null для ввода нового.</summary>
    public SiteModule? Original { get; }

    public bool EditNetwork { get; }

    public bool IsNew => Original is null;

    public string Caption => Original is null ? "Новый модуль" : $"Изменить «{Original.Name}»";

    public string SaveText => Original is null ? "Добавить в состав" : "Сохранить";

    /// <summary>Профили, которые программа принимает к работе.</summary>
    public IReadOnlyList<ModuleProfile> Profiles => owner.AcceptedProfiles;

    /// <summary>У выбранного профиля — одноканальное устройство: общий порт вместо шлюза.</summary>
    public bool HasPorts => SelectedProfile?.DeviceType.Ports is not null;

    /// <summary>Подпись поля порта.</summary>
    public string PortLabel => HasPorts ? "Порт управления" : "Порт TCP";

    [ObservableProperty]
    private string name = string.Empty;
    [ObservableProperty]
    private string host = "192.168.0.10";
    [ObservableProperty]
    private string port = 502.ToString(CultureInfo.InvariantCulture);
    [ObservableProperty]
    private string sharedPort = string.Empty;
    [ObservableProperty]
    private string unitId = "1";
    [ObservableProperty]
    private string serial = string.Empty;
    [ObservableProperty]
    private ModuleProfile? selectedProfile;
    [ObservableProperty]
    private string probeText = string.Empty;
    [ObservableProperty]
    private Tone probeTone;
    [ObservableProperty]
    private bool isProbing;
    /// <summary>Ошибка проверки полей — совет о решении, не сбой.</summary>
    [ObservableProperty]
    private string error = string.Empty;

    /// <summary>
    /// HasPorts and PortLabel are computed from SelectedProfile, so the form is told about them
    /// here. SharedPort is filled from the profile only while it is empty, so a value the user
    /// typed is kept.
    /// </summary>
    partial void OnSelectedProfileChanged(ModuleProfile? value)
    {
        OnPropertyChanged(nameof(HasPorts));
        OnPropertyChanged(nameof(PortLabel));

        if (value?.DeviceType.Ports is not null && SharedPort.Length == 0)
        {
            SharedPort = value.DeviceType.Ports.Shared.Port.ToString(CultureInfo.InvariantCulture);
        }
    }

    [RelayCommand]
    private async Task ReadFromModuleAsync()
    {
        // The shared port is used when the profile has ports and SharedPort parses. Otherwise the
        // Port field is used, and 0 marks that no port parsed. Example: with ports, SharedPort ""
        // and Port "502", the read goes to 502.
        var readPort = HasPorts && CompositionViewModel.TryPort(SharedPort, out var shared)
                           ? shared
                           : CompositionViewModel.TryPort(Port, out var control) ? control : 0;

        // Unit ID must parse as a byte (0–255), and the host must not be blank, before any network
        // call is made.
        if (readPort == 0 || !byte.TryParse(UnitId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unit)
            || string.IsNullOrWhiteSpace(Host))
        {
            ProbeText = "Задайте адрес, порт и Unit ID.";
            ProbeTone = Tone.Warning;

            return;
        }

        // The finally block clears IsProbing even when the probe throws, so the form is not left
        // in the busy state.
        IsProbing = true;
        ProbeText = $"Чтение {Host.Trim()}:{readPort}…";
        ProbeTone = Tone.Neutral;

        try
        {
            var result = await ModuleProbe.ReadAsync(Host.Trim(), readPort, unit, owner.AcceptedProfiles,
                                                     connector: owner.Connector);
            // Only changes the suffix of the final message.
            var fromCloud = false;

            // Профиля нет: что прислал модуль (прошивка + заводской) — в облако, попробовать ещё раз.
            if (result.Profile is null && result.Ide is { } unknownIde && owner.HasCloud)
            {
                // The serial the module reported comes first. Failing that, the Serial field is
                // used, trimmed, if it parses as a serial.
                var serialText = result.StandardSerial?.ToString(CultureInfo.InvariantCulture)
                              ?? (ModuleIdentity.TryParseSerial(Serial, out var standardSerial) ? Serial.Trim() : null);

                if (serialText is null)
                {
                    ProbeText = $"Профиля проекта {ModuleIdentity.FormatIde(unknownIde)} нет. Введите заводской номер с "
                              + "шильдика в поле «Заводской номер» и нажмите «Прочитать из модуля» — профиль придёт из "
                              + "облака; или добавьте файл профиля.";
                    ProbeTone = Tone.Warning;

                    return;
                }

                ProbeText = "Профиль проекта — в облаке…";
                ProbeTone = Tone.Neutral;

                // After a profile is installed, the same read runs again with
                // owner.AcceptedProfiles, so the list is read as it now stands.
                var fetched = await owner.CloudProfileAsync(unknownIde, serialText);

                if (fetched is null || !fetched.Installed)
                {
                    // When nothing was fetched, fetched?.Text gives null and the message just ends
                    // in a dash.
                    ProbeText = $"Профиля проекта {ModuleIdentity.FormatIde(unknownIde)} нет — {fetched?.Text}.";
                    ProbeTone = Tone.Warning;

                    return;
                }

                fromCloud = true;
                result = await ModuleProbe.ReadAsync(Host.Trim(), readPort, unit, owner.AcceptedProfiles,
                                                     connector: owner.Connector);
            }

            // Covers a failed read, and a cloud profile that still did not match.
            if (result.Profile is not { } profile)
            {
                ProbeText = result.Error ?? "Модуль не опознан.";
                ProbeTone = Tone.Warning;

                return;
            }

            // Setting this runs OnSelectedProfileChanged, which notifies HasPorts and PortLabel.
            SelectedProfile = profile;

            // Порты берутся из опознанного модуля, а не гадаются по полю порта.
            if (profile.DeviceType.Ports is { } ports)
            {
                // A read on the control port means the shared port comes from the profile. Any
                // other read port is taken as the shared one. Port is then reset to the profile's
                // control port when it does not parse or equals the read port, so the two fields
                // never end up holding the same number.
                if (readPort == ports.Control.Port)
                {
                    SharedPort = ports.Shared.Port.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    SharedPort = readPort.ToString(CultureInfo.InvariantCulture);

                    if (!CompositionViewModel.TryPort(Port, out var second) || second == readPort)
                    {
                        Port = ports.Control.Port.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }

            var tail = $"Проект {profile.IdeText} — профиль «{profile.Name}»" + (fromCloud ? " (получен из облака)" : string.Empty);

            if (profile.DeviceType.Ports is { } revealedPorts)
            {
                // The guarded case must come before "> 0": a positive count counts as this
                // program's own connection only when owner.OwnControl confirms it. Any value
                // matched by none of the first three cases means the state is unknown.
                tail += result.ControlConnections switch
                    {
                        int taken when taken > 0 && owner.OwnControl(Host, revealedPorts.Control.Port)
                            => $"; порт управления {revealedPorts.Control.Port} (по профилю) занят этой программой — "
                             + "модуль уже на связи",
                        > 0 => $"; порт управления {revealedPorts.Control.Port} (по профилю) занят другой программой — "
                             + "подключиться можно будет наблюдателем",
                        0 => $"; порт управления {revealedPorts.Control.Port} (по профилю) свободен",
                        _ => $"; порт управления {revealedPorts.Control.Port} — по профилю, проверится при подключении",
                    };
            }

            if (result.Serial is { } serialNumber)
            {
                // Uses the profile's serial format when one is defined; otherwise the plain
                // number.
                Serial = profile.DeviceType.Serial?.Format(serialNumber) ?? serialNumber.ToString(CultureInfo.InvariantCulture);

                // An edited module keeps its name; only a new one is renamed to profile name plus
                // serial.
                if (IsNew)
                {
                    Name = profile.Name + " №" + Serial;
                }

                // A duplicate still fills the fields but turns the message into a warning.
                if (owner.ModuleWithSerial(serialNumber, Original) is { } module)
                {
                    ProbeText = $"{tail}, заводской №{Serial} — этот модуль уже есть в составе: «{module}».";
                    ProbeTone = Tone.Warning;
                }
                else
                {
                    ProbeText = $"{tail}, заводской №{Serial}.";
                    ProbeTone = Tone.Success;
                }
            }
            else
            {
                // Without a serial, the profile name is used only for a new module whose name is
                // blank. The message always ends with the reader's error text.
                if (IsNew && string.IsNullOrWhiteSpace(Name))
                {
                    Name = profile.Name;
                }

                ProbeText = $"{tail}. {result.Error}";
                ProbeTone = Tone.Warning;
            }
        }
        finally
        {
            IsProbing = false;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // owner.Save returns advice text or null; null clears the shown error.
        Error = owner.Save(this) ?? string.Empty;
    }

    [RelayCommand]
    private void Cancel()
    {
        owner.CancelEditor();
    }
}
