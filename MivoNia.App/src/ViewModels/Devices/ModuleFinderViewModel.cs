using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Runtime.Devices;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// Поиск модулей в сети для состава объекта: опрос адресов состава, которые не на связи, и заданных сетей;
/// найденные модули без профиля дополняются профилем из облака; из отмеченных собирается комплекс.
/// </summary>
public sealed partial class ModuleFinderViewModel : ObservableObject
{
    private readonly CompositionViewModel owner;
    private readonly Dictionary<string, (string Text, Tone Tone)> notes = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<ScanHit> hits = [];
    private CancellationTokenSource? scanning;

    [ObservableProperty] private string rangesText;
    [ObservableProperty] private string rangesHint;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(AssembleCommand))] private bool isScanning;
    [ObservableProperty] private int progress;
    [ObservableProperty] private int total;
    [ObservableProperty] private string statusText = string.Empty;
    [ObservableProperty] private Tone statusTone = Tone.Neutral;
    [ObservableProperty] private IReadOnlyList<FoundModuleViewModel> rows = [];

    public ModuleFinderViewModel(CompositionViewModel owner)
    {
        this.owner = owner;
        var ranges = ModuleScanner.DefaultRanges(out var hasStandard);
        rangesText = string.Join(", ", ranges);
        rangesHint = hasStandard
            ? "Сети ноутбука, среди них стандартная сеть поста."
            : $"Сети ноутбука и стандартная сеть поста {ModuleScanner.StandardNetwork}.";
    }

    public bool HasRows => Rows.Count > 0;

    public int CheckedCount => Rows.Count(row => row.IsChecked);

    public string CheckedText => $"Отмечено: {CheckedCount}";

    private bool CanScan => !IsScanning;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task ScanAsync()
    {
        if (!ModuleScanner.TryParseRanges(RangesText, out var addresses, out var error))
        {
            (StatusText, StatusTone) = (error ?? "Сети для поиска не заданы.", Tone.Warning);
            return;
        }

        // Every address is probed on the standard port and on the shared ports of the accepted profiles:
        // a module whose control port is taken still answers on its shared one.
        var ports = owner.AcceptedProfiles.Where(profile => profile.DeviceType.Ports is not null)
            .Select(profile => profile.DeviceType.Ports!.Shared.Port).Append(ModuleScanner.DefaultPort).Distinct().ToArray();
        var network = addresses.SelectMany(address => ports.Select(port =>
            new ScanEndpoint(address.ToString(), port, ModuleScanner.DefaultUnitId))).ToList();
        var endpoints = owner.ScanEndpoints(network);

        using var cancellation = new CancellationTokenSource();
        scanning = cancellation;
        IsScanning = true;
        Progress = 0;
        Total = endpoints.Count;
        notes.Clear();
        (StatusText, StatusTone) = ($"Поиск: {endpoints.Count} адресов…", Tone.Info);
        try
        {
            var found = await ModuleScanner.ScanAsync(endpoints, owner.AcceptedProfiles,
                new System.Progress<int>(done => Progress = done), cancellation.Token, owner.Connector);
            if (!cancellation.IsCancellationRequested)
            {
                (StatusText, StatusTone) = ("Профили найденных модулей — в облаке…", Tone.Info);
                found = await owner.CompleteFromCloudAsync(found, notes, cancellation.Token);
            }
            hits = found;
            Rebuild();
            var answered = Rows.Count(row => row.IsFound);
            (StatusText, StatusTone) = cancellation.IsCancellationRequested
                ? ($"Поиск остановлен. Ответили: {answered}.", Tone.Warning)
                : answered == 0
                    ? ($"Опрошено адресов: {endpoints.Count} — модули не ответили. Проверьте сеть и адреса.", Tone.Warning)
                    : ($"Опрошено адресов: {endpoints.Count}, ответили: {answered}.", Tone.Success);
        }
        finally
        {
            scanning = null;
            IsScanning = false;
        }
    }

    [RelayCommand]
    private void Cancel() => scanning?.Cancel();

    [RelayCommand]
    private void Close()
    {
        scanning?.Cancel();
        owner.CloseFinder();
    }

    private bool CanAssemble() => !IsScanning && owner.CanAssembleComplex && CheckedCount > 0;

    [RelayCommand(CanExecute = nameof(CanAssemble))]
    private Task AssembleAsync() => owner.AssembleAsync(Rows.Where(row => row.IsChecked).ToList());

    // Профиль модуля из облака по номеру с шильдика; поставленный профиль сразу пробуется опросом модуля.
    private async Task FetchAsync(FoundModuleViewModel row)
    {
        if (row.Ide is not { } ide || row.Endpoint is not { } endpoint) return;
        if (!ModuleIdentity.TryParseSerial(row.PlateSerial, out _))
        {
            row.FetchText = "Введите заводской номер с шильдика — только цифры.";
            return;
        }
        row.IsFetching = true;
        row.FetchText = "Профиль — в облаке…";
        try
        {
            var outcome = await owner.CloudProfileAsync(ide, row.PlateSerial.Trim());
            if (outcome is null) return;
            row.FetchText = outcome.Text;
            if (!outcome.Installed) return;
            notes[endpoint.Text] = (outcome.Text, outcome.Tone);
            var again = await owner.ReprobeAsync(endpoint, CancellationToken.None);
            hits = hits.Select(hit => hit.Endpoint == endpoint ? again : hit).ToList();
            Rebuild();
        }
        finally { row.IsFetching = false; }
    }

    private void Rebuild()
    {
        foreach (var row in Rows) row.PropertyChanged -= OnRowChanged;
        var rebuilt = owner.FoundRows(hits, notes);
        foreach (var row in rebuilt)
        {
            row.Fetch = FetchAsync;
            row.PropertyChanged += OnRowChanged;
        }
        Rows = rebuilt;
    }

    private void OnRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FoundModuleViewModel.IsChecked)) return;
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(CheckedText));
        AssembleCommand.NotifyCanExecuteChanged();
    }

    partial void OnRowsChanged(IReadOnlyList<FoundModuleViewModel> value)
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(CheckedText));
        AssembleCommand.NotifyCanExecuteChanged();
    }
}
