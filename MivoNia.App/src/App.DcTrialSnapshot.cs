/*
 * Drives the running app through one full 27 V DC-source trial as a scripted self-check, taking a
 * named snapshot through the shot callback at each stage. It browses the norms and program
 * library, then clears the selected group's load. Next it saves a five-step program and fills in
 * the launch passport, equipment and program choice. It then starts the run, confirms the dialog
 * that start raises, waits for results, and saves the archived protocol into the given directory.
 * View-model state set early, such as the selected tab, page and program, carries into the later
 * steps, so the order of the steps matters.
 */
using System.IO;
using System.Windows;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.ViewModels.Trials;
using MivoNia.Presentation;
using MivoNia.Wpf;

namespace MivoNia.App;

public partial class App : Application
{
    /// <summary>
    /// Самопроверка интерфейса на испытании источника 27 В: проходит разделы испытаний, запускает испытание,
    /// сама подтверждает паузу подтверждения и снимает кадры каждого этапа; протокол сохраняется в PDF и DOCX.
    /// </summary>
    private async Task RunDcTrialSnapshotAsync(MainViewModel viewModel, Func<string, Task> shot, string directory)
    {
        // Without a trials service or a selected group nothing can be launched, so the method
        // returns before any snapshot is taken.
        var trials = viewModel.Trials;
        var groups = viewModel.Groups.SelectedGroup?.Group;
        var trialService = runtime?.Trials;
        if (trialService == null || groups == null)
        {
            return;
        }
        // Most snapshots use the light theme; the dark theme is applied only at the end for one
        // closing shot.
        ThemeManager.Apply(ThemeKind.Light);
        viewModel.CurrentSection = "trials";
        trials.SelectedTab = TrialsSectionViewModel.LibraryTab;
        // The library page is set before an item is picked from the norms list; the programs list
        // is picked after it is set back to 0.
        trials.LibraryPage = 1;
        if (trials.Norms is { } norms && norms.Items.FirstOrDefault(item => item.Id == "gost-r-54073-27") is { } defaultNorms)
        {
            norms.SelectedItem = defaultNorms;
            await shot("21a-dc-norms-rows");
            if (norms.Editor is { } editor)
            {
                // Tab 1 of the norms editor is shown with its first envelope; if there are no
                // envelopes, the selection becomes null.
                editor.SelectedTab = 1;
                editor.SelectedEnvelope = editor.Envelopes.FirstOrDefault();
                await shot("21b-dc-norms-envelope");
            }
        }

        trials.LibraryPage = 0;
        if (trials.Programs is { } programsView && programsView.Items.FirstOrDefault(item => item.Id == "d1") is { } sample)
        {
            programsView.SelectedItem = sample;
            await shot("21c-dc-program-d1");
        }

        try
        {
            // A setpoint of 0 removes the group's load before the trial; a failure here is only
            // logged, and the script carries on.
            await groups.ApplySetpointAsync(0);
        }
        catch (Exception error)
        {
            Serilog.Log.Warning(error, "Самопроверка: нагрузка группы перед испытанием не снята");
        }

        await Task.Delay(2500);
        // Программа из 5 шагов: холостой ход, наброс, сброс, ограничение тока и запуск.
        var program = new MivoNia.Core.Trials.TrialProgram
        {
            Id = "snapshot-dc",
            Name = "Самопроверка 27 В: переходы, ограничение, запуск",
            Basis = "самопроверка интерфейса",
            ObjectKind = MivoNia.Core.Trials.TrialObjectKind.DcSource,
            NormSets = ["gost-r-54073-27", "dc-none"],
            DefaultNormSet = "gost-r-54073-27",
            Steps = new List<MivoNia.Core.Trials.TrialStep>
            {
                new() { Caption = "Холостой ход", Level = 0, Hold = MivoNia.Core.Trials.HoldMode.UntilSettled, HoldS = 0,
                    Checks = MivoNia.Core.Trials.StepChecks.Steady, Approach = MivoNia.Core.Trials.StepApproach.Auto, LevelUnit = MivoNia.Core.Trials.LevelUnit.Percent },
                new() { Caption = "Наброс 0 → 100 %", Level = 100, Hold = MivoNia.Core.Trials.HoldMode.TimeAfterSettled, HoldS = 10,
                    Checks = MivoNia.Core.Trials.StepChecks.Transient, Approach = MivoNia.Core.Trials.StepApproach.Jump, LevelUnit = MivoNia.Core.Trials.LevelUnit.Percent },
                new() { Caption = "Сброс 100 → 50 %", Level = 50, Hold = MivoNia.Core.Trials.HoldMode.TimeAfterSettled, HoldS = 10,
                    Checks = MivoNia.Core.Trials.StepChecks.Transient, Approach = MivoNia.Core.Trials.StepApproach.Jump, LevelUnit = MivoNia.Core.Trials.LevelUnit.Percent },
                new() { Caption = "Ограничение тока: 110 % тока ограничения", Level = 110, Hold = MivoNia.Core.Trials.HoldMode.Time, HoldS = 5,
                    Checks = MivoNia.Core.Trials.StepChecks.CurrentLimit, Approach = MivoNia.Core.Trials.StepApproach.Auto, LevelUnit = MivoNia.Core.Trials.LevelUnit.CurrentLimitPercent },
                new() { Caption = "Запуск двигателя", Level = 0, Hold = MivoNia.Core.Trials.HoldMode.Time, HoldS = 3,
                    Checks = MivoNia.Core.Trials.StepChecks.EngineStart, Approach = MivoNia.Core.Trials.StepApproach.ManufacturerSteps, LevelUnit = MivoNia.Core.Trials.LevelUnit.Percent },
            },
        };
        // Программа добавляется к уже сохранённым.
        var programs = trialService.Programs;
        // SaveProgram adds to the collection read from the service, and SavePrograms then persists
        // that whole collection.
        programs.SaveProgram(program);
        trialService.SavePrograms(programs);
        trials.OpenLaunch(groups.Id);
        if (trials.Launch is not { } launch)
        {
            return;
        }
        // The launch view is reloaded for this group before use. Units[0] throws if the group has
        // no units.
        launch.Reload(groups.Id);
        launch.SelectedUnit = launch.Units[0];
        var passport = launch.Passport;
        // The object kind option is matched by the enum member's name, so First throws if no
        // DcSource option is offered.
        passport.SelectedObjectKind = passport.ObjectKinds.First(option => option.Id == nameof(MivoNia.Core.Trials.TrialObjectKind.DcSource));
        passport.SelectedDcKind = passport.DcKinds[0];
        passport.Name = "АПА-50, выход 28,5 В (самопроверка)";
        passport.SerialNumber = "0027";
        passport.RatedVoltage = "28,5";
        passport.RatedCurrent = "400";
        passport.CurrentLimit = "1000";
        passport.MaxStepUp = "100";
        passport.MaxStepDown = "100";
        // The start profile is cleared first so the three current/duration stages below replace
        // any earlier rows instead of adding to them.
        passport.StartProfile.Clear();
        foreach (var (current, duration) in new[] { ("900", "2"), ("700", "3"), ("400", "3") })
        {
            passport.StartProfile.Add(new StartStageRow { Current = current, Duration = duration });
        }

        launch.TesterName = "Иванов И. И.";
        launch.Customer = "ООО «Аэропорт»";
        launch.FanSupplyOptions.First(choice => choice.Supply == MivoNia.Core.Trials.FanSupply.SeparateNetwork).IsSelected = true;
        // The equipment list is emptied and then refilled from the group's meters by the command.
        launch.Equipment.Clear();
        launch.AddGroupMetersCommand.Execute(null);
        launch.SelectedPage = 0;
        await shot("21d-dc-launch-passport");
        // Each scrolling block runs only when the main window exists, and it scrolls back to the
        // top so the next snapshot starts from the start of the page.
        if (mainWindow is { } passportWindow)
        {
            ScrollTo(passportWindow, 620);
            await shot("21d1-dc-launch-passport-rating");
            ScrollToEnd(passportWindow);
            await shot("21d2-dc-launch-passport-end");
            ScrollToStart(passportWindow);
        }

        launch.SelectedPage = 1;
        // Program d1 is selected with every option checked only to be photographed; the trial
        // itself runs the program saved above.
        if (launch.Programs.FirstOrDefault(option => option.Id == "d1") is { } launchProgram)
        {
            launch.SelectedProgram = launchProgram;
            foreach (var choice in launch.ProgramOptions)
            {
                choice.IsChecked = true;
            }

            await shot("21e-dc-launch-program-d1");
            if (mainWindow is { } launchProgramWindow)
            {
                ScrollToEnd(launchProgramWindow);
                await shot("21e2-dc-launch-interruption");
                ScrollToStart(launchProgramWindow);
            }
        }

        // If the saved program is missing from the launch list, the current selection is kept.
        launch.SelectedProgram = launch.Programs.FirstOrDefault(option => option.Id == program.Id) ?? launch.SelectedProgram;

        // The last page holds the pre-start check, which runs before the start command.
        launch.SelectedPage = launch.Pages.Count - 1;
        launch.CheckCommand.Execute(null);
        await shot("21f-dc-launch-check");
        // The start task is not awaited at once because it waits on a confirmation dialog. The 600
        // ms delay lets that dialog open before it is confirmed, and if no dialog is open, nothing
        // is confirmed.
        var running = launch.StartCommand.ExecuteAsync(null);
        await Task.Delay(600);
        viewModel.Dialog?.ConfirmCommand.Execute(null);
        await running;
        // Without a current run there is nothing to watch, so the script stops here.
        if (trialService.Current is not { } run)
        {
            return;
        }
        trials.OpenProgress();
        await WaitUntilAsync(() => run.Completion.IsCompleted, 120);
        await Task.Delay(1500);
        await shot("21g-dc-running");
        if (mainWindow is { } runningWindow)
        {
            ScrollToEnd(runningWindow);
            await shot("21g2-dc-running-envelope");
            ScrollToStart(runningWindow);
        }
        // This waits until some result carries start data, which the engine-start step produces.
        await WaitUntilAsync(() => run.Results.Any(result => result.Start is not null), 120);
        await Task.Delay(800);
        await shot("21h-dc-running-start");

        // This waits for the run to finish, or for three minutes, whichever comes first; a timeout
        // is not treated as an error.
        await Task.WhenAny(run.Completion, Task.Delay(TimeSpan.FromMinutes(3)));
        await Task.Delay(1500);
        if (mainWindow is { } completedWindow)
        {
            ScrollToStart(completedWindow);
        }
        await shot("21i-dc-finished");
        var progress = viewModel.TrialHub.Progress;
        if (progress is not null)
        {
            // Result indexes follow the program's step order: Skip(4) is the fifth step, the
            // engine start, Skip(3) is the current limit, and Skip(1) is the 0 → 100 % load jump.
            // FirstOrDefault gives null if there are fewer results.
            progress.SelectedResult = progress.Results.Skip(4).FirstOrDefault();
            if (mainWindow is { } startWindow)
            {
                ScrollToEnd(startWindow);
            }
            await shot("21j-dc-finished-start-details");
            progress.SelectedResult = progress.Results.Skip(3).FirstOrDefault();
            await shot("21j2-dc-finished-limit-details");
            progress.SelectedResult = progress.Results.Skip(1).FirstOrDefault();
            await shot("21j3-dc-finished-transient-details");
            if (mainWindow is { } detailsWindow)
            {
                ScrollToStart(detailsWindow);
            }
        }
        trials.SelectedTab = TrialsSectionViewModel.ProtocolsTab;
        // The delay gives the protocols tab time to appear before the archive is opened.
        await Task.Delay(1500);
        if (trials.Archive is { } archive)
        {
            await archive.OpenCommand.ExecuteAsync(null);
            if (archive.Viewer is { } viewer)
            {
                viewer.SelectedResult = viewer.Results.Skip(1).FirstOrDefault();
                await shot("21k-dc-archive-transient");
                // The start chart is found by an ordinal, case-sensitive prefix match on its
                // title.
                if (viewer.ChartOptions.FirstOrDefault(option => option.Title.StartsWith("запуск двигателя", StringComparison.Ordinal)) is { } startChart)
                {
                    viewer.SelectedChartOption = startChart;
                    await shot("21k2-dc-archive-start");
                }
            }
            // The two saves differ only in the file extension.
            await archive.SaveProtocolAsync(Path.Combine(directory, "21l-dc-protocol.pdf"), false, false);
            await archive.SaveProtocolAsync(Path.Combine(directory, "21l-dc-protocol.docx"), false, false);
        }

        ThemeManager.Apply(ThemeKind.Dark);
        // The progress view is reopened under the dark theme for the final snapshot.
        trials.OpenProgress();
        await shot("21m-dark-dc-finished");
    }
}
