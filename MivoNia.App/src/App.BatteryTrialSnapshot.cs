/*
 * Drives the app through a complete battery trial and captures a named screenshot at each stage:
 * library norm and program, the launch wizard pages, live progress, end-of-discharge data entry,
 * finished results and the archive viewer. It then saves protocol and act files and takes a final
 * dark-theme capture. Every capture goes through the shot callback and is awaited before the next
 * state change. The steps run strictly in order through the trials section, the launch view model,
 * the running trial taken from the trial service, and the archive. They share state through the
 * main view model and the mainWindow field used for scrolling.
 */
using System.IO;
using System.Windows;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.ViewModels.Trials;
using MivoNia.App.Views;
using MivoNia.Cloud.Client;
using MivoNia.Core.Trials;
using MivoNia.Presentation.Trials;
using MivoNia.Runtime.Groups;
using MivoNia.Runtime.Trials;


using MivoNia.Wpf;
using Serilog;
using System.Windows.Media.Animation;
namespace MivoNia.App;

public partial class App : Application
{
    /// <summary>
    /// Returns without capturing anything when there is no trial service or no selected group. The
    /// group supplies both the setpoint call and the id used to open the launch.
    /// </summary>
    private async Task RunBatteryTrialSnapshotAsync(MainViewModel viewModel, string directory, Func<string, Task> shot)
    {
        var trials = viewModel.Trials;
        if (runtime?.Trials is not { } trialService ||
            viewModel.Groups.SelectedGroup?.Group is not { } group)
            return;

        // Light theme is forced for all captures up to the last one, which switches to dark, so
        // the app is left in the dark theme.
        ThemeManager.Apply(ThemeKind.Light);
        viewModel.CurrentSection = "trials";
        trials.SelectedTab = TrialsSectionViewModel.LibraryTab;
        // Norms are looked up with the library on page 1 and programs with it on page 0. A capture
        // is skipped when its item id is not found.
        trials.LibraryPage = 1;
        if (trials.Norms is { } norms &&
            norms.Items.FirstOrDefault(item => item.Id == "battery-service") is { } norm)
        {
            norms.SelectedItem = norm;
            await shot("22a-battery-norms");
        }
        trials.LibraryPage = 0;
        if (trials.Programs is { } programs &&
            programs.Items.FirstOrDefault(item => item.Id == "b1") is { } program)
        {
            programs.SelectedItem = program;
            await shot("22b-battery-program-b1");
        }

        // A failed zero setpoint is only logged and the run continues. The 2.5-second pause
        // follows either way.
        try { await group.ApplySetpointAsync(0); }
        catch (Exception exception) { Log.Warning(exception, "Самопроверка: нагрузка группы перед испытанием не снята"); }
        await Task.Delay(2500);

        trials.OpenLaunch(group.Id);
        if (trials.Launch is not { } launch)
            return;

        launch.Reload(group.Id);
        // Throws if the reloaded launch has no units. Likewise First below throws when no
        // "Battery" object kind exists.
        launch.SelectedUnit = launch.Units[0];
        var passport = launch.Passport;
        passport.SelectedObjectKind = passport.ObjectKinds.First(option => option.Id == "Battery");
        passport.SelectedBatteryKind = passport.BatteryKindOptions[0];
        passport.Name = "Батарея 12 × 2 В (самопроверка)";
        passport.SerialNumber = "АБ-012";
        passport.Manufacturer = "—";
        // Passport fields take strings in the decimal-comma format the UI uses, e.g. "0,04" hours.
        passport.CellCount = "12";
        passport.RatedCapacity = "12";
        passport.DischargeHours = "0,04";
        passport.AutonomyMinutes = "1";
        passport.AutonomyLoad = "300";
        passport.HasLine = true;
        passport.CrossSection = "95";
        passport.CablesPerPhase = "1";
        passport.LineLength = "3";
        launch.TesterName = "Иванов И. И.";
        launch.Customer = "ООО «Подстанция»";
        launch.FanSupplyOptions.First(choice => choice.Supply == FanSupply.TestedSource).IsSelected = true;
        // Clearing first means the equipment list ends up holding only what AddGroupMetersCommand
        // adds.
        launch.Equipment.Clear();
        launch.AddGroupMetersCommand.Execute(null);
        launch.SelectedPage = 0;
        await shot("22c-battery-launch-passport");
        // Scroll captures happen only when a main window exists, and the view is scrolled back to
        // the top before the next page.
        if (mainWindow is { } launchWindow)
        {
            ScrollTo(launchWindow, 560);
            await shot("22c1-battery-launch-passport-rating");
            passport.SelectedCorrection = passport.CorrectionOptions.First(option => option.Id == "Rd34");
            await shot("22c2-battery-launch-passport-rd");
            ScrollToStart(launchWindow);
        }
        launch.SelectedPage = 1;
        if (launch.Programs.FirstOrDefault(option => option.Id == "b1") is { } debugProgram)
            launch.SelectedProgram = debugProgram;
        await shot("22d-battery-launch-program");
        launch.SelectedPage = 3;
        launch.ChargerDisconnected = true;
        launch.BatteryTemperature = "22";
        // Twelve readings, one per line, matching the CellCount of "12".
        launch.CellVoltagesBefore = string.Join(Environment.NewLine,
        [
            "2,12", "2,13", "2,12", "2,11", "2,12", "2,12",
            "2,10", "2,12", "2,13", "2,12", "2,12", "2,11"
        ]);
        await shot("22e-battery-launch-conditions");
        // The last page is Pages.Count - 1. The check is run before start so its result is visible
        // in the capture.
        launch.SelectedPage = launch.Pages.Count - 1;
        launch.CheckCommand.Execute(null);
        await shot("22f-battery-launch-check");
        // The start task is held rather than awaited so that, after 600 ms, the confirmation
        // dialog can be captured and confirmed before start is awaited.
        Task start = launch.StartCommand.ExecuteAsync(null);
        await Task.Delay(600);
        await shot("22g-battery-launch-confirm");
        viewModel.Dialog?.ConfirmCommand.Execute(null);
        await start;

        // The running trial exists only after start completes. Without it there is nothing to
        // follow, so the method stops.
        if (trialService.Current is not { } running)
            return;

        trials.OpenProgress();
        await WaitUntilAsync(() => running.Status == TrialRunStatus.Running, 150);
        if (viewModel.TrialHub.Progress is { } launchProgress)
        {
            launchProgress.TemperatureReading = "23";
            launchProgress.AddTemperatureReadingCommand.Execute(null);
        }
        await Task.Delay(1000);
        if (mainWindow is { } window)
            ScrollToStart(window);
        await Task.Delay(300);
        await shot("22h-battery-running");
        if (viewModel.TrialHub.Progress is { } liveProgress)
        {
            // Switches to the last chart option for one capture, then restores the first for later
            // captures.
            liveProgress.SelectedChartOption = liveProgress.ChartOptions.LastOrDefault();
            await Task.Delay(800);
            await shot("22h2-battery-running-whole");
            liveProgress.SelectedChartOption = liveProgress.ChartOptions.FirstOrDefault();
        }
        // The end-data step applies only while the trial waits for battery end data. A trial
        // already finished skips straight to the later waits.
        await WaitUntilAsync(() => running.WaitingBatteryEnd || running.Status == TrialRunStatus.Finished, 240);
        await Task.Delay(1500);
        if (viewModel.TrialHub.Progress is { } progress)
        {
            progress.BatteryEndTemperature = "24";
            progress.CellVoltagesAfter = string.Join(Environment.NewLine,
            [
                "1,83", "1,84", "1,82", "1,80", "1,83", "1,83",
                "1,79", "1,83", "1,84", "1,82", "1,83", "1,81"
            ]);
            if (mainWindow is { } windowBeforeEndData)
                ScrollToStart(windowBeforeEndData);
            await Task.Delay(300);
            await shot("22i-battery-end-data");
            progress.FinishBatteryEndCommand.Execute(null);
        }
        // Completion is raced against a one-minute delay, so the remaining captures still run if
        // the trial never completes.
        await Task.WhenAny(running.Completion, Task.Delay(TimeSpan.FromMinutes(1)));
        await Task.Delay(1500);
        if (mainWindow is { } finishedWindow)
            ScrollToStart(finishedWindow);
        await shot("22j-battery-finished");
        if (viewModel.TrialHub.Progress is { } result)
        {
            result.SelectedResult = result.Results.FirstOrDefault();
            if (mainWindow is { } finishedWindowForDetails)
                ScrollToEnd(finishedWindowForDetails);
            await shot("22j2-battery-finished-details");
            if (mainWindow is { } finishedWindowDetailsDone)
                ScrollToStart(finishedWindowDetailsDone);
        }
        trials.SelectedTab = TrialsSectionViewModel.ProtocolsTab;
        await Task.Delay(1500);
        if (trials.Archive is { } archive)
        {
            await archive.OpenCommand.ExecuteAsync(null);
            if (archive.Viewer is { } viewer)
            {
                viewer.SelectedResult = viewer.Results.FirstOrDefault();
                await shot("22k-battery-archive");
            }
            // Protocol and act saves differ only in file name and the third argument, which is
            // true for the act.
            await archive.SaveProtocolAsync(Path.Combine(directory, "22l-battery-protocol.pdf"), false, false);
            await archive.SaveProtocolAsync(Path.Combine(directory, "22l-battery-protocol.docx"), false, false);
            await archive.SaveProtocolAsync(Path.Combine(directory, "22l2-battery-act.pdf"), false, true);
            await archive.SaveProtocolAsync(Path.Combine(directory, "22l2-battery-act.docx"), false, true);
        }
        ThemeManager.Apply(ThemeKind.Dark);
        // Reopens progress after the theme switch so the dark capture shows the finished trial
        // view.
        trials.OpenProgress();
        await shot("22m-dark-battery-finished");
    }
}
