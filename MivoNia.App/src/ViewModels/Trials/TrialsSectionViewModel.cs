/*
 * Runs the trials section. Child view models are built from the hub only when its service exists.
 * Their Changed events are wired so edits to programs, norms or the directory reload the lists
 * that depend on them. The visible panel (launch wizard, unavailable notice or progress) is worked
 * out from the hub's running and progress state. Tab changes, Shown and the periodic Tick reload
 * or tick whichever child needs it.
 */
using MivoNia.Core;
using MivoNia.Runtime.Journal;
using MivoNia.Presentation.States;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Runtime.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>Раздел испытаний: запуск, монитор, журнал протоколов, настройки и библиотека с рабочими данными.</summary>
public sealed partial class TrialsSectionViewModel : ObservableObject
{
    public const int TrialTab = 0, ProtocolsTab = 1, LibraryTab = 2;
    public const int ProgramsPage = 0, NormsPage = 1, DirectoryPage = 2, OrganizationPage = 3;

    [ObservableProperty] private int selectedTab;
    [ObservableProperty] private int libraryPage;
    [ObservableProperty] private bool showLaunch;
    [ObservableProperty] private bool isLaunchVisible = true;
    [ObservableProperty] private bool isProgressVisible;
    [ObservableProperty] private bool isWizardVisible = true;
    [ObservableProperty] private bool isUnavailableVisible;
    [ObservableProperty] private bool hasResult;
    private long ticks;

    public TrialsSectionViewModel(TrialHub hub)
    {
        Hub = hub;
        var service = hub.Service;
        // Without a service every child stays null and UpdateView is skipped, so the flags keep
        // their initial values: launch and wizard visible.
        if (service is null) return;
        Launch = new(hub);
        Programs = new(hub);
        Norms = new(hub);
        Archive = new(hub);
        Directory = new(hub);
        Organization = new(service, hub.Dialogs);
        // Launch, Programs and Norms each show data edited in another list, so each change reloads
        // the other lists that read it.
        Programs.Changed += () => { Launch.Reload(); Norms.Reload(); };
        Norms.Changed += () => { Launch.Reload(); Programs.Reload(); };
        Directory.Changed += () => Launch.Reload();
        UpdateView();
    }

    public TrialHub Hub { get; }
    public bool IsAvailable => Hub.IsAvailable;
    public TrialLaunchViewModel? Launch { get; }
    public TrialProgramsViewModel? Programs { get; }
    public NormSetsViewModel? Norms { get; }
    public TrialArchiveViewModel? Archive { get; }
    public TrialDirectoryViewModel? Directory { get; }
    public TrialSettingsViewModel? Organization { get; }

    public void Shown()
    {
        UpdateView();
        // Returning to the section leaves SelectedTab unchanged, so OnSelectedTabChanged does not
        // fire; this repeats its reloads.
        if (SelectedTab == TrialTab && IsLaunchVisible) Launch?.Reload();
        else if (SelectedTab == ProtocolsTab && Archive?.IsViewing == false) Archive.RefreshCommand.Execute(null);
        else if (SelectedTab == LibraryTab && LibraryPage == DirectoryPage) Directory?.Reload();
    }

    public void OpenProgress()
    {
        // ShowLaunch is set before the tab so IsLaunchVisible is already recomputed when the tab
        // handler checks it.
        ShowLaunch = false;
        SelectedTab = TrialTab;
    }

    public void OpenLaunch(string? groupId)
    {
        ShowLaunch = true;
        SelectedTab = TrialTab;
        Launch?.Reload();
        Launch?.SelectGroup(groupId);
    }

    [RelayCommand] private void NewTrial() => OpenLaunch(null);

    [RelayCommand] private void BackToResult() => ShowLaunch = false;

    [RelayCommand] private void OpenArchive() => SelectedTab = ProtocolsTab;

    [RelayCommand] private void OpenLibrary() => SelectedTab = LibraryTab;

    partial void OnSelectedTabChanged(int value)
    {
        if (value == TrialTab && IsLaunchVisible) Launch?.Reload();
        else if (value == ProtocolsTab && Archive?.IsViewing == false) Archive.RefreshCommand.Execute(null);
        else if (value == LibraryTab && LibraryPage == DirectoryPage) Directory?.Reload();
    }

    partial void OnLibraryPageChanged(int value)
    {
        if (value == DirectoryPage) Directory?.Reload();
    }

    partial void OnShowLaunchChanged(bool value) => UpdateView();

    private void UpdateView()
    {
        // Example: not running, HasProgress true, ShowLaunch false gives launch hidden, progress
        // visible and HasResult true. With ShowLaunch true, launch shows instead.
        IsLaunchVisible = !Hub.IsRunning && (ShowLaunch || !Hub.HasProgress);
        IsUnavailableVisible = IsLaunchVisible && Launch?.IsUnavailable == true;
        IsWizardVisible = IsLaunchVisible && !IsUnavailableVisible;
        IsProgressVisible = !IsLaunchVisible && Hub.HasProgress;
        HasResult = Hub.HasProgress && !Hub.IsRunning;
    }

    public void Tick(bool visible = false)
    {
        UpdateView();
        // Because && short-circuits, ticks only counts visible ticks on the trial tab with launch
        // shown, so marks refresh on every tenth such tick.
        if (visible && SelectedTab == TrialTab && IsLaunchVisible && ++ticks % 10 == 0) Launch?.RefreshMarks();
        Launch?.Message.Expire();
        Programs?.Tick();
        Norms?.Tick();
        Archive?.Tick();
        Directory?.Tick();
        Organization?.Tick();
    }
}
