/*
 * Drives a five-tab wizard that collects what is needed to start a trial of a genset, DC source,
 * aerodrome source or battery: the load group, the unit passport, the program and its optional
 * items, the norm set, the equipment and people, and the ambient and battery conditions. Selection
 * handlers cascade into each other. A change of object kind refills the programs, a program change
 * refills the norm sets, options and steps, and a norm change rebuilds the steps; the reloading
 * and loadingPassport flags hold these cascades back while lists are refilled or a passport is
 * loaded. PageProblems feeds the tab marks and per-tab issues through RefreshMarks. BuildRequest
 * turns the form into a TrialRequest, which Check validates through the service and StartAsync
 * re-checks, confirms and starts. Many edits reset IsChecked, so a start always re-runs the check
 * first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Presentation;
using MivoNia.Presentation.Trials;
using MivoNia.Runtime.Control;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Journal;
using MivoNia.Runtime.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Запуск испытания установки, источника или батареи — мастер из пяти вкладок: группа и установка, программа и нормы,
/// оборудование и люди, условия, проверка и запуск.
/// </summary>
public sealed partial class TrialLaunchViewModel : ObservableObject
{
    /// <summary>
    /// The hub supplies runtime groups, dialogs, the journal and the running state; the service
    /// supplies programs, the directory, settings and protocol numbers.
    /// </summary>
    private readonly TrialHub hub;
    private readonly TrialService service;
    /// <summary>
    /// Not readonly: Reload re-reads service.Programs, and every program or norm lookup in this
    /// class goes through this field.
    /// </summary>
    private TrialProgramsDocument programs;

    /// <summary>
    /// Id of the first Units entry, which loads an empty passport; every other unit entry uses its
    /// decimal index into directory.Units as its Id.
    /// </summary>
    private const string NewUnit = "new";
    /// <summary>
    /// Used both to build the protocol-gap notices and to recognise them in Check, which adds the
    /// gaps as one combined line instead.
    /// </summary>
    private const string ProtocolGapsPrefix = "Для протокола не хватает: ";
    /// <summary>
    /// True while lists are refilled; the selection-change handlers return early so they don't run
    /// against half-filled collections, and the caller refreshes afterwards.
    /// </summary>
    private bool reloading;
    /// <summary>
    /// Only the first Reload seeds the dependent state by running the unit, program and group
    /// handlers; later reloads refresh only what changed.
    /// </summary>
    private bool initialized;

    public PassportEditorViewModel Passport { get; }
    /// <summary>
    /// Its object kind follows the passport kind, and its abnormal-envelope text follows the
    /// selected norm set.
    /// </summary>
    public InterruptionEditor Interruption { get; } = new();

    public ObservableCollection<TrialOption> Groups { get; } = new();
    public ObservableCollection<TrialOption> Units { get; } = new();
    public ObservableCollection<TrialOption> Programs { get; } = new();
    public ObservableCollection<TrialOption> NormSets { get; } = new();
    public ObservableCollection<TrialStepSummary> ProgramSteps { get; } = new();
    public ObservableCollection<ProgramOptionChoice> ProgramOptions { get; } = new();
    public ObservableCollection<EquipmentRow> Equipment { get; } = new();
    public ObservableCollection<TrialOption> DirectoryEquipment { get; } = new();
    public ObservableCollection<string> People { get; } = new();
    public ObservableCollection<string> Customers { get; } = new();
    public ObservableCollection<string> Places { get; } = new();
    public IReadOnlyList<string> TestKinds { get; } = new[]
    {
        "приёмо-сдаточные", "периодические", "типовые", "приёмочные", "квалификационные",
        "сертификационные", "контрольные", "исследовательские",
    };
    /// <summary>
    /// Filled only by Check; the last tab shows it, and RefreshMarks derives the last tab's mark
    /// from it.
    /// </summary>
    public ObservableCollection<TrialIssueLine> Issues { get; } = [];
    public StatusMessage Message { get; } = new();

    /// <summary>
    /// Indices 0–4 are the page numbers used by PageProblems, ProtocolGaps, leftPages and
    /// visitedUpTo.
    /// </summary>
    public IReadOnlyList<TrialLaunchPage> Pages { get; }

    public TrialLaunchViewModel(TrialHub hub)
    {
        this.hub = hub;
        service = hub.Service;
        programs = service.Programs;
        Pages =
        [
            new TrialLaunchPage(0, "1. Группа и установка"),
            new TrialLaunchPage(1, "2. Программа и нормы"),
            new TrialLaunchPage(2, "3. Оборудование и люди"),
            new TrialLaunchPage(3, "4. Условия"),
            new TrialLaunchPage(4, "5. Проверка и запуск"),
        ];
        Passport = new PassportEditorViewModel(programs.AllNormSets());
        // The first block runs even during reloads so that kind-dependent display properties stay
        // current; the actions after the guard react only to edits made by the user.
        Passport.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "SelectedObjectKind")
            {
                Interruption.SetKind(ObjectKind);
                OnPropertyChanged(nameof(IsBattery));
                OnPropertyChanged(nameof(ShowGensetConditions));
                OnPropertyChanged(nameof(FanSupplyHint));
            }
            if (e.PropertyName == "CellCount")
                OnPropertyChanged(nameof(CellVoltagesInfo));
            // While lists are refilled or a directory passport is being loaded, kind and voltage
            // changes must not re-pick programs and norms; OnSelectedUnitChanged calls
            // OnPassportKindChanged itself once loading ends.
            if (reloading || loadingPassport)
                return;
            if (e.PropertyName == "SelectedObjectKind")
                OnPassportKindChanged();
            else if (e.PropertyName == "SelectedAerodromeVoltage")
                OnAerodromeVoltageChanged();
            else if (e.PropertyName == "RatedVoltage")
                OnDcVoltageChanged();
        };
        // Each choice calls OnFanSupplySelected when picked; FanSupply reads whichever choice is
        // selected.
        FanSupplyOptions =
        [
            new FanSupplyChoice(Core.Trials.FanSupply.TestedSource, OnFanSupplySelected),
            new FanSupplyChoice(Core.Trials.FanSupply.SeparateNetwork, OnFanSupplySelected),
        ];
        // Restores the remembered supply from settings; with no setting, or one not among the
        // options, nothing is selected and page 0 reports an error.
        if (service.Settings.FanSupply is { } remembered
            && FanSupplyOptions.FirstOrDefault(choice => choice.Supply == remembered) is { } rememberedChoice)
            rememberedChoice.IsSelected = true;
        // IsBusy is computed from the hub, so the hub's IsRunning change is re-raised under that
        // name.
        hub.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsRunning")
                OnPropertyChanged(nameof(IsBusy));
        };
        // Because initialized is still false, this first Reload also runs the unit, program and
        // group handlers and fills in the default tester.
        Reload();
    }

    /// <summary>Чем питаются вентиляторы нагрузочного комплекса — испытатель решает на вкладке «Группа и установка».</summary>
    public IReadOnlyList<FanSupplyChoice> FanSupplyOptions { get; }
    /// <summary>
    /// Null while no choice is selected; BuildRequest and PageProblems both treat null as an error.
    /// </summary>
    public FanSupply? FanSupply
        => FanSupplyOptions.FirstOrDefault(choice => choice.IsSelected)?.Supply;

    /// <summary>
    /// A different supply changes the page-0 notice and may change the result of a check, so the
    /// check is reset and the marks are recomputed.
    /// </summary>
    private void OnFanSupplySelected()
    {
        IsChecked = false;
        RefreshMarks();
    }

    public bool HasProgramOptions => ProgramOptions.Count > 0;

    public bool IsBattery => Passport.IsBattery;

    public bool ShowGensetConditions => !Passport.IsDirectSource;

    /// <summary>
    /// Three cases in order: a battery, then a DC source, then any other kind, which gets the AC
    /// wording about idle modes being loaded by the fans.
    /// </summary>
    public string FanSupplyHint
        => Passport.IsBattery
            ? "От испытуемой батареи — ток вентиляторов входит в измеренный ток разряда и в отданную ёмкость."
            : Passport.IsDcSource
                ? "От испытуемого источника — ток вентиляторов входит в измеренный ток нагрузки."
                : "От испытуемого источника — мощность вентиляторов входит в измеренную нагрузку: на холостом ходу установка нагружена вентиляторами, в протоколе будет указана фактическая нагрузка таких режимов.";

    /// <summary>
    /// Index into Pages; the generated setter also raises the three navigation properties below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanGoBack), nameof(CanGoNext), nameof(IsLastPage))]
    private int selectedPage;

    /// <summary>Переход назад отключён на первой, а вперёд — на последней вкладке.</summary>
    public bool CanGoBack => SelectedPage > 0;
    public bool CanGoNext => SelectedPage < Pages.Count - 1;
    public bool IsLastPage => SelectedPage == Pages.Count - 1;

    /// <summary>
    /// Records the page being left, so that its fill-in errors are shown at full strength from now
    /// on; a HashSet ignores repeated visits.
    /// </summary>
    partial void OnSelectedPageChanging(int oldValue, int newValue)
    {
        leftPages.Add(oldValue);
    }

    /// <summary>
    /// visitedUpTo only grows, so pages the user has never reached keep no marks even after going
    /// back.
    /// </summary>
    partial void OnSelectedPageChanged(int value)
    {
        visitedUpTo = Math.Max(visitedUpTo, value);
        RefreshMarks();
    }

    [ObservableProperty]
    private TrialOption? selectedGroup;

    /// <summary>
    /// Ignored during reloads and for a group id the runtime no longer knows; Reload calls this
    /// handler explicitly when needed. For a new unit whose kind disagrees with the group's current
    /// type, the passport kind is switched to "DcSource" or "Genset", which through the passport
    /// handler re-picks programs and norms.
    /// </summary>
    partial void OnSelectedGroupChanged(TrialOption? value)
    {
        if (reloading || value is null || hub.Runtime.Groups.Find(value.Id) is not { } group)
            return;
        Compensate = group.Settings.CompensateLostSteps;
        if (SelectedUnit?.Id == NewUnit && group.Measurement.IsDirectCurrent != Passport.IsDirectSource)
            Passport.SelectedObjectKind = Passport.ObjectKinds.First(option => option.Id == (group.Measurement.IsDirectCurrent ? "DcSource" : "Genset"));
        ShowGroup(group);
        // Each port problem goes on its own line; an empty list leaves the text empty, meaning no
        // block.
        PortBlockText = string.Join(Environment.NewLine, TrialService.ControlPortProblems(group));
        IsChecked = false;
    }

    [ObservableProperty]
    private string groupInfo = string.Empty;

    /// <summary>
    /// ShowGroup picks one of these two texts by the group's measurement current type.
    /// </summary>
    private const string AlternatingGroupDescription =
        "Ступени этой группы создают нагрузку; её измерители записывают U, f и P испытания.";
    private const string DirectGroupDescription =
        "Ступени этой группы создают нагрузку; комплект Щ01П записывает U, I и P испытания.";

    [ObservableProperty]
    private string groupDescription = AlternatingGroupDescription;

    [ObservableProperty]
    private TrialOption? selectedUnit;

    /// <summary>
    /// "new" loads an empty passport; any other Id is parsed as a directory index, with
    /// NumberStyles.None rejecting signs and spaces, and an out-of-range index leaves the passport
    /// unchanged. loadingPassport keeps the passport's own change events from cascading, and one
    /// OnPassportKindChanged call follows instead.
    /// </summary>
    partial void OnSelectedUnitChanged(TrialOption? value)
    {
        if (reloading || value is null)
            return;
        var directory = service.Directory;
        loadingPassport = true;
        try
        {
            if (value.Id == NewUnit)
                Passport.LoadNew();
            else if (int.TryParse(value.Id, NumberStyles.None, CultureInfo.InvariantCulture, out int index) && index < directory.Units.Count)
                Passport.Load(directory.Units[index]);
        }
        finally
        {
            loadingPassport = false;
        }
        OnPassportKindChanged();
        // When the program stayed the same, the norm sets are not refilled, so the stored unit's
        // own norm set is selected here if the current program allows it.
        if (value.Id != NewUnit && Passport.SelectedNormSet?.Id is { Length: > 0 } norms
            && NormSets.FirstOrDefault(option => option.Id == norms) is { } match)
            SelectedNorms = match;
        IsChecked = false;
    }

    /// <summary>Порты управления без канала, без которых испытание группы не запустится; пусто — всё в порядке.</summary>
    [ObservableProperty]
    private string portBlockText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnavailable))]
    private string unavailableText = string.Empty;

    /// <summary>
    /// Non-empty text comes from Unavailable() during Reload.
    /// </summary>
    public bool IsUnavailable => UnavailableText.Length > 0;

    [ObservableProperty]
    private TrialOption? selectedProgram;

    /// <summary>
    /// During a reload Reload itself decides whether RefreshProgram or only the options and steps
    /// need refreshing.
    /// </summary>
    partial void OnSelectedProgramChanged(TrialOption? value)
    {
        if (!reloading)
            RefreshProgram();
    }

    /// <summary>Описание программы под списком: основание, приводы и cos φ — видны до старта.</summary>
    [ObservableProperty]
    private string programInfo = string.Empty;

    [ObservableProperty]
    private TrialOption? selectedNorms;

    /// <summary>
    /// Skipped during reloads. Otherwise it updates the norms description and the interruption
    /// editor's abnormal-envelope text, and rebuilds the steps because StepsFor depends on the norm
    /// set.
    /// </summary>
    partial void OnSelectedNormsChanged(TrialOption? value)
    {
        if (reloading)
            return;
        NormsInfo = value is not null && programs.FindNormSet(value.Id) is { } set ? DescribeNorms(set) : string.Empty;
        Interruption.AbnormalText = AbnormalText(value is null ? null : programs.FindNormSet(value.Id));
        RefreshSteps();
        IsChecked = false;
    }

    [ObservableProperty]
    private string normsInfo = string.Empty;

    /// <summary>Компенсировать ли потерянные ступени нагрузки; по умолчанию — из программы или из настроек группы.</summary>
    [ObservableProperty]
    private bool compensate = true;

    [ObservableProperty]
    private string testerName = string.Empty;

    [ObservableProperty]
    private string testerPosition = string.Empty;

    [ObservableProperty]
    private string representativeName = string.Empty;

    [ObservableProperty]
    private string representativePosition = string.Empty;

    [ObservableProperty]
    private string customer = string.Empty;

    [ObservableProperty]
    private string place = string.Empty;

    [ObservableProperty]
    private string protocolNumber = string.Empty;
    /// <summary>
    /// The number last obtained from the service. If ProtocolNumber is empty or still equals it,
    /// Reload replaces it with the next number; a number typed by hand differs from it and is kept.
    /// </summary>
    private string autoNumber = string.Empty;

    [ObservableProperty]
    private string notes = string.Empty;

    [ObservableProperty]
    private string testKind = string.Empty;

    [ObservableProperty]
    private string testPurpose = string.Empty;

    [ObservableProperty]
    private TrialOption? equipmentToAdd;

    [ObservableProperty]
    private EquipmentRow? selectedEquipment;

    [ObservableProperty]
    private string temperature = string.Empty;

    [ObservableProperty]
    private string pressure = string.Empty;

    [ObservableProperty]
    private string humidity = string.Empty;

    [ObservableProperty]
    private string coolant = string.Empty;

    [ObservableProperty]
    private string altitude = string.Empty;

    /// <summary>Подсказка возле полей условий — зависит от того, пересчитывает ли программа мощность к нормальным условиям.</summary>
    [ObservableProperty]
    private string conditionsHint = string.Empty;

    [ObservableProperty]
    private string summary = string.Empty;

    /// <summary>Любое изменение полей проверки сбрасывает её результат; «Проверить» выставляет истину.</summary>
    [ObservableProperty]
    private bool isChecked;

    /// <summary>Игнорируется в режиме испытания установки.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CellVoltagesInfo), nameof(CellVoltagesPreview), nameof(HasCellVoltagesPreview))]
    private string cellVoltagesBefore = string.Empty;

    /// <summary>
    /// A changed cell list changes the request, so an earlier check result no longer applies.
    /// </summary>
    partial void OnCellVoltagesBeforeChanged(string value)
    {
        IsChecked = false;
    }

    /// <summary>Напряжения элементов по номерам — под полем на вкладке.</summary>
    public IReadOnlyList<CellVoltageItem> CellVoltagesPreview
        => CellVoltageItems(CellVoltagesBefore);
    public bool HasCellVoltagesPreview => CellVoltagesPreview.Count > 0;

    public string CellVoltagesInfo
        => CellVoltageSummary(CellVoltagesBefore, Passport.CellCount);

    /// <summary>Введённые напряжения элементов с номерами; ниже конечного напряжения элемента — с предупреждением.</summary>
    internal static IReadOnlyList<CellVoltageItem> CellVoltageItems(string text, double? endCellV = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];
        List<double?> values;
        try
        {
            values = CellVoltages.Parse(text);
        }
        catch (FormatException)
        {
            return [];
        }
        int decimals = CellVoltages.Decimals(values);
        return CellVoltages.Numbered(values)
            .Select(item => new CellVoltageItem(
                $"№ {item.Item1}",
                TextFormat.Fixed(item.Item2, decimals),
                endCellV is { } end && item.Item2 < end - 1e-9 ? Tone.Warning : Tone.None))
            .ToList();
    }

    /// <summary>Сводка введённых напряжений элементов: сколько введено, наименьшее и наибольшее; пусто — подсказка по вводу.</summary>
    internal static string CellVoltageSummary(string text, string cellsText, string unit = "В")
    {
        if (string.IsNullOrWhiteSpace(text))
            return "Необязательно: столбец значений из Excel вставляется целиком, по одному элементу в строке; пустая строка — элемент не измерен; свой номер — перед значением («7: 2,05» или два столбца Excel: № и U), например только контрольные элементы.";
        List<double?> values;
        try
        {
            values = CellVoltages.Parse(text);
        }
        catch (FormatException exception)
        {
            return exception.Message;
        }
        var measured = values.Select((value, index) => (Value: value, Number: index + 1))
            .Where(item => item.Value.HasValue)
            .ToList();
        string of = !int.TryParse(cellsText.Trim(), out int cells) || cells <= 0 ? string.Empty : $" из {cells} элементов";
        if (measured.Count == 0)
            return "Значений нет" + of + ".";
        var lowest = measured.MinBy(item => item.Value!.Value);
        var highest = measured.MaxBy(item => item.Value!.Value);
        int decimals = CellVoltages.Decimals(values);
        return $"Введено {measured.Count}{of}: наименьшее {TextFormat.Fixed(lowest.Value!.Value, decimals)} {unit} (№ {lowest.Number}), "
            + $"наибольшее {TextFormat.Fixed(highest.Value!.Value, decimals)} {unit} (№ {highest.Number}).";
    }

    [ObservableProperty]
    private bool chargerDisconnected;

    /// <summary>
    /// Confirming or unconfirming the charger changes the request, so the check result is reset.
    /// </summary>
    partial void OnChargerDisconnectedChanged(bool value)
    {
        IsChecked = false;
    }

    /// <summary>Температура батареи перед испытанием, °C; нужна только батарее.</summary>
    [ObservableProperty]
    private string batteryTemperature = string.Empty;

    /// <summary>
    /// The temperature feeds the request, so any edit resets the check result.
    /// </summary>
    partial void OnBatteryTemperatureChanged(string value)
    {
        IsChecked = false;
    }

    /// <summary>Ошибки и замечания текущей вкладки.</summary>
    [ObservableProperty]
    private IReadOnlyList<TrialIssueLine> pageIssues = [];

    public bool IsBusy => hub.IsRunning;

    /// <summary>
    /// The first matching flag wins: aerodrome, then DC source, then battery; anything else counts
    /// as a genset. Program filtering and the interruption kind both depend on it.
    /// </summary>
    private TrialObjectKind ObjectKind
        => Passport.IsAerodrome ? TrialObjectKind.Aerodrome
            : Passport.IsDcSource ? TrialObjectKind.DcSource
            : Passport.IsBattery ? TrialObjectKind.Battery
            : TrialObjectKind.Genset;

    /// <summary>Вкладки, которые уже покидали: на них ошибки заполнения показываются в полную силу.</summary>
    private readonly HashSet<int> leftPages = new();

    /// <summary>Паспорт загружается из справочника — его изменения не пересобирают программы и нормы.</summary>
    private bool loadingPassport;

    /// <summary>Тип объекта сменился: программы пересобираются под него, нормы подбираются заново.</summary>
    private void OnPassportKindChanged()
    {
        string? keep = SelectedProgram?.Id;
        reloading = true;
        try
        {
            FillPrograms(keep);
        }
        finally
        {
            reloading = false;
        }
        if (SelectedProgram?.Id != keep)
            RefreshProgram();
        else
        {
            OnAerodromeVoltageChanged();
            OnDcVoltageChanged();
        }
        IsChecked = false;
    }

    /// <summary>Набор норм постоянного тока следует за номинальным напряжением источника.</summary>
    private void OnDcVoltageChanged()
    {
        if (!Passport.IsDcSource || SelectedNorms?.Id is not ("gost-r-54073-27" or "dc-none"))
            return;
        string id = DcNormsFor(Passport.RatedVoltage);
        if (id != SelectedNorms!.Id && NormSets.FirstOrDefault(option => option.Id == id) is { } match)
            SelectedNorms = match;
        IsChecked = false;
    }

    /// <summary>Набор норм аэродромного источника следует за его фазным напряжением.</summary>
    private void OnAerodromeVoltageChanged()
    {
        if (SelectedNorms?.Id is not ("gost-r-54073-115" or "gost-r-54073-230") || !Passport.IsAerodrome)
            return;
        string id = BuiltInNorms.AerodromeIdFor(Passport.AerodromePhaseVoltageV);
        if (id != SelectedNorms!.Id && NormSets.FirstOrDefault(option => option.Id == id) is { } match)
            SelectedNorms = match;
        IsChecked = false;
    }

    /// <summary>Обновляет пометки вкладок, блокировку портов управления и список ошибок текущей вкладки.</summary>
    public void RefreshMarks()
    {
        GroupController? group = SelectedGroup is null ? null : hub.Runtime.Groups.Find(SelectedGroup.Id);
        IReadOnlyList<string> ports = group is null ? [] : TrialService.ControlPortProblems(group);
        PortBlockText = string.Join(Environment.NewLine, ports);
        // Снять нагрузку группы предлагается, только когда управление её модулями уже захвачено.
        bool canRemoveLoad = !CanTakeControl;
        var pageProblems = PageProblems();
        int lastPage = Pages.Count - 1;
        // Вкладка, которую ещё не покидали, показывает ошибки заполнения приглушённо.
        bool fresh = !leftPages.Contains(SelectedPage);
        foreach (var page in Pages)
        {
            // The last page is cleared while Issues is empty, that is before Check has run or
            // right after a start cleared it.
            if (page.Index > visitedUpTo || (page.Index == lastPage && Issues.Count == 0) || (fresh && page.Index == SelectedPage))
                page.Clear();
            else if (page.Index == lastPage)
                page.Set(Issues.Where(issue => issue.Tone != Tone.Success).Select(issue => (issue.Text, issue.Tone == Tone.Danger)).ToArray());
            else
                page.Set(pageProblems.Where(problem => problem.Page == page.Index)
                    .Select(problem => (problem.Text, problem.Error)).ToArray());
        }

        // Ошибки портов показывает PortBlockText, в список вкладки они не попадают.
        PageIssues = SelectedPage == lastPage
            ? []
            : pageProblems.Where(problem => problem.Page == SelectedPage && !ports.Contains(problem.Text))
                .Select(problem => new TrialIssueLine(problem.Text,
                    !problem.Error ? Tone.Warning
                        : fresh && Fresh(problem.Text) ? Tone.Neutral : Tone.Danger)
                {
                    ActionText = canRemoveLoad && problem.Text.StartsWith("Перед испытанием снимите нагрузку группы", StringComparison.Ordinal)
                        ? "Снять нагрузку группы" : null,
                    Action = canRemoveLoad && problem.Text.StartsWith("Перед испытанием снимите нагрузку группы", StringComparison.Ordinal)
                        ? RemoveGroupLoadCommand : null,
                })
                .ToArray();
        // CanTakeControl is computed without a backing field, so its change is raised here, at the
        // common refresh point.
        OnPropertyChanged(nameof(CanTakeControl));
    }

    /// <summary>Есть ли в выбранной группе модули, управление которыми не захвачено.</summary>
    public bool CanTakeControl =>
        SelectedGroup is not null
        && hub.Runtime.Groups.Find(SelectedGroup.Id) is { } group
        && group.Members.Any(member => member.Device.State.IsObserver);

    /// <summary>Захватывает управление всеми модулями группы, которые находятся в режиме наблюдения.</summary>
    [RelayCommand]
    private void TakeControl()
    {
        if (SelectedGroup is null || hub.Runtime.Groups.Find(SelectedGroup.Id) is not { } group)
            return;
        foreach (var device in group.Members.Select(member => member.Device).Distinct().Where(device => device.State.IsObserver))
        {
            hub.Runtime.Journal.Add(JournalLevel.Info, device.Device.Name, "Оператор: взять управление.",
                SourceRef.Device(device.Device.Id).ToString());
            device.TakeControl();
        }
    }

    [RelayCommand]
    private async Task RemoveGroupLoadAsync()
    {
        if (SelectedGroup is null || hub.Runtime.Groups.Find(SelectedGroup.Id) is not { } group || group.State is { InstalledW: <= 0, InstalledVar: 0 })
            return;
        if (!await hub.Dialogs.ConfirmAsync("Снять нагрузку группы",
            $"Группа «{group.Name}»: сейчас включено {TrialText.Number(group.State.InstalledW / 1000d, 1)} кВт. Снять всю нагрузку (уставка 0)?",
            "Снять нагрузку", true))
            return;
        try
        {
            await group.UnloadAsync();
            Message.Show("Уставка 0 передана — нагрузка снимается.", Tone.Success, 10);
        }
        catch (Exception exception)
        {
            Message.Show("Нагрузка не снята: " + exception.Message, Tone.Danger, 15);
        }
        RefreshMarks();
    }

    /// <summary>Почему испытание недоступно: нет групп или в каждой группе есть модуль без порта управления; пусто — доступно.</summary>
    private string Unavailable()
    {
        var groups = hub.Runtime.Groups.Groups.ToArray();
        if (groups.Length == 0)
            return "Нет групп нагрузки. Испытание проводится на группе модулей (источник постоянного тока и батарея — на группе с комплектами Щ01П); группы собираются в «Настройки → Группы и профили».";
        var portless = groups.Select(group => group.Members
            .Select(member => member.Device).Distinct().Where(device => device.Device.Type.Ports is null).ToArray()).ToArray();
        if (portless.Any(devices => devices.Length == 0))
            return string.Empty;
        var names = portless.SelectMany(devices => devices).Distinct().Select(device => "«" + device.Device.DisplayName + "»").ToArray();
        return $"Испытания проводятся только через порт управления модуля, а у прошивки {(names.Length == 1 ? "модуля" : "модулей")} {string.Join(", ", names)} его нет. Требуется доработка ПО ПЛК — обратитесь к производителю.";
    }

    /// <summary>Вопросы готовности по вкладкам: вкладка — текст — ошибка это или замечание.</summary>
    private List<(int Page, string Text, bool Error)> PageProblems()
    {
        var problems = new List<(int, string, bool)>();
        {
            if (SelectedGroup is null || hub.Runtime.Groups.Find(SelectedGroup.Id) is not { } group)
                problems.Add((0, "Выберите группу.", true));
            else
            {
                var capabilities = TrialService.Capabilities(group);
                // Пока в группе есть модули под наблюдением, блокировку управления не повторяем: управление забирается отдельно.
                bool controlled = group.Members.Any(member => member.Device.State.IsObserver);
                foreach (string problem in TrialPreflight.GroupProblems(capabilities, ObjectKind).Where(problem => !controlled || problem != capabilities.ControlBlocked))
                    problems.Add((0, problem, true));
                problems.AddRange(TrialService.GroupIssues(group).Select(issue => (0, issue.Text, issue.Error)));
            }
            if (FanSupply is null)
                problems.Add((0, "Укажите, откуда питаются вентиляторы нагрузочного комплекса.", true));
            else if (FanSupply == Core.Trials.FanSupply.TestedSource)
                // Замечание, не ошибка: мощность вентиляторов входит в измеренную нагрузку.
                problems.Add((0, "Вентиляторы нагрузочного комплекса питаются от испытуемого источника: их мощность входит в измеренную нагрузку — на холостом ходу установка нагружена вентиляторами, переходы «→ 0 %» — не до нуля. В протоколе будет указана фактическая нагрузка таких режимов.", false));

            Core.Trials.GensetPassport passport = Passport.ToPassport(out List<string> passportProblems);
            problems.AddRange(passportProblems.Select(text => (0, "Паспорт: " + text, true)));
            // Passport-versus-group checks need a valid passport, so they are added only when the
            // passport produced no problems of its own.
            if (passportProblems.Count == 0 && SelectedGroup is not null && hub.Runtime.Groups.Find(SelectedGroup.Id) is { } checkedGroup)
                problems.AddRange(TrialService.PassportProblems(passport, checkedGroup).Select(issue => (0, issue.Text, issue.Error)));

            if (SelectedProgram is null)
                problems.Add((1, "Выберите программу.", true));
            if (SelectedNorms is null)
                problems.Add((1, "Выберите набор норм.", true));
            var interruption = new List<string>();
            // Only the problems appended by ToInterruption matter here; the returned interruption
            // settings are discarded.
            Interruption.ToInterruption(interruption, Compensate);
            problems.AddRange(interruption.Select(text => (1, text, true)));

            foreach (var row in Equipment.Where(row => string.IsNullOrWhiteSpace(row.Name)))
                problems.Add((2, "Средство измерений без наименования — заполните или удалите строку.", true));
            foreach (var row in Equipment.Where(row => row.HasDateError))
                problems.Add((2, $"«{row.Name}»: дата «{row.ValidUntil}» — введите в виде дд.мм.гггг.", true));
            foreach (string problem in Equipment.SelectMany(row => row.ErrorProblems))
                problems.Add((2, problem + ".", true));
            foreach (var row in Equipment.Where(row => row.ValidityText.Length > 0 && !string.IsNullOrWhiteSpace(row.Name)))
                problems.Add((2, $"«{row.Name}»: {row.ValidityText}.", false));
            if (Equipment.Count == 0)
                problems.Add((2, "Средства измерений не указаны — в протоколе этот раздел будет пустым.", false));

            var conditionProblems = new List<string>();
            var conditions = Conditions(conditionProblems);
            problems.AddRange(conditionProblems.Select(text => (3, text, true)));

            // Battery inputs are checked on page 3. The battery temperature is required only when
            // the selected program has at least one discharge step.
            if (Passport.IsBattery)
            {
                var batteryProblems = new List<string>();
                BatteryInputs(batteryProblems);
                problems.AddRange(batteryProblems.Select(text => (3, text, true)));
                if (!ChargerDisconnected)
                    problems.Add((3, "Подтвердите, что зарядное устройство отключено от батареи: иначе оно подзаряжает её во время разряда и ёмкость получается завышенной.", true));
                if (string.IsNullOrWhiteSpace(BatteryTemperature) && SelectedProgram is not null
                    && programs.FindProgram(SelectedProgram.Id) is { } batteryProgram
                    && batteryProgram.Steps.Any(step => step.Checks.HasFlag(StepChecks.Discharge)))
                    problems.Add((3, TrialPreflight.MissingBatteryTemperature(Passport.BatteryRules()), true));
            }

            // Программа с пересчётом к нормальным условиям без введённых условий — замечание.
            if (conditions is null && conditionProblems.Count == 0 && SelectedProgram is not null)
            {
                var stepCheck = programs.FindProgram(SelectedProgram.Id);
                if (stepCheck is not null && stepCheck.Steps.Any(step => step.Checks.HasFlag(StepChecks.PowerCorrection) || step.LevelUnit == LevelUnit.RatedCorrected))
                    problems.Add((3, "Программа пересчитывает мощность к нормальным условиям — введите условия.", false));
            }

            // All gaps of one page are merged into a single prefixed notice, so the tab shows one
            // line instead of one per field.
            foreach (var gap in ProtocolGaps(conditions is not null).GroupBy(gap => gap.Page))
                problems.Add((gap.Key, ProtocolGapsPrefix + string.Join("; ", gap.Select(gap => gap.Text)) + ".", false));
            return problems;
        }
    }

    /// <summary>Сведения для протокола, которых не хватает: вкладка, где их вводят, и их название.</summary>
    internal List<(int Page, string Text)> ProtocolGaps(bool conditionsEntered)
    {
        var gaps = new List<(int, string)>();
        if (string.IsNullOrWhiteSpace(Passport.SerialNumber))
            gaps.Add((0, Passport.IsBattery ? "заводской № батареи" : "заводской № установки"));
        if (string.IsNullOrWhiteSpace(Customer))
            gaps.Add((2, "заказчик"));
        if (string.IsNullOrWhiteSpace(Place))
            gaps.Add((2, "место испытаний"));
        if (string.IsNullOrWhiteSpace(RepresentativeName))
            gaps.Add((2, "представитель заказчика"));
        if (string.IsNullOrWhiteSpace(TesterName))
            gaps.Add((2, "испытатель"));
        if (string.IsNullOrWhiteSpace(TestKind))
            gaps.Add((2, "вид испытаний"));
        if (string.IsNullOrWhiteSpace(TestPurpose))
            gaps.Add((2, "цель испытаний"));
        foreach (var row in Equipment.Where(row => !string.IsNullOrWhiteSpace(row.Name)))
        {
            var missed = new List<string>();
            if (string.IsNullOrWhiteSpace(row.SerialNumber))
                missed.Add("заводской №");
            if (string.IsNullOrWhiteSpace(row.AccuracyClass) && row.Kind.Id != "LoadBank")
                // у нагрузочного устройства класса точности нет
                missed.Add("класс точности");
            if (string.IsNullOrWhiteSpace(row.Certificate))
                missed.Add(row.Kind.Id == "LoadBank" ? "аттестат" : "свидетельство о поверке");
            if (string.IsNullOrWhiteSpace(row.ValidUntil))
                missed.Add("срок действия");
            if (missed.Count > 0)
                gaps.Add((2, "у «" + row.Name.Trim() + "» — " + string.Join(", ", missed)));
        }
        if (!conditionsEntered)
            gaps.Add((3, "условия окружающей среды"));
        return gaps;
    }

    /// <summary>Ошибки заполнения, которые на ещё не покинутой вкладке показываются приглушённо.</summary>
    internal static bool Fresh(string text)
        => text.StartsWith("Паспорт:", StringComparison.Ordinal)
            || text.StartsWith("Выберите", StringComparison.Ordinal)
            || text == "Укажите, откуда питаются вентиляторы нагрузочного комплекса."
            || text.StartsWith("Прерывание:", StringComparison.Ordinal);

    /// <summary>Самая дальняя вкладка, на которую переходили.</summary>
    private int visitedUpTo;

    [RelayCommand]
    private void Next()
    {
        if (CanGoNext)
            SelectedPage++;
        // На последней вкладке проверка запускается сама.
        if (IsLastPage)
            Check();
    }

    [RelayCommand]
    private void Back()
    {
        if (CanGoBack)
            SelectedPage--;
    }

    /// <summary>
    /// Перезаполняет списки групп, установок, программ, норм и справочника, сохраняя введённое; номер протокола
    /// обновляется, если его не меняли вручную.
    /// </summary>
    public void Reload(string? groupId = null)
    {
        programs = service.Programs;
        var directory = service.Directory;
        UnavailableText = Unavailable();
        // Введённые имена сохраняются: перезаполнение списков может их сбросить.
        string name = TesterName, rep = RepresentativeName, customer = Customer, place = Place;
        string? keptProgram = SelectedProgram?.Id;
        reloading = true;
        try
        {
            // Исчезнувшая группа заменяется первой из списка.
            string? selectedGroupId = groupId ?? SelectedGroup?.Id;
            Groups.Clear();
            foreach (var group in hub.Runtime.Groups.Groups)
                Groups.Add(new TrialOption(group.Id, group.Measurement.IsDirectCurrent ? group.Name + " (постоянный ток)" : group.Name));
            SelectedGroup = Groups.FirstOrDefault(option => option.Id == selectedGroupId) ?? Groups.FirstOrDefault();

            string? keptUnit = SelectedUnit?.Id;
            Units.Clear();
            Units.Add(new TrialOption(NewUnit, "— новая установка —"));
            for (int index = 0; index < directory.Units.Count; index++)
            {
                Core.Trials.GensetPassport unit = directory.Units[index];
                Units.Add(new TrialOption(index.ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(unit.SerialNumber) ? unit.Name : unit.Name + " № " + unit.SerialNumber));
            }
            // Units always holds the "new unit" entry at index 0, so the fallback never fails.
            SelectedUnit = Units.FirstOrDefault(option => option.Id == keptUnit) ?? Units[0];

            string? keptNorms = SelectedNorms?.Id;
            FillPrograms(SelectedProgram?.Id);
            FillNormSets(keptNorms);

            DirectoryEquipment.Clear();
            for (int index = 0; index < directory.Equipment.Count; index++)
            {
                var item = directory.Equipment[index];
                DirectoryEquipment.Add(new TrialOption(index.ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(item.SerialNumber) ? item.Name : item.Name + " № " + item.SerialNumber));
            }
            Replace(People, directory.People.Select(person => person.Name));
            Replace(Customers, directory.Customers);
            Replace(Places, directory.Places);
        }
        finally
        {
            reloading = false;
        }
        TesterName = name;
        RepresentativeName = rep;
        Customer = customer;
        Place = place;
        // The first run seeds everything: the unit's passport, the program's interruption, options
        // and steps, and the group's settings. The saved tester is filled in only when the name
        // field is still empty.
        if (!initialized)
        {
            initialized = true;
            if (SelectedUnit is { } first)
                OnSelectedUnitChanged(first);
            RefreshProgram();
            OnSelectedGroupChanged(SelectedGroup);
            // Последний испытатель — по умолчанию, только когда поле пусто.
            if (service.Settings.Tester is { } tester && string.IsNullOrWhiteSpace(TesterName))
            {
                TesterName = tester.Name;
                TesterPosition = tester.Position ?? string.Empty;
            }
        }
        else
        {
            // Later reloads re-run the group handler only when a group was asked for, and a full
            // program refresh only when the selected program changed.
            if (groupId is not null)
                OnSelectedGroupChanged(SelectedGroup);
            if (SelectedProgram?.Id != keptProgram)
                RefreshProgram();
            else
            {
                RefreshOptions(SelectedProgram is null ? null : programs.FindProgram(SelectedProgram.Id));
                RefreshSteps();
            }
        }
        if (SelectedGroup is not null && hub.Runtime.Groups.Find(SelectedGroup.Id) is { } selected)
            ShowGroup(selected);
        // A new number is requested on every reload, and autoNumber always follows it, so an
        // untouched field keeps advancing.
        string number = service.NextProtocolNumber();
        if (string.IsNullOrWhiteSpace(ProtocolNumber) || ProtocolNumber == autoNumber)
            ProtocolNumber = number;
        autoNumber = number;
        RefreshConditionsHint();
    }

    /// <summary>Выбирает группу и открывает первую вкладку.</summary>
    public void SelectGroup(string? groupId)
    {
        if (groupId is not null && Groups.FirstOrDefault(option => option.Id == groupId) is { } option)
            SelectedGroup = option;
        SelectedPage = 0;
    }

    [RelayCommand]
    private void AddEquipment()
    {
        var directory = service.Directory;
        if (EquipmentToAdd is not null && int.TryParse(EquipmentToAdd.Id, NumberStyles.None, CultureInfo.InvariantCulture, out int index)
            && index < directory.Equipment.Count)
            Equipment.Add(EquipmentRow.From(directory.Equipment[index]));
        else
            Equipment.Add(new EquipmentRow());
    }

    /// <summary>Все измерители группы как средства измерений. Уже перенесённый прибор повторно не добавляется — ключ модуля и измерителя.</summary>
    [RelayCommand]
    private void AddGroupMeters()
    {
        if (SelectedGroup is null || hub.Runtime.Groups.Find(SelectedGroup.Id) is not { } group)
            return;
        var directory = service.Directory;
        foreach (MeterSource source in group.Measurement.Meters)
        {
            string key = source.Device.Device.Id + "/" + source.Meter.Id;
            if (Equipment.Any(row => row.MeterId == key))
                continue;
            // Занесённый в справочник прибор переносится со сведениями из справочника.
            var stored = directory.Equipment.FirstOrDefault(item => item.MeterId == key);
            Equipment.Add(stored is null ? new EquipmentRow { Name = InstrumentName(source.Meter.Type.Name), MeterId = key } : EquipmentRow.From(stored));
        }
    }

    /// <summary>Название прибора без пометки в скобках со словом «STRUCT».</summary>
    internal static string InstrumentName(string typeName)
    {
        string trimmed = System.Text.RegularExpressions.Regex.Replace(typeName, @"\s*\([^)]*STRUCT[^)]*\)", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        return trimmed.Length > 0 ? trimmed : typeName.Trim();
    }

    [RelayCommand]
    private void RemoveEquipment(EquipmentRow? row)
    {
        if ((row ?? SelectedEquipment) is { } target)
            Equipment.Remove(target);
    }

    /// <summary>Проверка без запуска: ошибки, замечания и сводка запроса.</summary>
    [RelayCommand]
    private void Check()
    {
        Issues.Clear();
        var request = BuildRequest(out var problems);
        foreach (var text in problems)
            Issues.Add(new TrialIssueLine(text, Tone.Danger));
        if (request is null)
        {
            IsChecked = false;
            RefreshMarks();
            return;
        }
        var result = service.Check(request);
        foreach (var issue in result.Issues)
            Issues.Add(new TrialIssueLine(issue.Text, issue.Error ? Tone.Danger : Tone.Warning));
        // Gap notices are left out here because the full list, across all pages, is added as one
        // line below.
        foreach (var (_, text, error) in PageProblems().Where(problem => !problem.Error && !problem.Text.StartsWith(ProtocolGapsPrefix, StringComparison.Ordinal)))
            if (Issues.All(issue => issue.Text != text))
                Issues.Add(new TrialIssueLine(text, Tone.Warning));
        // The conditions' own problems are discarded here; only whether any conditions were
        // entered matters for the gaps.
        List<(int Page, string Text)>? gaps = ProtocolGaps(Conditions(new()) is not null);
        if (gaps is not null && gaps.Count > 0)
            Issues.Add(new TrialIssueLine(ProtocolGapsPrefix + string.Join("; ", gaps.Select(gap => gap.Text)) + ".", Tone.Warning));
        if (!service.Settings.HasRequisites)
            Issues.Add(new TrialIssueLine("Реквизиты организации для протокола не заполнены — Испытания → Библиотека → Организация.", Tone.Warning));
        IsChecked = result.CanStart;
        if (result.CanStart)
            Issues.Insert(0, new TrialIssueLine($"Проверка пройдена: шагов {result.Plan.Count}, запуск возможен.", Tone.Success));
        Summary = DescribeRequest(request, result);
        RefreshMarks();
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        Check();
        if (!IsChecked)
        {
            SelectedPage = Pages.Count - 1;
            Message.Show("Запуск невозможен — см. ошибки проверки.", Tone.Danger, 10);
            return;
        }
        var request = BuildRequest(out _)!;
        var preflight = service.Check(request);
        if (!await hub.Dialogs.ConfirmAsync("Начать испытание", StartText(request, preflight.Plan), "Начать испытание", false))
            return;
        try
        {
            service.Start(request);
            Message.Show("Испытание начато.", Tone.Success, 10);
            Issues.Clear();
            IsChecked = false;
            hub.OpenProgress();
            // After a successful start the form is reloaded, which also advances an untouched
            // protocol number.
            Reload();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Message.Show("Испытание не начато: " + exception.Message, Tone.Danger, 20);
        }
    }

    /// <summary>Текст подтверждения запуска: объект, программа, нормы, группа и первые шаги.</summary>
    internal string StartText(TrialRequest request, IReadOnlyList<PlannedStep> plan)
    {
        string groupTitle = Groups.FirstOrDefault(option => option.Id == request.GroupId)?.Title ?? request.GroupId;
        var passport = request.Passport;
        var name = string.IsNullOrWhiteSpace(passport.SerialNumber) ? "«" + passport.Name + "» (заводской № не указан)" : "«" + passport.Name + "» № " + passport.SerialNumber;
        string text = $"{UnitWord(passport)} {name}, {RatingText(passport)}."
            + $"\nПрограмма «{request.Program.Name}», нормы «{request.Norms.Name}», группа «{groupTitle}».";
        if (passport.IsBattery)
        {
            for (int index = 0; index < plan.Count; index++)
            {
                if (BatteryLoad.ForStep(passport, plan[index].Step, plan[index].Step.Level) is not { } target)
                    continue;
                text += $"\nШаг {index + 1} из {plan.Count} — «{plan[index].Step.Caption}»: "
                    + (plan[index].Step.Checks.HasFlag(StepChecks.Autonomy) ? target.Text + " в течение " + TrialText.Number((passport.AutonomyMinutes ?? 0), 1) + " мин"
                        : target.Text + " до конечного напряжения " + TrialText.Number(passport.EndVoltageV, 2) + " В") + ".";
            }
            return text + "\nЗарядное устройство отключено от батареи (подтверждено).\n\nНа время испытания ручное управление нагрузкой группы, режим АВТО и аппараты её вводов заблокированы.";
        }
        var chosen = request.Program.Options.Where(option => option.Enabled).Select(option => option.Caption).ToArray();
        if (chosen is { Length: > 0 })
            text += "\nПо выбору: " + string.Join("; ", chosen) + ".";
        if (plan.Count > 0)
            text += $"\nШаг 1 из {plan.Count} — «{plan[0].Step.Caption}»: {FirstStep(plan[0], passport)}.";
        // FirstOrDefault on the tuple yields a default tuple with a null step when no step has
        // waypoints; the pattern rejects that case.
        if (plan.Count > 0 && plan[0].Waypoints.Count == 0 && plan.Select((step, index) => (step, Index: index + 1)).FirstOrDefault(item => item.step.Waypoints.Count > 0) is { step: not null } first)
            text += $"\nПервое изменение нагрузки — шаг {first.Index} «{first.step.Step.Caption}»: {FirstStep(first.step, passport)}.";
        return text + "\n\nНа время испытания ручное управление нагрузкой группы, режим АВТО и аппараты её вводов заблокированы.";

        // Нагрузка шага: кВт, а у источника постоянного тока — ток, А.
        string FirstStep(PlannedStep step, Core.Trials.GensetPassport passport)
        {
            string Amount(double percent) => TrialText.Number(passport.IsDcSource
                ? DcLoad.LevelCurrentA(passport, percent)
                : passport.RatedPowerKw * percent / 100, 1);
            string unit = passport.IsDcSource ? "А" : "кВт";
            if (step.Waypoints.Count == 0)
                return Amount(step.FromPercent) + " " + unit + ", без изменения нагрузки";
            string rest = string.Join(" → ", step.Waypoints.Select(Amount));
            return step.Waypoints.Count == 1
                ? $"{Amount(step.FromPercent)} → {rest} {unit} скачком"
                : $"{Amount(step.FromPercent)} → {rest} {unit} ступенями";
        }
    }

    /// <summary>Собирает запрос; проблемы этого шага — пустые поля, формат чисел.</summary>
    public TrialRequest? BuildRequest(out List<string> problems)
    {
        problems = [];
        if (SelectedGroup is null)
            problems.Add("Выберите группу.");
        if (FanSupply is null)
            problems.Add("Укажите, откуда питаются вентиляторы нагрузочного комплекса.");
        if (SelectedProgram is null || programs.FindProgram(SelectedProgram.Id) is not { } program)
        {
            problems.Add("Выберите программу.");
            return null;
        }
        if (SelectedNorms is null || programs.FindNormSet(SelectedNorms.Id) is not { } norms)
        {
            problems.Add("Выберите набор норм.");
            return null;
        }

        var passport = Passport.ToPassport(out var passportProblems);
        problems.AddRange(passportProblems.Select(text => "Паспорт: " + text));

        var interruption = Interruption.ToInterruption(problems, Compensate);
        var conditions = Conditions(problems);
        double? temperature = null;
        List<double?>? cells = null;
        if (passport.IsBattery)
            (temperature, cells) = BatteryInputs(problems);

        foreach (var row in Equipment.Where(row => string.IsNullOrWhiteSpace(row.Name)))
            problems.Add("Средство измерений без наименования — заполните или удалите строку.");

        foreach (var row in Equipment.Where(row => row.HasDateError))
            problems.Add($"«{row.Name}»: дата «{row.ValidUntil}» — введите в виде дд.мм.гггг.");
        problems.AddRange(Equipment.SelectMany(row => row.ErrorProblems).Select(problem => problem + "."));

        if (problems.Count > 0 || SelectedGroup is null)
            return null;
        return new TrialRequest
        {
            ChargerDisconnected = passport.IsBattery && ChargerDisconnected,
            BatteryTemperatureC = temperature,
            CellVoltagesBefore = cells,
            GroupId = SelectedGroup.Id,
            Passport = passport,
            Program = WithChosenOptions(program),
            Norms = norms,
            Interruption = interruption,
            ConditionsStart = conditions,
            Equipment = Equipment.Select(row => row.ToEquipment()).ToList(),
            Tester = Person(TesterName, TesterPosition),
            CustomerRepresentative = Person(RepresentativeName, RepresentativePosition),
            Customer = UnitInfoEditor.Trim(Customer),
            Place = UnitInfoEditor.Trim(Place),
            Notes = UnitInfoEditor.Trim(Notes),
            TestKind = UnitInfoEditor.Trim(TestKind),
            TestPurpose = UnitInfoEditor.Trim(TestPurpose),
            FanSupply = FanSupply,
            ProtocolNumber = UnitInfoEditor.Trim(ProtocolNumber),
        };
    }

    /// <summary>Температура батареи и напряжения элементов перед испытанием; ошибки ввода добавляются в список.</summary>
    private (double? Temperature, List<double?>? Cells) BatteryInputs(List<string> problems)
    {
        double? temperature = null;
        if (!string.IsNullOrWhiteSpace(BatteryTemperature))
        {
            if (Fmt.TryParseNumber(BatteryTemperature, out double parsed) && double.IsFinite(parsed))
                temperature = parsed;
            else
                problems.Add("Температура батареи «" + BatteryTemperature.Trim() + "» — введите число, °C.");
        }
        List<double?>? cells = null;
        if (!string.IsNullOrWhiteSpace(CellVoltagesBefore))
        {
            try
            {
                var parsed = CellVoltages.Parse(CellVoltagesBefore);
                cells = CellVoltages.Any(parsed) ? parsed : null;
            }
            catch (FormatException exception)
            {
                problems.Add("Напряжения элементов: " + exception.Message);
            }
        }
        return (temperature, cells);
    }

    /// <summary>
    /// A blank name means no person at all; the position is trimmed separately.
    /// </summary>
    private static TrialPerson? Person(string name, string position)
        => string.IsNullOrWhiteSpace(name) ? null
            : new TrialPerson { Name = name.Trim(), Position = UnitInfoEditor.Trim(position) };

    /// <summary>Условия окружающей среды; все три основных поля пустые — условий нет.</summary>
    private AmbientConditions? Conditions(List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(Temperature) && string.IsNullOrWhiteSpace(Pressure) && string.IsNullOrWhiteSpace(Humidity))
            return null;
        if (!Fmt.TryParseNumber(Temperature, out double temperature) || !Fmt.TryParseNumber(Pressure, out double pressure) || !Fmt.TryParseNumber(Humidity, out double humidity))
        {
            problems.Add("Условия: введите температуру, °C, давление, кПа, и влажность, % (или оставьте все три пустыми).");
            return null;
        }
        var conditions = new AmbientConditions
        {
            TemperatureC = temperature,
            PressureKPa = pressure,
            HumidityPercent = humidity,
            CoolantTemperatureC = Fmt.TryParseNumber(Coolant, out double coolant) ? coolant : null,
            AltitudeM = Fmt.TryParseNumber(Altitude, out double altitude) ? altitude : null,
        };
        if (!conditions.IsValid)
            problems.Add("Условия вне допустимых пределов: температура −60…70 °C, давление 40…120 кПа, влажность 0…100 %.");
        return conditions;
    }

    /// <summary>
    /// Lists only the sets the program allows, and marks the custom ones. The selection falls back
    /// from the kept id to the preferred default, then to the first set. Without a program the list
    /// stays empty and the method returns before touching SelectedNorms.
    /// </summary>
    private void FillNormSets(string? keep)
    {
        NormSets.Clear();
        if (SelectedProgram is null || programs.FindProgram(SelectedProgram.Id) is not { } program)
            return;
        // Свои наборы помечаются.
        foreach (var set in programs.AllNormSets().Where(program.AllowsNormSet))
            NormSets.Add(new TrialOption(set.Id, set.BuiltIn ? set.Name : set.Name + " (свой)"));
        // Для аэродромного источника и источника постоянного тока набор по умолчанию подбирается по напряжению.
        string preferred = program.DefaultNormSet is "gost-r-54073-115" or "gost-r-54073-230" && Passport.IsAerodrome
            ? BuiltInNorms.AerodromeIdFor(Passport.AerodromePhaseVoltageV)
            : program.DefaultNormSet == "gost-r-54073-27" && Passport.IsDcSource
                ? DcNormsFor(Passport.RatedVoltage)
                : program.DefaultNormSet;
        SelectedNorms = NormSets.FirstOrDefault(option => option.Id == keep)
            ?? NormSets.FirstOrDefault(option => option.Id == preferred)
            ?? NormSets.FirstOrDefault();
    }

    /// <summary>«ГОСТ Р 54073-27» по номинальному напряжению; иначе — набор без норм.</summary>
    private static string DcNormsFor(string voltageText)
        => Fmt.TryParseNumber(voltageText, out double voltage)
            && BuiltInNorms.Find("gost-r-54073-27").SuitsDcVoltage(voltage)
            ? "gost-r-54073-27"
            : "dc-none";

    /// <summary>
    /// Only programs for the current object kind are listed; the kept id is reselected if present,
    /// otherwise the first program, or none for a kind with no programs.
    /// </summary>
    private void FillPrograms(string? keep)
    {
        Programs.Clear();
        foreach (var program in programs.AllPrograms().Where(program => program.ObjectKind == ObjectKind))
            Programs.Add(new TrialOption(program.Id, program.BuiltIn ? program.Name : program.Name + " (своя)"));
        SelectedProgram = Programs.FirstOrDefault(option => option.Id == keep)
            ?? Programs.FirstOrDefault();
    }

    /// <summary>
    /// The norm sets are refilled first, keeping the passport's own norm set if the program allows
    /// it. The program's saved compensation wins over the group setting. Options, steps and the
    /// conditions hint follow, because all three depend on the program.
    /// </summary>
    private void RefreshProgram()
    {
        ProgramInfo = string.Empty;
        FillNormSets(Passport.SelectedNormSet?.Id is { Length: > 0 } norms ? norms : null);
        if (SelectedProgram is null || programs.FindProgram(SelectedProgram.Id) is not { } program)
        {
            RefreshOptions(null);
            return;
        }
        Interruption.Load(program.Interruption);
        if (program.Interruption.Compensation is { } saved)
            Compensate = saved;
        else if (SelectedGroup is not null && hub.Runtime.Groups.Find(SelectedGroup.Id) is { } group)
            Compensate = group.Settings.CompensateLostSteps;
        // Only genset programs list drive types; other kinds name the object kind instead, and
        // direct-current kinds leave out cos φ.
        string drives = program.ObjectKind == TrialObjectKind.Genset ? "Приводы: " + DriveText(program.Drives) : $"Для {TrialObjectKinds.Plural(program.ObjectKind)}";
        ProgramInfo = $"{(program.BuiltIn ? "Готовая программа по ГОСТ (только чтение)" : "Своя программа")}. Основание: {(string.IsNullOrWhiteSpace(program.Basis) ? "—" : program.Basis)}. {drives}."
            + (TrialObjectKinds.IsDirectCurrent(program.ObjectKind) ? string.Empty : " cos φ: " + TrialProgramText.PowerFactor(program.PowerFactor) + ".");
        RefreshOptions(program);
        RefreshSteps();
        RefreshConditionsHint();
        IsChecked = false;
    }

    /// <summary>Пункты по выбору заново из выбранной программы: отмеченный пункт остаётся отмеченным, пока он тот же.</summary>
    private void RefreshOptions(TrialProgram? program)
    {
        var kept = ProgramOptions.Where(option => option.IsChecked).Select(option => option.Key).ToHashSet(StringComparer.Ordinal);
        ProgramOptions.Clear();
        foreach (var option in program?.Options ?? [])
            ProgramOptions.Add(new ProgramOptionChoice(option, OnOptionChanged) { IsChecked = kept.Contains(option.Key) });
        OnPropertyChanged(nameof(HasProgramOptions));
    }

    /// <summary>Состав испытания новый — прежний пересчёт шагов перестаёт быть верным; что проверено — тоже.</summary>
    private void OnOptionChanged()
    {
        RefreshSteps();
        IsChecked = false;
        RefreshMarks();
    }

    /// <summary>Программа с отмеченными пунктами по выбору.</summary>
    private TrialProgram WithChosenOptions(TrialProgram program)
        => program.WithOptions(ProgramOptions.Where(option => option.IsChecked).Select(option => option.Key));

    /// <summary>
    /// The steps shown are those of the program with its chosen options; when a norm set is found
    /// they are adjusted by StepsFor, otherwise the program's raw steps are listed.
    /// </summary>
    private void RefreshSteps()
    {
        ProgramSteps.Clear();
        if (SelectedProgram is null || programs.FindProgram(SelectedProgram.Id) is not { } program)
            return;
        var with = WithChosenOptions(program);
        var norms = SelectedNorms is null ? null : programs.FindNormSet(SelectedNorms.Id);
        var steps = norms is not null ? with.StepsFor(norms) : with.Steps;
        for (int index = 0; index < steps.Count; index++)
            ProgramSteps.Add(TrialStepSummary.From(index + 1, steps[index]));
    }

    /// <summary>
    /// A program counts as correcting when any step has the PowerCorrection check or a
    /// RatedCorrected level unit; PageProblems uses the same test for its notice.
    /// </summary>
    private void RefreshConditionsHint()
    {
        var program = SelectedProgram is null ? null : programs.FindProgram(SelectedProgram.Id);
        bool corrects = program is not null && program.Steps.Any(step => step.Checks.HasFlag(StepChecks.PowerCorrection) || step.LevelUnit == LevelUnit.RatedCorrected);
        ConditionsHint = corrects
            ? "Программа пересчитывает мощность к нормальным условиям: если в паспорте задан способ пересчёта, условия обязательны. Условия в конце прогона вводятся в «Ходе испытания»."
            : "Условия необязательны: войдут в протокол, если введены. Каждый раз — пустые.";
    }

    private void ShowGroup(GroupController group)
    {
        GroupInfo = DescribeGroup(group);
        GroupDescription = group.Measurement.IsDirectCurrent ? DirectGroupDescription : AlternatingGroupDescription;
    }

    /// <summary>
    /// Builds the multi-line group description: rating, available power, DC step voltage and
    /// maximum current, reactive limits, meters, and the reasons a start is impossible. Installed
    /// load is reported here as text; the blocking error for it comes from the group issues.
    /// </summary>
    private string DescribeGroup(GroupController group)
    {
        var capabilities = TrialService.Capabilities(group);
        var lines = new List<string> { $"Номинал группы {TrialText.Number(group.NominalW / 1000d, 1)} кВт, доступно для испытания {TrialText.Number(capabilities.MaxActiveKw, 1)} кВт." };
        if (capabilities.DirectCurrent)
        {
            lines.Add(capabilities.StepVoltageV is double voltage
                ? $"Постоянный ток: ступени на {TrialText.Number(voltage, 2)} В — наибольший ток при {TrialText.Number(voltage, 2)} В {TrialText.Number(DcLoad.CurrentA(capabilities.MaxActiveKw, voltage, voltage), 0)} А."
                : "Постоянный ток: " + capabilities.StepVoltageProblem);
        }
        if (capabilities.MaxInductiveKvar > 0)
            lines.Add($"Индуктивная нагрузка — до {TrialText.Number(capabilities.MaxInductiveKvar, 1)} квар(L).");
        if (capabilities.MaxCapacitiveKvar > 0)
            lines.Add($"Ёмкостная нагрузка — до {TrialText.Number(capabilities.MaxCapacitiveKvar, 1)} квар(C).");
        lines.Add("Измерители: " + string.Join(", ", group.Measurement.Meters.Select(meter => meter.Title))
            + (capabilities.HasFastBlock ? "" : " — без быстрого блока, переходы не оцениваются")
            + (capabilities.DirectCurrent ? "." : capabilities.HasThd ? "; THD передаётся." : "; THD не передаётся."));
        if (!capabilities.RemoteControl)
            lines.Add("Группа не в дистанционном управлении — запуск невозможен.");
        if (capabilities.AutoMode)
            lines.Add("Включён режим АВТО — запуск невозможен.");
        if (capabilities.ControlBlocked is { } blocked)
            lines.Add(blocked);
        if (group.State.InstalledW > 0)
            lines.Add("Сейчас включено " + TrialText.Number(group.State.InstalledW / 1000d, 1) + " кВт — перед испытанием нагрузку нужно снять.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Разбор набора норм для подсказки у выбора: к чему он пригоден и каким методом оцениваются переходы.</summary>
    private static string DescribeNorms(NormSet set)
    {
        var method = set.Method switch
        {
            TransientMethod.Gost31540 => "ГОСТ 31540",
            TransientMethod.Gost54073 => "огибающие ГОСТ Р 54073 (приложение А)",
            TransientMethod.DirectCurrent => "постоянный ток: провал и выброс, возврат в полосу, огибающая (приложение А)",
            TransientMethod.Battery => "аккумуляторная батарея: ёмкость и автономия, переходов нет",
            _ => "ГОСТ ISO 8528-5",
        };
        string description = $"{set.Document}{(string.IsNullOrWhiteSpace(set.Class) ? string.Empty : ", " + set.Class)}; метод оценки переходов — {method}; "
            + $"строк норм: {set.Rows.Count}{(set.Envelopes.Count > 0 ? $", огибающих: {set.Envelopes.Count}" : string.Empty)}.";
        string note = string.IsNullOrWhiteSpace(set.Note) ? string.Empty : " " + set.Note;
        string keyNorms = KeyNorms(set);
        return description + note + (keyNorms.Length > 0 ? Environment.NewLine + keyNorms : string.Empty);
    }

    /// <summary>Пояснение к ненормальным огибающим набора норм: выход за них — прерывание со сбросом нагрузки.</summary>
    internal static string AbnormalText(NormSet? norms)
    {
        var abnormal = norms?.Envelopes.Where(envelope => envelope.Abnormal).ToList() ?? [];
        if (abnormal.Count == 0)
            return string.Empty;
        string quantities = string.Join(" и ", abnormal.Select(envelope => envelope.Quantity == EnvelopeQuantity.Voltage ? "напряжения" : "частоты"));
        return $"Кроме того, ненормальная огибающая {quantities} из набора норм ({abnormal[0].Reference}): выход за неё два опроса подряд после "
            + "изменения нагрузки — прерывание со сбросом нагрузки.";
    }

    /// <summary>Главные нормы набора одной строкой для подсказки у выбора норм.</summary>
    internal static string KeyNorms(NormSet set)
    {
        var parts = new List<string>();
        Describe(TrialIndicator.TransientVoltage, "δU");
        Describe(TrialIndicator.VoltageRecovery, "tU");
        Describe(TrialIndicator.TransientFrequency, "δf");
        Describe(TrialIndicator.FrequencyRecovery, "tf");
        Describe(TrialIndicator.SteadyVoltage, "U уст.");
        Describe(TrialIndicator.SteadyFrequency, "f уст.");
        Describe(TrialIndicator.DcVoltage, "U");
        Describe(TrialIndicator.DcSetpointDeviation, "δU уст.");
        Describe(TrialIndicator.CurrentLimit, "I огр, % I ном");
        string[] start = set.Rows.Where(row => TrialIndicators.HasLevel(row.Indicator))
            .Select(row => $"{(row.Indicator == TrialIndicator.StartDip ? "ниже" : "до")} {TrialText.Number(row.Level!.Value, 3)} В — {row.Describe()}")
            .ToArray();
        if (start.Length != 0)
            parts.Add("запуск двигателя: " + string.Join(", ", start));
        foreach (var row in set.Rows.Where(row => row.Indicator == TrialIndicator.BatteryCapacity))
            parts.Add("ёмкость " + row.Describe() + " номинальной");
        if (set.Rows.Any(row => row.Indicator == TrialIndicator.AutonomyHeld))
            parts.Add("автономия — напряжение не ниже конечного");
        if (parts.Count == 0)
            return string.Empty;
        return "Ключевые нормы: " + string.Join("; ", parts) + " (разные значения — по направлению и величине перехода, нагрузке и приводу; все строки — «Библиотека → Нормы»).";

        // When every row is a Range, the distinct "low…high" pairs are listed, using the value
        // itself when there is no upper bound. Otherwise the smallest to largest absolute limits
        // are shown, with ± only when all rows are Within: Within 5 and Within 10 give "δU ±5…10
        // %". A symbol that contains '%' already carries its unit.
        void Describe(TrialIndicator indicator, string symbol)
        {
            var rows = set.Rows.Where(row => row.Indicator == indicator && row.Limit != NormLimit.Required).ToArray();
            if (rows.Length == 0)
                return;
            string unit = TrialIndicators.Unit(indicator);
            string separator = unit.Length > 0 && !symbol.Contains('%') ? " " + unit : string.Empty;
            if (rows.All(row => row.Limit == NormLimit.Range))
            {
                parts.Add(symbol + " " + string.Join(", ", rows.Select(row => TrialText.Number(row.Value, 3) + "…" + TrialText.Number(row.High ?? row.Value, 3)).Distinct()) + separator);
                return;
            }
            var magnitudes = rows.Select(row => Math.Abs(row.Value)).Distinct().Order().ToArray();
            string sign = rows.All(row => row.Limit == NormLimit.Within) ? "±" : string.Empty;
            string number = magnitudes.Length == 1 ? TrialText.Number(magnitudes[0], 3) : TrialText.Number(magnitudes[0], 3) + "…" + TrialText.Number(magnitudes[^1], 3);
            parts.Add($"{symbol} {sign}{number}{separator}");
        }
    }

    /// <summary>Сводка проверенного запроса для последней вкладки.</summary>
    private string DescribeRequest(TrialRequest request, TrialPreflightResult check)
    {
        string groupTitle = Groups.FirstOrDefault(option => option.Id == request.GroupId)?.Title ?? request.GroupId;
        var passport = request.Passport;
        var with = request.Program.Options.Where(option => option.Enabled).Select(option => option.Caption).ToArray();
        var lines = new List<string>
        {
            $"Группа: {groupTitle}.",
            $"{UnitWord(passport)}: {passport.Name}{(passport.SerialNumber is { } serial ? " № " + serial : string.Empty)}, {RatingText(passport)}.",
            $"Программа: {request.Program.Name}; нормы: {request.Norms.Name}; шагов: {(check.CanStart ? check.Plan.Count : request.Program.StepsFor(request.Norms).Count)}."
                + (with.Length > 0 ? " По выбору: " + string.Join("; ", with) + "." : string.Empty),
            $"Протокол № {request.ProtocolNumber ?? service.NextProtocolNumber()}; средств измерений: {request.Equipment.Count}.",
        };
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Паспортные данные номиналом — то, на что выставляется нагрузка.</summary>
    internal static string RatingText(Core.Trials.GensetPassport passport)
    {
        if (passport.IsBattery)
            return BatteryRating(passport);
        if (passport.IsDcSource)
            return $"{TrialText.Number(passport.RatedVoltageV, 2)} В постоянного тока, I ном {TrialText.Number(passport.RatedCurrentA, 1)} А "
                + $"(P ном {TrialText.Number(passport.RatedPowerKw, 2)} кВт)"
                + (passport.DcSetpointV is { } setpoint ? $", уставка {TrialText.Number(setpoint, 2)} В" : string.Empty);
        return passport.IsAerodrome && passport.RatedPowerFactor > 0
            ? $"S ном {TrialText.Number(passport.RatedPowerKw / passport.RatedPowerFactor, 1)} кВА (P ном {TrialText.Number(passport.RatedPowerKw, 1)} кВт), {passport.VoltageCaption}, {TrialText.Number(passport.RatedFrequencyHz, 3)} Гц"
            : $"P ном {TrialText.Number(passport.RatedPowerKw, 1)} кВт, {passport.VoltageCaption}, {TrialText.Number(passport.RatedFrequencyHz, 3)} Гц";
    }

    /// <summary>Первое слово сводки по типу объекта испытаний.</summary>
    internal static string UnitWord(Core.Trials.GensetPassport passport)
        => passport.Kind switch { TrialObjectKind.Genset => "Установка", TrialObjectKind.Battery => "Батарея", _ => "Источник" };

    /// <summary>
    /// Constant-power discharge shows the total power and the watts per cell from the table; every
    /// other mode shows the discharge current. The result reads, for example, "N × cell V = total
    /// V, capacity …, mode …, end voltage".
    /// </summary>
    internal static string BatteryRating(Core.Trials.GensetPassport passport)
    {
        string mode = passport.DischargeMode != DischargeMode.ConstantPower
            ? TrialText.Number(BatteryLoad.ModeCurrentA(passport), 2) + " А (" + TrialText.Number(passport.DischargeHours, 2) + " ч)"
            : $"{TrialText.Number(BatteryLoad.ModePowerKw(passport), 2)} кВт ({TrialText.Number(passport.PowerPerCellW ?? 0, 3)} Вт на элемент, {TrialText.Number(passport.DischargeHours, 2)} ч по таблице)";
        return $"{passport.CellCount} × {TrialText.Number(passport.CellVoltageV, 2)} В = {TrialText.Number(passport.RatedVoltageV, 2)} В, {TrialText.CapacityCaption(passport.DischargeHours)} {TrialText.Number(passport.RatedCapacityAh, 1)} А·ч, "
            + $"режим — {mode}, конечное {TrialText.Number(passport.EndVoltageV, 2)} В";
    }

    internal static string DriveText(ProgramDrives drives) => drives switch
    {
        ProgramDrives.Reciprocating => "поршневые",
        ProgramDrives.Turbine => "ГТУ",
        _ => "любые",
    };

    /// <summary>
    /// Clears and refills the list in place, so existing bindings to the collection keep working.
    /// </summary>
    private static void Replace(ObservableCollection<string> target, IEnumerable<string> values)
    {
        target.Clear();
        foreach (string value in values)
            target.Add(value);
    }
}
