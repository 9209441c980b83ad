/*
 * Two row view models for device screens. CompositionModuleViewModel builds fixed texts once in
 * its constructor from the module, its profile and the network settings. Its Refresh method
 * recomputes status, tone and acceptance from either the note or the device link's current state.
 * ProfileRowViewModel holds a profile row and re-announces its derived UsedText whenever UsedBy is
 * set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Site;
using MivoNia.Presentation.States;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// Строка модуля состава: серийный номер, профиль, сетевой адрес и
/// состояние канала устройства.
/// </summary>
public sealed partial class CompositionModuleViewModel : ObservableObject
{
    /// <summary>
    /// When not null, the note takes priority over any device state in every Refresh, and noteTone
    /// is used only in that case.
    /// </summary>
    private readonly string note;
    private readonly Tone noteTone;

    [ObservableProperty]
    private bool canAccept;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private Tone statusTone = Tone.Neutral;

    [ObservableProperty]
    private string acceptText = "Принять модуль";

    public CompositionModuleViewModel(
        SiteModule module, ModuleProfile? profile, IDeviceLink? device,
        string? note, Tone noteTone)
    {
        Module = module;
        Device = device;
        this.note = note;
        this.noteTone = noteTone;
        Name = module.Name;
        SerialText = "№" + module.Serial;
        ProfileText = profile?.Caption
            ?? "профиль " + module.Profile + " не принят";
        // A missing profile gives both the fallback caption and the Danger tone, and PortsText
        // below stays empty.
        ProfileTone = profile is null ? Tone.Danger : Tone.Success;
        // Network gets null ports both when the profile is missing and when its device type has no
        // ports.
        DeviceNetworkSettings network =
            module.Network(profile?.DeviceType.Ports);
        AddressText = network.Host + ":" + network.Port
            + " · Unit ID " + network.UnitId;
        // There are three outcomes: no profile gives empty text, no control port gives the
        // warning, and otherwise the control and shared ports are listed.
        PortsText = profile is null ? string.Empty
            : profile.DeviceType.Ports is null
                ? "Без порта управления — испытания недоступны"
                : "Порт управления " + network.Port
                + ", общий порт " + network.SharedPort;
        // Refresh runs here so the row starts with a status. This class does not watch device
        // state, so callers must call Refresh again after the state changes.
        Refresh();
    }

    public SiteModule Module { get; }

    /// <summary>Удалённое устройство, если канал собран.</summary>
    public IDeviceLink? Device { get; }

    public string Name { get; }
    public string SerialText { get; }
    public string ProfileText { get; }
    public Tone ProfileTone { get; }
    public string AddressText { get; }
    public string PortsText { get; }

    /// <summary>
    /// Обновляет состояние строки и текст кнопки приёма по состоянию канала.
    /// </summary>
    public void Refresh()
    {
        // Пока нет канала, строка показывает причину отсутствия.
        if (note is not null || Device is null)
        {
            // With no note and no device, the row shows "Не загружен" in the Neutral tone.
            StatusText = note ?? "Не загружен";
            StatusTone = note is null ? Tone.Neutral : noteTone;
            CanAccept = false;
            return;
        }
        // The state is read once, so the status, tone and acceptance below all come from the same
        // snapshot.
        DeviceRuntimeState state = Device.State;
        (StatusText, StatusTone) = LinkLooks.Composition(state);
        // Acceptance is offered only when identity was read and the module differs by serial or
        // reports another project; a missing identity leaves it off.
        CanAccept = state.Identity?.Problem
            is IdentityProblem.WrongSerial or IdentityProblem.WrongProfile;
        // AcceptText changes only on this path. When the note or missing device path runs, it
        // keeps its previous value.
        AcceptText = LinkLooks.AcceptCaption(Device.Device, state);
    }
}

/// <summary>Строка справочника профилей: файл, описание, подпись, использование.</summary>
public sealed partial class ProfileRowViewModel : ObservableObject
{
    public ProfileRowViewModel(
        string file, string caption, string signatureText, Tone signatureTone,
        ModuleProfile profile)
    {
        File = file;
        Caption = caption;
        SignatureText = signatureText;
        SignatureTone = signatureTone;
        Profile = profile;
    }

    public string File { get; }
    /// <summary>
    /// Setting UsedBy to "A, B" gives "модули: A, B", while an empty string gives "не
    /// используется".
    /// </summary>
    public string UsedText => UsedBy.Length > 0
        ? "модули: " + UsedBy
        : "не используется";
    public string Caption { get; }
    public string SignatureText { get; }
    public Tone SignatureTone { get; }
    public ModuleProfile Profile { get; }

    [ObservableProperty]
    private string usedBy = string.Empty;

    /// <summary>
    /// UsedText is computed and has no change notification of its own, so this generated hook
    /// raises one every time UsedBy changes.
    /// </summary>
    partial void OnUsedByChanged(string value)
    {
        OnPropertyChanged(nameof(UsedText));
    }
}
