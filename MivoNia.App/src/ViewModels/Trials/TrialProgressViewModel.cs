/*
 * Mirrors a trial run for the screen without driving it. Tick runs repeatedly: every call expires
 * messages and records setpoint changes, and every fifth call on a visible screen runs Refresh,
 * which pulls status, progress, results, events, live readings and chart data from the run.
 * Operator commands either go to the hub (stop, finish step, drop load, save documents) or write
 * manually entered data into the run (end conditions, battery temperatures, end-of-discharge data,
 * ending discharge by a cell). Counters and a cached per-second history let each refresh add only
 * what is new. Live readings split three ways: battery discharge, direct-current output and
 * alternating generator.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Cloud.Client;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Presentation;
using MivoNia.Presentation.Trials;
using MivoNia.Runtime.Trials;
using MivoNia.Wpf;
using System.Collections.Generic;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Ход испытания. Экран только читает состояние прогона: исполнением владеет
/// <see cref="TrialHub"/>.
/// </summary>
public sealed partial class TrialProgressViewModel : TrialViewBase
{
   /// <summary>
   /// Used for run commands, confirmation dialogs and saving the protocol or act.
   /// </summary>
   private readonly TrialHub hub;
   /// <summary>
   /// Local start time; chart times are built by adding run seconds to it.
   /// </summary>
   private readonly DateTime started;
   /// <summary>
   /// Number of run events already inserted into Events; Refresh inserts only those past this
   /// count.
   /// </summary>
   private int shownEvents;
   /// <summary>
   /// Counts Tick calls; every fifth one may refresh the screen.
   /// </summary>
   private long ticks;

   [ObservableProperty]
   private bool isRunning;

   [ObservableProperty]
   private double progressValue;

   [ObservableProperty]
   private bool canFinishStep;

   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(ShowStop))]
   private bool isUnloading;

   [ObservableProperty]
   private bool endConditionsSaved;

   /// <summary>«Стоп» не показывают, пока нагрузка уже снимается.</summary>
   public bool ShowStop => IsRunning && !IsUnloading;

   /// <summary>
   /// Chart option id meaning the whole run; every other option id is a span in seconds, parsed as
   /// an invariant number.
   /// </summary>
   private const string WholeRun = "all";
   /// <summary>
   /// Longest visible span, in seconds, that VisibleSamples tries to serve from the fast buffer
   /// before falling back to the thinned whole run.
   /// </summary>
   private const double FastViewS = 600d;

   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(BatteryEndTitle))]
   private bool isWaitingBatteryEnd;

   /// <summary>
   /// Upper target for chart points of the whole run; Thin may exceed it by one or two.
   /// </summary>
   internal const int WholeRunPoints = 4000;

   /// <summary>
   /// One point per setpoint change, stamped with run time; RefreshChart extends the last value to
   /// the right edge of the chart.
   /// </summary>
   private readonly List<Wpf.Controls.ChartPoint> setpointHistory = [];
   /// <summary>
   /// Starts at -1 so the first Refresh always builds the results table, since the computed count
   /// is never below zero.
   /// </summary>
   private int shownResults = -1;

   [ObservableProperty]
   private string stepText = string.Empty;

   [ObservableProperty]
   private string elapsedText = "00:00:00";

   [ObservableProperty]
   private string phaseText = string.Empty;

   [ObservableProperty]
   private string fileName = string.Empty;

   [ObservableProperty]
   private string filePath = string.Empty;

   [ObservableProperty]
   private string endTemperature = string.Empty;

   [ObservableProperty]
   private string endPressure = string.Empty;

   [ObservableProperty]
   private string endHumidity = string.Empty;

   [ObservableProperty]
   private string endCoolant = string.Empty;

   /// <summary>Напряжение, и только напряжение: частота у постоянного выхода не смысл.</summary>
   public StableNumber NowVoltage { get; } = new();

   /// <summary>Частота у переменного генератора; у постоянного выхода и батареи — ток.</summary>
   public StableNumber NowFrequency { get; } = new();

   public StableNumber NowPower { get; } = new();

   public StableNumber NowTarget { get; } = new();

   [ObservableProperty]
   private string nowVoltageDeviation = string.Empty;

   [ObservableProperty]
   private string nowFrequencyDeviation = string.Empty;

   [ObservableProperty]
   private string remainingText = string.Empty;

   [ObservableProperty]
   private string temperatureReading = string.Empty;

   [ObservableProperty]
   private string temperatureReadingsText = string.Empty;

   [ObservableProperty]
   private string cellEndNumber = string.Empty;

   [ObservableProperty]
   private string cellEndVoltage = string.Empty;

   [ObservableProperty]
   private string batteryEndTemperature = string.Empty;

   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(CellVoltagesAfterInfo), nameof(CellVoltagesAfterPreview), nameof(HasCellVoltagesAfterPreview))]
   private string cellVoltagesAfter = string.Empty;

   [ObservableProperty]
   [NotifyPropertyChangedFor(nameof(DensityAfterInfo), nameof(DensityAfterPreview), nameof(HasDensityAfterPreview))]
   private string densityAfter = string.Empty;

   /// <summary>Посекундные отсчёты от начала прогона, догружаются по ходу; на экран идут
   /// прореженными до <see cref="WholeRunPoints"/> точек.</summary>
   private readonly List<TrialSample> wholeRun = [];

   /// <summary>
   /// Time of the last per-second sample appended to wholeRun; negative infinity means nothing is
   /// loaded yet, so the first load starts from zero.
   /// </summary>
   private double wholeRunS = double.NegativeInfinity;

   /// <summary>
   /// Passport flags are read once here and stay fixed for the screen's lifetime; Refresh runs last
   /// so the screen is filled as soon as it is created.
   /// </summary>
   public TrialProgressViewModel(TrialRun run, TrialHub hub)
   {
      Run = run;
      this.hub = hub;
      Line = run.Description.Passport.ReductionLine;
      Aerodrome = run.Description.Passport.IsAerodrome;
      Direct = run.Description.Passport.IsDirectCurrent;
      Battery = run.Description.Passport.IsBattery;
      // True only for a battery discharged at constant power; it switches labels and decimals from
      // current to power.
      BatteryPower = Battery && run.Description.Passport.DischargeMode == DischargeMode.ConstantPower;
      // Zero for anything but a battery; RefreshBatteryNow shows the margin to the end voltage
      // only when this is above zero.
      BatteryEndVoltage = Battery ? run.Description.Passport.EndVoltageV : 0;
      started = run.Started.LocalDateTime;
      ChartOptions =
      [
         new("60", "1 мин"),
         new("300", "5 мин"),
         new(WholeRun, "весь прогон"),
      ];
      // The first option, a one-minute window, is selected by default.
      SelectedChartOption = ChartOptions[0];
      Title = run.Description.Program.Name;
      Subtitle = DescribeUnit(run.Description);
      NormsText = "Нормы: " + run.Description.Norms.Name;
      // Условия в конце нужны пересчёту мощности: шагам с поправкой мощности или уровнем с
      // поправкой на условия (тот же признак, что у TrialRun)
      NeedsEndConditions = run.Description.Program.Steps.Any(step =>
         step.Checks.HasFlag(StepChecks.PowerCorrection)
         || step.LevelUnit == LevelUnit.RatedCorrected);
      Refresh();
   }

   public TrialRun Run { get; }

   public string GroupId => Run.Group.Id;

   public override bool CanFollow => true;

   public bool NeedsEndConditions { get; }

   public bool ShowEndConditions => NeedsEndConditions && IsRunning;

   /// <summary>Замеры температуры батареи вводятся вручную во время разряда.</summary>
   public bool ShowTemperatureReadings => Battery && IsRunning && Run.Description.Passport.CorrectionMethod == BatteryCorrection.Rd34;

   /// <summary>
   /// The Show* and ResultsFirst properties are computed from IsRunning and have no notifications
   /// of their own, so they are raised here.
   /// </summary>
   partial void OnIsRunningChanged(bool value)
   {
      OnPropertyChanged(nameof(ShowEndConditions));
      OnPropertyChanged(nameof(ShowStop));
      OnPropertyChanged(nameof(ResultsFirst));
      OnPropertyChanged(nameof(ShowBatteryEnd));
      OnPropertyChanged(nameof(ShowTemperatureReadings));
      OnPropertyChanged(nameof(ShowAct));
   }

   /// <summary>Разряд закончен и ждёт данных — экран просит внимания оператора.</summary>
   partial void OnIsWaitingBatteryEndChanged(bool value)
   {
      if (value)
         Attention.Request();
   }

   [RelayCommand]
   private void AddTemperatureReading()
   {
      // Accepts only finite values from −70 to 70 °C inclusive; the input stays in the field on
      // rejection.
      if (!Fmt.TryParseNumber(TemperatureReading, out var value) || !double.IsFinite(value) || Math.Abs(value) > 70)
      {
         Message.Show("Температура батареи — число от −70 до 70 °C.", Tone.Warning);
         return;
      }
      // The reading is saved first, then the input is cleared and the summary text rebuilt from
      // the run's updated list.
      Run.AddBatteryTemperature(value);
      TemperatureReading = string.Empty;
      TemperatureReadingsText = ReadingsText();
      Message.Show($"Замер {TrialText.Number(value, 1)} °C записан.", Tone.Success);
   }

   /// <summary>Сами замеры — то, что попадёт в протокол. Пустую строку с описанием того, чего
   /// нет, не пишут.</summary>
   private string ReadingsText()
   {
      var readings = Run.BatteryReadings;
      var description = Run.Description.BatteryTemperatureC;
      // The end temperature comes from the end-of-discharge data, if it has been entered; it
      // changes the averaging wording below.
      var endTemperature = Run.BatteryEnd.Item1;
      var correction = BatteryMath.CorrectionTemperature(Run.Description.Passport, description, readings, endTemperature);
      var samples = readings.Count == 0
         ? "Замеров во время разряда нет (по РД — каждые 2 ч при 10-часовом разряде, каждый час — при 3-часовом)."
         : $"Замеры: {string.Join(", ", readings.Select(reading => $"{TrialText.Number(reading.TemperatureC, 1)} °C ({TrialLooks.Clock(reading.TimeS)})"))}.";
      var averaging = endTemperature is null ? "с начальной" : "с начальной и конечной";
      // When no correction temperature can be computed, only the list of readings (or the note
      // that there are none) is returned.
      return correction is double value
         ? $"{samples} Средняя за разряд {averaging} — {TrialText.Number(value, 1)} °C."
         : samples;
   }

   /// <summary>
   /// Discharge changes without a notification, so Refresh raises this property on every pass for a
   /// battery.
   /// </summary>
   public bool ShowCellEnd => Battery && IsRunning && Run.Discharge is not null;

   public string CellLimitText
   {
      get
      {
         var limit = Run.BatteryCellLimit;
         return limit is null ? string.Empty : $"Предел элемента — {limit.Text}.";
      }
   }

   [RelayCommand]
   private async Task EndByCellAsync()
   {
      var count = Run.Description.Passport.CellCount;
      // A cell count of zero skips the upper bound; for example, with 12 cells, cell 13 is
      // rejected.
      if (!int.TryParse(CellEndNumber.Trim(), out var cell) || cell < 1 || (count > 0 && cell > count))
      {
         Message.Show($"Номер элемента — от 1 до {Math.Max(1, count)}.", Tone.Warning);
         return;
      }
      // The voltage must be finite, above 0 and at most 5 V.
      if (!Fmt.TryParseNumber(CellEndVoltage, out var voltage) || !double.IsFinite(voltage) || voltage <= 0 || voltage > 5)
      {
         Message.Show("Напряжение элемента — число больше 0, В.", Tone.Warning);
         return;
      }
      var limit = Run.BatteryCellLimit;
      // The 1e-9 tolerance keeps a voltage exactly at the limit from counting as premature; for
      // example, with a 1.75 V limit, 1.80 V is premature and the dialog is shown as dangerous.
      var premature = limit is not null && voltage > limit.VoltageV + 1e-9;
      if (!await hub.Dialogs.ConfirmAsync("Конец разряда по элементу",
         $"Закончить разряд: элемент № {cell} — {TextFormat.Fixed(voltage, 2)} В{(limit is null ? string.Empty : $", предел — {limit.Text}")}. "
         + (premature ? "Напряжение ещё выше предела. " : string.Empty)
         + "Нагрузка снимется, ёмкость — до этого момента; в протоколе и акте — «разряд окончен по элементу».",
         "Закончить разряд", danger: premature))
         return;
      // Returns false when no discharge is going on; the inputs are cleared only on success.
      if (Run.EndDischargeByCell(cell, voltage))
      {
         CellEndNumber = CellEndVoltage = string.Empty;
         Message.Show($"Разряд заканчивается по элементу № {cell}.", Tone.Success);
      }
      else
         Message.Show("Сейчас разряд не идёт.", Tone.Warning);
   }

   /// <summary>
   /// Rebuilt from the text on every read; change notifications come from the attribute on the
   /// cellVoltagesAfter field.
   /// </summary>
   public IReadOnlyList<CellVoltageItem> CellVoltagesAfterPreview =>
      TrialLaunchViewModel.CellVoltageItems(CellVoltagesAfter, Run.Description.Passport.EndCellVoltageV);

   public bool HasCellVoltagesAfterPreview => CellVoltagesAfterPreview.Count > 0;
   /// <summary>
   /// Density is entered only for vented lead-acid batteries; ApplyBatteryEnd ignores density text
   /// otherwise.
   /// </summary>
   public bool ShowDensity => Battery && Run.Description.Passport.BatteryKind == BatteryKind.LeadAcidVented;
   public IReadOnlyList<CellVoltageItem> DensityAfterPreview => TrialLaunchViewModel.CellVoltageItems(DensityAfter);
   public bool HasDensityAfterPreview => DensityAfterPreview.Count > 0;
   public string DensityAfterInfo => string.IsNullOrWhiteSpace(DensityAfter)
      ? "Необязательно: по контрольным элементам, как напряжения («7: 1,18» или два столбца Excel). Не введённая — пустая графа в протоколе."
      : TrialLaunchViewModel.CellVoltageSummary(DensityAfter, Run.Description.Passport.CellCount.ToString(), "г/см³");

   public bool ShowBatteryEnd => Battery && IsRunning;

   /// <summary>Разряд окончен, испытание ждёт данные — заметный заголовок вместо подсказки рядом;
   /// обычные значения остаются до конца испытания: их можно ввести заранее, во время разряда.</summary>
   public string BatteryEndTitle => IsWaitingBatteryEnd
      ? "Разряд закончен — введите данные в конце разряда и нажмите «Завершить испытание»"
      : "Данные в конце разряда (можно ввести заранее)";

   public string CellVoltagesAfterInfo => TrialLaunchViewModel.CellVoltageSummary(
      CellVoltagesAfter, Run.Description.Passport.CellCount.ToString(), "В");

   [RelayCommand]
   private void SaveBatteryEnd() => ApplyBatteryEnd(false);

   [RelayCommand]
   private void FinishBatteryEnd() => ApplyBatteryEnd(true);

   /// <summary>
   /// Blank fields become null. Any parse error shows a warning and returns before SetBatteryEnd,
   /// so the run receives either all entered values or none. With finish set, FinishBatteryEnd is
   /// called after the data has been stored.
   /// </summary>
   private void ApplyBatteryEnd(bool finish)
   {
      double? temperature = null;
      if (!string.IsNullOrWhiteSpace(BatteryEndTemperature))
      {
         if (!Fmt.TryParseNumber(BatteryEndTemperature, out var value) || !double.IsFinite(value) || Math.Abs(value) > 70)
         {
            Message.Show("Температура батареи — число от −70 до 70 °C.", Tone.Warning);
            return;
         }
         temperature = value;
      }
      IReadOnlyList<double?>? voltages = null;
      if (!string.IsNullOrWhiteSpace(CellVoltagesAfter))
      {
         try { voltages = CellVoltages.Parse(CellVoltagesAfter); }
         catch (FormatException exception) { Message.Show($"Напряжения элементов: {exception.Message}", Tone.Warning); return; }
      }
      IReadOnlyList<double?>? densities = null;
      // Density text is ignored when ShowDensity is false, even if the field still holds text.
      if (ShowDensity && !string.IsNullOrWhiteSpace(DensityAfter))
      {
         try { densities = CellVoltages.Parse(DensityAfter); }
         catch (FormatException exception) { Message.Show($"Плотность электролита: {exception.Message}", Tone.Warning); return; }
      }
      Run.SetBatteryEnd(temperature, voltages, densities);
      if (finish)
         Run.FinishBatteryEnd();
      Message.Show(finish ? "Данные в конце разряда приняты — испытание завершается." : "Данные в конце разряда приняты — войдут в итог при завершении испытания.", Tone.Success);
   }

   /// <summary>
   /// Once the run stops, the screen leads with results instead of live readings.
   /// </summary>
   public override bool ResultsFirst => !IsRunning;

   protected override void ChartOptionChanged()
   {
      // Вызов может прийти до присвоения Run: тогда перерисовывать нечего
      if (Run is not null)
         RefreshChart();
   }

   [RelayCommand]
   private Task StopAsync() => hub.StopAsync(Run);

   [RelayCommand]
   private Task FinishStepAsync() => hub.FinishStepAsync(Run);

   [RelayCommand]
   private Task DropNowAsync() => hub.DropNowAsync(Run);

   /// <summary>Акт — только у батареи и только после окончания.</summary>
   public bool ShowAct => Battery && !IsRunning;

   [RelayCommand]
   private Task ProtocolAsync() => SaveDocumentAsync(false);

   [RelayCommand]
   private Task ActAsync() => SaveDocumentAsync(true);

   /// <summary>
   /// Works only after the run has stopped and has a file path. A null result from the hub means
   /// nothing was saved, and no message is shown. Only the listed exception kinds turn into a
   /// danger message; any other exception propagates to the caller.
   /// </summary>
   private async Task SaveDocumentAsync(bool act)
   {
      if (IsRunning || Run.FilePath is not { } path)
         return;
      try
      {
         // The same call saves either the protocol or, for a battery, the act, depending on the
         // flag.
         var saved = await hub.SaveProtocolAsync(path, act: act);
         if (saved is null)
            return;
         var what = act ? "Акт" : "Протокол";
         Message.Show(saved.Warning is null ? $"{what} сохранён: {saved.Path}" : $"{what} сохранён: {saved.Path}. {saved.Warning}",
            saved.Warning is null ? Tone.Success : Tone.Warning, 15);
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
      {
         Message.Show($"{(act ? "Акт" : "Протокол")} не сохранён: {exception.Message}", Tone.Danger, 15);
      }
   }

   [RelayCommand]
   private void SaveEndConditions()
   {
      // All three values are required; a value that fails to parse blocks saving with one combined
      // message.
      if (!Fmt.TryParseNumber(EndTemperature, out var temperature) || !Fmt.TryParseNumber(EndPressure, out var pressure) || !Fmt.TryParseNumber(EndHumidity, out var humidity))
      {
         Message.Show("Введите температуру, °C, давление, кПа, и влажность, %.", Tone.Warning);
         return;
      }
      // Охлаждающая жидкость — необязательная отметка под теми же значениями: пустая строка не
      // портит принятые условия, как и значение не по формату.
      var conditions = new AmbientConditions
      {
         TemperatureC = temperature,
         PressureKPa = pressure,
         HumidityPercent = humidity,
         CoolantTemperatureC = Fmt.TryParseNumber(EndCoolant, out var coolant) ? coolant : null,
      };
      // Range checks are made by AmbientConditions itself; the message repeats the limits it
      // checks.
      if (!conditions.IsValid)
      {
         Message.Show("Условия вне допустимых пределов: температура −60…70 °C, давление 40…120 кПа, влажность 0…100 %.", Tone.Warning);
         return;
      }
      Run.SetEndConditions(conditions);
      // Marks on screen that the end conditions were accepted; entering new values and saving
      // again replaces them in the run.
      EndConditionsSaved = true;
      Message.Show("Условия в конце прогона приняты — войдут в пересчёт мощности.", Tone.Success);
   }

   /// <summary>Такт экрана: сообщения и линия уставки — каждый такт, видимый экран обновляется
   /// каждый пятый.</summary>
   public void Tick(bool visible)
   {
      ticks++;
      Message.Expire();
      // Setpoint tracking runs on every tick, even while hidden, so the setpoint line has no gaps.
      TrackSetpoint();
      // For example, ticks 5, 10 and 15 refresh a visible screen; a hidden screen is never
      // refreshed from here.
      if (!visible || ticks % 5 != 0)
      {
         return;
      }
      Refresh();
   }

   public void Refresh()
   {
      // The progress snapshot is taken once, so every text built below comes from the same
      // reading.
      var progress = Run.Progress;
      var running = Run.Status == TrialRunStatus.Running;
      IsRunning = running;
      CanFinishStep = running && Run.CanFinishStep;
      IsUnloading = running && Run.Unloading is not null;
      // Only a running battery run can be waiting for end data; this flag drives the attention
      // request and the end title.
      IsWaitingBatteryEnd = running && Battery && Run.WaitingBatteryEnd;
      if (ShowTemperatureReadings)
         TemperatureReadingsText = ReadingsText();
      if (Battery)
         OnPropertyChanged(nameof(ShowCellEnd));
      ElapsedText = TrialLooks.Clock(progress.ElapsedS);
      // Clamped to 1, so a run still at step 0 shows as step 1 and Remaining skips at least the
      // first plan entry.
      var number = Math.Max(1, progress.StepNumber);
      // Номер шага у итога не растёт — показывает длину плана; идущий шаг — его номер.
      StepText = running ? $"шаг {number} из {progress.StepCount}"
         : $"шагов {progress.StepCount}";
      RemainingText = running ? Remaining(number) : string.Empty;
      // For example, step 3 of 8 gives (3 − 1) / 8 = 0.25; a stopped run gives 1, and an empty
      // plan gives 0.
      ProgressValue = progress.StepCount == 0 ? 0 : running ? (number - 1d) / progress.StepCount : 1;
      // Подпись шага к фазе достраивается здесь
      PhaseText = running ? StepPhase(progress.StepCaption, progress.Phase) : progress.Phase;
      FilePath = Run.FilePath ?? string.Empty;
      FileName = FilePath.Length > 0 ? Path.GetFileName(FilePath) : string.Empty;
      var outcome = Run.Outcome;
      // After the run ends, the outcome's steps replace the running results, so the table shows
      // the final figures.
      SetSteps(TrialLooks.Steps(Run.Plan, outcome?.Steps ?? Run.Results, number, running, outcome?.InterruptReason));
      // The outcome counts as one extra item, so the table is rebuilt when the outcome arrives
      // even though the result count has not changed; for example, 3 running results give 3, and
      // after the outcome arrives, 4.
      var done = Run.Results.Count + (outcome is null ? 0 : 1);
      if (done != shownResults)
      {
         shownResults = done;
         var rows = (outcome?.Steps ?? Run.Results).Select((result, index) => TrialLooks.Row(index + 1, result)).ToList();
         // The cross row is added only after the outcome exists, and only when TrialLooks returns
         // one.
         if (outcome is not null && TrialLooks.CrossRow(outcome) is { } more)
            rows.Add(more);
         SetResults(rows);
      }
      SetMarks(outcome?.Steps ?? Run.Results, started);
      var events = Run.Events;
      // Each new event is inserted at index 0, so the newest event ends up on top.
      for (var index = shownEvents; index < events.Count; index++)
         Events.Insert(0, TrialLooks.Event(events[index]));
      shownEvents = events.Count;
      if (outcome is not null)
         (OutcomeText, OutcomeTone) = TrialLooks.Outcome(outcome, Run.Description.Passport.Kind);
      else
         (OutcomeText, OutcomeTone) = (string.Empty, Tone.Neutral);
      RefreshNow(running);
      RefreshChart();
   }

   /// <summary>
   /// For example, caption "Load 50%" with phase "load 50% settled" gives "Load 50% settled" (the
   /// caption's spelling wins); with phase "Settled" it gives "Load 50% · Settled".
   /// </summary>
   internal static string StepPhase(string caption, string phase)
   {
      if (caption.Length == 0)
         return phase;
      return phase.StartsWith(caption, StringComparison.OrdinalIgnoreCase)
         ? caption + phase[caption.Length..]
         : $"{caption} · {phase}";
   }

   /// <summary>
   /// number is one-based, so skipping it leaves only the steps after the current one. Only timed
   /// holds (from the level or after settling) count, using their planned length.
   /// </summary>
   private string Remaining(int number)
   {
      if (Battery)
         return BatteryRemaining();
      var rest = Run.Plan.Skip(number).ToArray();
      // For example, two remaining steps with 300 s timed holds each give 600 s; steps held until
      // settling without time add nothing.
      var holds = rest.Where(step => step.Step.Hold is HoldMode.Time or HoldMode.TimeAfterSettled).Sum(step => step.Step.HoldS);

      // Идущей выдержке — её остаток
      var held = Run.HoldProgress;
      // A hold in progress adds its unelapsed part, clamped at zero; for example, a 600 s hold at
      // 200 s adds 400 s.
      if (held is not null)
         holds += Math.Max(0, held.PlannedS - held.ElapsedS);
      var steps = rest.Length == 0 ? "последний шаг" : $"осталось шагов: {rest.Length}";
      // When the sum is under one second, only the step count is shown.
      return holds < 1 ? steps : $"{steps} · выдержек ≈ {TrialText.Duration(holds)}";
   }

   /// <summary>Разряду нет плана: вместо остатка шагов — отданная ёмкость и остаток времени
   /// автономии или прогноз конца разряда.</summary>
   private string BatteryRemaining()
   {
      if (Run.WaitingBatteryEnd)
         return "разряд закончен";
      if (Run.Discharge is not { } discharge)
         return string.Empty;
      var head = $"отдано {TrialText.Number(discharge.CapacityAh, 2)} А·ч"
         + (!discharge.Target.ConstantPower && discharge.Percent is double percent ? $" ({TrialText.Number(percent, 1)} % C ном)" : string.Empty);
      if (discharge.Autonomy)
         return $"{head} · осталось {TrialText.Duration(Math.Max(0, discharge.LimitS - discharge.ElapsedS))}";
      // Without a forecast yet, the text says a forecast comes after a minute of discharge.
      return discharge.Forecast is not { } forecast ? $"{head} · прогноз — после минуты разряда" : $"{head} · {forecast}";
   }

   private void RefreshNow(bool running)
   {
      if (running && Battery)
      {
         RefreshBatteryNow();
         return;
      }
      // A stopped run shows blank readings and no deviations.
      if (!running)
      {
         NowVoltage.Show(default, default, 1);
         NowFrequency.Show(default, default, 2);
         NowPower.Show(default, default, 1);
         NowTarget.Show(default, default, 1);
         NowVoltageDeviation = NowFrequencyDeviation = string.Empty;
         return;
      }
      var passport = Run.Description.Passport;
      var elapsed = Run.Progress.ElapsedS;
      // Only the last 3 seconds of the fast buffer are read; the newest sample is the one shown.
      var fast = Run.Fast(Math.Max(0, elapsed - 3));
      if (Direct)
      {
         var latest = fast.Count > 0 ? fast[^1] : default(TrialSample?);
         // до первого же отсчёта загрузки тире, а не ноль: ноль выглядел бы измерением
         var udc = latest?.Udc ?? double.NaN;
         var idc = latest?.Idc ?? double.NaN;
         var voltageSet = passport.SetpointVoltageV;
         NowVoltage.Show(double.IsFinite(udc) ? udc : null, decimals: 2);
         // For a direct-current output, NowFrequency holds current in amperes, as its summary
         // says.
         NowFrequency.Show(double.IsFinite(idc) ? idc : null, decimals: 1);
         NowPower.Show(latest is { } sample && double.IsFinite(sample.P) ? sample.P : null, decimals: 2);
         // For example, 27.5 V against a 27 V setpoint gives +1.9 %.
         NowVoltageDeviation = double.IsFinite(udc) && voltageSet > 0
            ? $"{TrialText.Signed((udc / voltageSet - 1) * 100, 1)} % от уставки {TrialText.Number(voltageSet, 2)} В"
            : string.Empty;
         NowFrequencyDeviation = double.IsFinite(idc) && passport.RatedCurrentA > 0
            ? $"{TrialText.Number(idc / passport.RatedCurrentA * 100, 1)} % I ном"
            : string.Empty;
         // Постоянный выход: задание в киловаттах переводится в ток нагрузки
         var targetA = TargetA(Run.TargetKw);
         NowTarget.Show(targetA, decimals: 1);
         // The load deviation compares the measured current with the target current, not
         // kilowatts.
         ShowLoadDeviation(idc, targetA, " (ток)");
         // Returns early so the kilowatt target set at the end of the method does not overwrite
         // the current target.
         return;
      }
      else if (fast.Count > 0)
      {
         // With a valid line, the sample is reduced to the generator terminals before any values
         // are shown.
         var latest = Line is { IsValid: true } line
            ? TrialMath.ReduceToGenerator(fast[^1], line.ResistanceOhm, line.ReactanceOhm)
            : fast[^1];
         // Аэродромные измеряют по фазам, остальные — линейные; показывается среднее.
         var values = (Aerodrome
            ? new[] { latest.PhaseVoltage(0), latest.PhaseVoltage(1), latest.PhaseVoltage(2) }
            : new[] { latest.Uab, latest.Ubc, latest.Uca })
            .Where(double.IsFinite).ToArray();
         var nominal = Aerodrome ? passport.RatedPhaseVoltageV : passport.RatedVoltageV;
         NowVoltage.Show(values.Length == 0 ? null : values.Average(), decimals: 1);
         NowFrequency.Show(latest.F, decimals: 2);
         NowPower.Show(latest.P, decimals: 1);
         // For example, an average of 396 V against 400 V gives −1.0 %.
         NowVoltageDeviation = values.Length != 0 && nominal > 0
            ? $"{TrialText.Signed((values.Average() / nominal - 1) * 100, 1)} % от {TrialText.Number(nominal, 3)} В"
            : string.Empty;
         NowFrequencyDeviation = double.IsFinite(latest.F) && passport.RatedFrequencyHz > 0
            ? $"{TrialText.Signed((latest.F / passport.RatedFrequencyHz - 1) * 100, 1)} % от {TrialText.Number(passport.RatedFrequencyHz, 3)} Гц"
            : string.Empty;
         ShowLoadDeviation(latest.P, Run.TargetKw);
      }
      else
      {
         // Running with no recent samples: blanks, and a NaN deviation against a zero target.
         NowVoltage.Show(default, default, 1);
         NowFrequency.Show(default, default, 2);
         NowPower.Show(default, default, 1);
         NowVoltageDeviation = NowFrequencyDeviation = string.Empty;
         ShowLoadDeviation(double.NaN, 0);
      }
      // Reached only by the two alternating-current branches; here the target is shown in
      // kilowatts.
      NowTarget.Show(Run.TargetKw, decimals: 1);
   }

   /// <summary>По самому свежему отсчёту: напряжение, ток и мощность, приведённые к генератору
   /// по линии, запас до конечного напряжения и отклонение от задания разряда.</summary>
   private void RefreshBatteryNow()
   {
      var elapsed = Run.Progress.ElapsedS;
      var fast = Run.Fast(Math.Max(0, elapsed - 3));
      var latest = fast.Count > 0 ? fast[^1] : default(TrialSample?);
      var drop = double.NaN;
      // The cable drop is the reduced voltage minus the measured one and is shown only when a
      // valid line exists.
      if (latest is { } measured && Line is { IsValid: true } line)
      {
         latest = TrialMath.ReduceToGenerator(measured, line.ResistanceOhm, line.ReactanceOhm);
         drop = latest.Value.Udc - measured.Udc;
      }
      var udc = latest?.Udc ?? double.NaN;
      var idc = latest?.Idc ?? double.NaN;
      NowVoltage.Show(double.IsFinite(udc) ? udc : null, decimals: 2);
      NowFrequency.Show(double.IsFinite(idc) ? idc : null, decimals: 1);
      NowPower.Show(latest is { } sample && double.IsFinite(sample.P) ? sample.P : null, decimals: 2);
      // For example, 22.1 V with a 21.0 V end voltage gives a 1.10 V margin.
      NowVoltageDeviation = double.IsFinite(udc) && BatteryEndVoltage > 0
         ? $"конечное {TrialText.Number(BatteryEndVoltage, 2)} В · запас {TrialText.Number(udc - BatteryEndVoltage, 2)} В"
            + (double.IsFinite(drop) ? $" · кабель {TrialText.Signed(drop, 2)} В" : string.Empty)
         : string.Empty;
      if (Run.Discharge is { } discharge && latest is { } terminals)
      {
         // The target is measured on the sample after any line reduction, not on the raw one.
         var target = discharge.Target.Measured(terminals);
         NowTarget.Show(discharge.Target.Value, decimals: BatteryPower ? 2 : 1);
         // For example, a 50 A target with 49 A measured gives −2.0 %; a non-positive target gives
         // no text.
         NowFrequencyDeviation = !double.IsFinite(target) || discharge.Target.Value <= 0
            ? string.Empty
            : $"{TrialText.Signed((target / discharge.Target.Value - 1) * 100, 1)} % от задания ({(BatteryPower ? "мощность" : "ток")})";
      }
      else
      {
         NowTarget.Show(default, decimals: BatteryPower ? 2 : 1);
         NowFrequencyDeviation = string.Empty;
      }
   }

   private void RefreshChart()
   {
      var elapsed = Run.Progress.ElapsedS;
      var elapsedTime = started.AddSeconds(elapsed);
      IReadOnlyList<TrialSample> samples;
      DateTime from, to;
      if (IsLive)
      {
         // A missing option is treated as the whole run.
         string optionId = SelectedChartOption?.Id;
         var wholeRun = optionId is null || optionId == WholeRun;
         var span = wholeRun ? 0 : double.Parse(SelectedChartOption.Id, CultureInfo.InvariantCulture);
         // For example, option "300" at 1000 s elapsed shows samples from 700 s onward.
         var fromS = wholeRun ? 0 : Math.Max(0, elapsed - span);
         samples = wholeRun ? WholeRunSamples() : Run.Fast(fromS);
         from = wholeRun ? started : started.AddSeconds(fromS);
         // Ось не короче 10 с, пока прогон только начался
         to = elapsedTime - from < TimeSpan.FromSeconds(10) ? from.AddSeconds(10) : elapsedTime;
      }
      else
      {
         // Outside live mode the visible range comes from the view, and the axis end extends to
         // the elapsed time if the view ends earlier.
         samples = VisibleSamples();
         from = started;
         to = elapsedTime > ViewEnd ? elapsedTime : ViewEnd;
      }

      double? transitionFrom = null, transitionTo = null;
      DateTime? transientWindow = null;
      var caption = PhaseText;
      // Пока идёт окно записи переходного — границы и подпись по нему
      if (Run.LastTransition is { Evaluated: true } transition && transition.StepNumber == Run.Progress.StepNumber && IsRunning)
      {
         // Samples from the 2 seconds before the command; their finite frequencies are averaged
         // and passed as the setpoint value to the limit calculation.
         var window = Run.Fast(transition.CommandS - 2).Where(sample => sample.TimeS < transition.CommandS).ToList();
         var setpointCurrent = window.Where(sample => double.IsFinite(sample.F)).Select(sample => sample.F).ToList();
         // Only direct-current samples from the last second before the command feed the voltage
         // before the load change.
         var voltageNow = window.Where(sample => sample.IsDirect && sample.TimeS >= transition.CommandS - 1).Select(sample => sample.Udc).ToList();
         (transitionFrom, transitionTo) = TrialEvaluator.TransientLimits(Run.Description.Norms, Run.Description.Passport,
            transition.FromPercent, transition.ToPercent, setpointCurrent.Count > 0 ? setpointCurrent.Average() : null,
            Run.DroopForLimits, voltageNow.Count > 0 ? voltageNow.Average() : null);
         // The window starts 2 s before the command; for example, elapsed 130 s with the command
         // at 125 s shows 7 s into the window.
         transientWindow = started.AddSeconds(transition.CommandS - 2);
         caption = PhaseText + " · окно записи " + TrialLooks.Elapsed(elapsed - transition.CommandS + 2);
      }
      ChartCaption = caption;
      List<Wpf.Controls.ChartPoint>? currentUkPoints = null;
      // The last setpoint is repeated at the axis end so the line reaches the right edge instead
      // of stopping at the last change.
      if (setpointHistory.Count > 0)
      {
         currentUkPoints = [.. setpointHistory, new(to, setpointHistory[^1].Avg,
            setpointHistory[^1].Avg, setpointHistory[^1].Avg)];
      }
      SetCharts(samples, started, from, to, (transitionFrom, transitionTo), currentUkPoints, transientWindow);
      RefreshEnvelopes();
   }

   /// <summary>Конверт переходного: по идущему окну записи, а после него — по последнему
   /// записанному переходному.</summary>
   private void RefreshEnvelopes()
   {
      // Envelopes are drawn only for norms that have an envelope method.
      if (!HasEnvelopeMethod(Run.Description.Norms))
         return;
      var finished = Run.Outcome?.Steps ?? Run.Results;
      // The live window is used while the transition belongs to the current step and no result for
      // that step exists yet; StepIndex is zero-based and StepNumber one-based.
      if (IsRunning
         && Run.LastTransition is { Evaluated: true } transition && transition.StepNumber == Run.Progress.StepNumber
         && finished.All(result => result.StepIndex != transition.StepNumber - 1))
      {
         SetEnvelopes(Run.Description.Norms, Run.Fast(Math.Max(0, transition.CommandS - 0.5)),
            transition.CommandS, null, null, $"шаг {transition.StepNumber}, {Run.Progress.StepCaption}");
         return;
      }
      // Otherwise the most recent finished step with transients supplies its last transient; if
      // there is none, the envelopes are cleared.
      var last = finished.LastOrDefault(result => result.Transients.Count > 0);
      if (last is null)
      {
         ClearEnvelopes();
         return;
      }
      var transient = last.Transients[^1];
      // EnvelopeTransient supplies the measured drop and overshoot, which the live case leaves
      // null.
      var (_, drop, overshoot) = EnvelopeTransient(last, transient.StartS, transient.StartS);
      SetEnvelopes(Run.Description.Norms, Run.Fast(Math.Max(0, transient.StartS - 0.5)),
         transient.StartS, drop, overshoot, $"шаг {last.StepIndex + 1}, {last.Caption}");
   }

   /// <summary>Отсчёты видимого участка: короткий берётся из быстрого буфера, если тот его
   /// покрывает, иначе — весь прогон, прореженный.</summary>
   private IReadOnlyList<TrialSample> VisibleSamples()
   {
      // View bounds become seconds from the run start, clamped at zero.
      var from = Math.Max(0, (ViewStart - started).TotalSeconds);
      var to = (ViewEnd - started).TotalSeconds;
      if (to - from <= FastViewS)
      {
         var fast = Run.Fast(Math.Max(0, from - 1));
         // The fast buffer is used only if its first sample lies within one second of the view
         // start, that is, if it covers the whole range.
         if (fast.Count > 0 && fast[0].TimeS <= from + 1)
            return fast;
      }
      return WholeRunSamples();
   }

   /// <summary>Догружает посекундные отсчёты после последнего взятого и отдаёт весь прогон
   /// прореженным.</summary>
   private IReadOnlyList<TrialSample> WholeRunSamples()
   {
      // Asking from just after the last stored time keeps the boundary sample from being appended
      // twice.
      var extended = Run.Seconds(double.IsNegativeInfinity(wholeRunS) ? 0 : wholeRunS + 1e-6);
      if (extended.Count > 0)
      {
         wholeRun.AddRange(extended);
         wholeRunS = extended[^1].TimeS;
      }
      return Thin(wholeRun, WholeRunPoints);
   }

   /// <summary>Прореживание до примерно <paramref name="limit"/> точек: из каждой корзины —
   /// самое низкое и самое высокое напряжение в порядке времени; последний отсчёт остаётся.</summary>
   internal static IReadOnlyList<TrialSample> Thin(IReadOnlyList<TrialSample> samples, int limit)
   {
      // Non-finite voltages count as 0, so they never win the low or high comparison over real
      // negative or positive values.
      static double Voltage(TrialSample sample)
      {
         var value = sample.IsDirect ? sample.Udc : sample.Uab;
         return double.IsFinite(value) ? value : 0;
      }
      if (samples.Count <= limit)
      {
         // Short lists are returned as they are, with no copy made.
         return samples;
      }
      // For example, 10000 samples with a limit of 4000 give buckets of 5, with up to two points
      // from each, about 4000 in all.
      var bucket = (int)Math.Ceiling(samples.Count / (limit / 2d));
      var thinned = new List<TrialSample>(limit + 2);
      for (var start = 0; start < samples.Count; start += bucket)
      {
         var end = Math.Min(samples.Count, start + bucket);
         var low = start;
         var high = start;
         for (var index = start + 1; index < end; index++)
         {
            if (Voltage(samples[index]) < Voltage(samples[low])) low = index;
            if (Voltage(samples[index]) > Voltage(samples[high])) high = index;
         }
         // Adding the lower index first keeps the output in time order.
         thinned.Add(samples[Math.Min(low, high)]);
         if (low != high)
            thinned.Add(samples[Math.Max(low, high)]);
      }
      // The last sample is appended if the final bucket did not already end with it.
      if (thinned[^1].TimeS != samples[^1].TimeS)
         thinned.Add(samples[^1]);
      return thinned;
   }

   /// <summary>Каждое изменение задания — новая точка линии уставки на графике.</summary>
   private void TrackSetpoint()
   {
      if (Run.Status != TrialRunStatus.Running)
         return;
      // The value is in amperes for direct-current output and battery discharge, and in kilowatts
      // for generators; a battery with no discharge gives 0.
      var amps = !Battery
         ? Direct ? TargetA(Run.TargetKw) : Run.TargetKw
         : Run.Discharge?.Target.Value ?? 0;
      // A value that differs from the last point by less than 1e-6 adds no point.
      if (setpointHistory.Count > 0 && Math.Abs(setpointHistory[^1].Avg - amps) < 1e-6)
         return;
      var elapsedTime = started.AddSeconds(Run.Progress.ElapsedS);
      setpointHistory.Add(new(elapsedTime, amps, amps, amps));
   }

   /// <summary>Постоянный выход: ток нагрузки из задания в киловаттах при напряжении уставки и
   /// напряжении шага, если оно задано.</summary>
   private double TargetA(double kw)
   {
      var passport = Run.Description.Passport;
      // When the step sets no voltage of its own, the setpoint voltage is used for both arguments.
      return DcLoad.CurrentA(kw, passport.SetpointVoltageV, Run.Description.DcStepVoltageV ?? passport.SetpointVoltageV);
   }
}
