/*
 * Drives the trials section through a scripted genset trial and captures named screenshots along
 * the way, first in the light theme and then in the dark theme. It zeroes the selected group's
 * load, saves a three-step test program and fills in the launch form. It then starts, pauses,
 * stops and finishes the trial by executing view-model commands and answering their confirmation
 * dialogs. Afterwards it shows the results and the archive, and exports the protocol into the
 * given directory. Each shot is awaited in turn, so every capture sees the UI state set just
 * before it.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.ViewModels.Trials;
using MivoNia.App.Views;
using MivoNia.Cloud.Client;
using MivoNia.Core.Trials;
using MivoNia.Runtime;
using MivoNia.Wpf;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Serilog;
using Serilog.Extensions.Hosting;

namespace MivoNia.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The shot callback receives the image name, and directory receives the exported protocol
    /// files.
    /// </summary>
    private async Task RunGensetTrialSnapshotAsync(MainViewModel viewModel, Func<string, Task> shot, string directory)
    {
        var trials = viewModel.Trials;
        // The method does nothing unless a trial service, a launch form and a selected group are
        // all present.
        if (runtime?.Trials is { } trialService && trials.Launch is { } launch && viewModel.Groups.SelectedGroup?.Group is { } trialGroup)
        {
            ThemeManager.Apply(ThemeKind.Light);
            try
            {
                // A setpoint of 0 removes the group's load before the trial, and a failure here is
                // only logged so the script still runs.
                _ = await trialGroup.ApplySetpointAsync(0, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Самопроверка: нагрузка группы перед испытанием не снята");
            }
            await Task.Delay(2500);

            var testProgram = new MivoNia.Core.Trials.TrialProgram
            {
                Id = "snapshot",
                Name = "Самопроверка: наброс 50 % и 100 %",
                Basis = "самопроверка интерфейса",
                DefaultNormSet = "iso8528-5-g2",
                Steps =
                [
                    MakeStep("Холостой ход", 0, HoldMode.TimeAfterSettled, 0, StepChecks.Steady),
                    MakeStep("Наброс 0 → 50 %", 50, HoldMode.Time, 300, StepChecks.Transient | StepChecks.Steady),
                    MakeStep("Наброс 50 → 100 %", 100, HoldMode.Time, 5, StepChecks.Transient | StepChecks.Steady)
                ]
            };
            // The program is added to the collection and then persisted, and Reload must come
            // after that so launch.Programs contains the "snapshot" id; otherwise First would
            // throw.
            var programs = trialService.Programs;
            programs.SaveProgram(testProgram);
            trialService.SavePrograms(programs);
            launch.Reload(trialGroup.Id);
            launch.SelectedProgram = launch.Programs.First(option => option.Id == testProgram.Id);
            // This assumes the reloaded launch has at least one unit, because Units[0] throws on
            // an empty list.
            launch.SelectedUnit = launch.Units[0];
            launch.Passport.Name = "ДГУ (самопроверка)";
            launch.Passport.SerialNumber = "0001";
            // NominalW is divided by 1000 to give the rated power in kW, so 100000 W becomes 100.
            launch.Passport.RatedPower = TrialText.Number(trialGroup.NominalW / 1000, 3);
            launch.Passport.MaxStepUp = "100";
            launch.Passport.MaxStepDown = "25";
            launch.TesterName = "Иванов И. И.";
            launch.Customer = "ООО «Заказчик»";
            launch.FanSupplyOptions.First(choice => choice.Supply == FanSupply.TestedSource).IsSelected = true;
            // Clearing first means the only rows are the ones added by AddGroupMetersCommand, and
            // each of them gets the same meter template and filled-in errors.
            launch.Equipment.Clear();
            launch.AddGroupMetersCommand.Execute(null);
            foreach (var row in launch.Equipment)
            {
                row.Template = EquipmentRow.Templates.First(option => option.Id == "satec-pm130-plus");
                row.FillErrorsCommand.Execute(null);
            }
            launch.SelectedEquipment = launch.Equipment.FirstOrDefault();
            viewModel.CurrentSection = "trials";
            trials.OpenLaunch(trialGroup.Id);
            launch.SelectedPage = 2;
            await Task.Delay(500);
            if (mainWindow is { } launchWindow) ScrollToStart(launchWindow);
            await shot("18-0-trials-equipment-errors");
            launch.SelectedPage = launch.Pages.Count - 1;

            launch.CheckCommand.Execute(null);
            await shot("18-trials-check");

            // The command is started but not awaited, so the pending confirmation dialog can be
            // captured and confirmed; only then is the start operation awaited.
            var startOperation = launch.StartCommand.ExecuteAsync(null);
            await shot("18a-trials-confirm");
            viewModel.Dialog?.ConfirmCommand.Execute(null);
            await startOperation;
            // Nine seconds of running data accumulate before the running shot.
            await Task.Delay(9000);
            await shot("18b-trials-running");
            if (viewModel.TrialHub.Progress is { } paused)
            {
                // Фиксированное окно: плавающее окно следило бы за концом данных
                // и стирало демонстрацию паузы на хвосте.
                paused.UserViewChangedCommand.Execute(null);
                // Example: if ViewEnd is 12:00:30, the view becomes 12:00:12 to 12:00:27, a
                // 15-second window that ends 3 seconds before the latest data.
                var end = paused.ViewEnd.AddSeconds(-3);
                paused.ViewStart = end.AddSeconds(-15);
                paused.ViewEnd = end;
                await Task.Delay(1500);
                await shot("18b0-trials-chart-paused");
                paused.GoLiveCommand.Execute(null);
            }
            if (viewModel.TrialHub.Progress is { } visible && trialService.Current is { } current)
            {
                await WaitUntilAsync(() => current.CanFinishStep, 60);
                var stopOperation = visible.StopCommand.ExecuteAsync(null);
                await shot("18b2-trials-stop-confirm");
                // Cancelling the stop dialog leaves the trial running, so the same trial can then
                // be finished step by step below.
                viewModel.Dialog?.CancelCommand.Execute(null);
                await stopOperation;
            }
            viewModel.CurrentSection = "console";
            SetGroupTab(viewModel, 0);
            await shot("18b1-trials-tile");
            viewModel.CurrentSection = "trials";
            trials.OpenProgress();
            if (trialService.Current is { } continuing)
            {
                await WaitUntilAsync(() => continuing.CanFinishStep, 60);
                if (viewModel.TrialHub.Progress is { } finishing)
                {
                    // As with start, the finish command stays pending while its dialog is captured
                    // and confirmed.
                    var finishOperation = finishing.FinishStepCommand.ExecuteAsync(null);
                    await shot("18b3-trials-finish-confirm");
                    viewModel.Dialog?.ConfirmCommand.Execute(null);
                    await finishOperation;
                }
                // The script waits for completion or 3 minutes, whichever comes first, and it
                // carries on without error if the trial is still running.
                await Task.WhenAny(continuing.Completion, Task.Delay(TimeSpan.FromMinutes(3)));
            }

            await Task.Delay(1500);
            await shot("18c-trials-finished");
            if (viewModel.TrialHub.Progress is { } result)
            {
                // Picks the second result, or null if there are fewer than two.
                result.SelectedResult = result.Results.Skip(1).FirstOrDefault();
                await shot("18d-trials-finished-details");
                result.BottomTab = 1;
                await shot("18d1-trials-events");
                result.BottomTab = 0;
            }
            trials.SelectedTab = TrialsSectionViewModel.ProtocolsTab;
            await Task.Delay(1500);
            await shot("18e-trials-archive");
            if (trials.Archive is { } archive)
            {
                await archive.OpenCommand.ExecuteAsync(null);
                if (archive.Viewer is { } viewer)
                    viewer.SelectedResult = viewer.Results.Skip(1).FirstOrDefault();
                await shot("18f-trials-archive-view");
                if (archive.Viewer is { } zoomed)
                {
                    zoomed.UserViewChangedCommand.Execute(null);
                    // Example: a 0–90 s view moves its start forward by 30 s, leaving the last two
                    // thirds as the zoomed range.
                    zoomed.ViewStart = zoomed.ViewStart.AddSeconds((zoomed.ViewEnd - zoomed.ViewStart).TotalSeconds / 3);
                    await shot("18f2-trials-archive-zoom");
                    zoomed.GoLiveCommand.Execute(null);
                }
                // The same archived trial is exported twice, as PDF and as DOCX, into the
                // screenshot directory.
                await archive.SaveProtocolAsync(Path.Combine(directory, "18i-protocol.pdf"), false, false);
                await archive.SaveProtocolAsync(Path.Combine(directory, "18i-protocol.docx"), false, false);
                await shot("18i-trials-protocol-saved");
            }
            // The remaining shots repeat the progress and launch views in the dark theme, opening
            // the launch form with no group id.
            ThemeManager.Apply(ThemeKind.Dark);
            trials.OpenProgress();
            await shot("18g-dark-trials");
            trials.OpenLaunch(null);
            launch.SelectedPage = 1;
            await shot("18h-dark-trials-launch");
            if (mainWindow is { } window)
            {
                ScrollToEnd(window);
                await shot("18h2-dark-trials-launch-end");
            }
        }
    }
}
