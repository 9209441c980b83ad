/*
 * Drives the running app through an aerodrome trial walkthrough and hands a named frame to the
 * shot callback at each stage. It switches to the light theme and shows a norm set and the ready
 * program from the library. It then idles the selected group, saves a short self-check program,
 * fills the launch passport, checks and starts the trial, and waits for it to end. After that it
 * opens the archive and writes the protocol as PDF and DOCX into the given directory. The order
 * matters: the launch page is opened before its passport is filled, and the trial is started
 * before the progress and archive frames.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MivoNia.Cloud.Client;
using MivoNia.Core.Trials;
using MivoNia.App.Services;
using MivoNia.App.ViewModels;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.ViewModels.Trials;
using MivoNia.App.Views;
using MivoNia.Runtime;
using MivoNia.Runtime.Trials;
using MivoNia.Wpf;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace MivoNia.App;

public partial class App : Application
{
    /// <summary>
    /// Each shot is awaited, so a frame is taken before the next state change.
    /// </summary>
    private async Task RunAerodromeTrialSnapshotAsync(MainViewModel viewModel, string directory, Func<string, Task> shot)
    {
        var trials = viewModel.Trials;
        // With no trial service or no selected group the method returns at once and no frame is
        // taken.
        if (runtime?.Trials is not { } trialService || viewModel.Groups.SelectedGroup?.Group is not { } group)
        {
            return;
        }

        // Шаг 1: нормы.
        ThemeManager.Apply(ThemeKind.Light);
        viewModel.CurrentSection = "trials";
        trials.SelectedTab = TrialsSectionViewModel.LibraryTab;
        trials.LibraryPage = 1;

        // The norm frames are taken only when a norm set with this id is listed; otherwise the
        // walkthrough moves straight on to programs.
        if (trials.Norms is { } normSets
            && normSets.Items.FirstOrDefault(item => item.Id == "gost-r-54073-115") is { } macBrake)
        {
            normSets.SelectedItem = macBrake;
            await shot("20a-aero-norms-rows");

            if (normSets.Editor is { } editor)
            {
                // Tab 1 shows envelopes: the first envelope with its last point is shown first,
                // then the second envelope, which is null when fewer than two exist.
                editor.SelectedTab = 1;
                editor.SelectedEnvelope = editor.Envelopes.FirstOrDefault();
                // The null-conditional assignment does nothing when there is no envelope.
                editor.SelectedEnvelope?.SelectedPoint = editor.SelectedEnvelope.Points.LastOrDefault();
                await shot("20b-aero-norms-envelope-voltage");
                editor.SelectedEnvelope = editor.Envelopes.Skip(1).FirstOrDefault();
                await shot("20c-aero-norms-envelope-frequency");
            }
        }

        // Шаг 2–3: готовая программа А1 — выбор из библиотеки и проверка.
        trials.LibraryPage = 0;

        if (trials.Programs is { } programs
            && programs.Items.FirstOrDefault(item => item.Id == "a1") is { } macProgram)
        {
            programs.SelectedItem = macProgram;
            await shot("20d-aero-program-a1");
        }

        // Группа перед опытом — холостой ход, отдельной командой: нагрузка
        // могла остаться с прошлого прогона.
        try
        {
            // The idle setpoint is sent on its own, before the program runs; a failure is only
            // logged as a warning and the walkthrough carries on.
            await group.ApplySetpointAsync(0);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Самопроверка: нагрузка группы перед испытанием не снята");
        }

        // Счётчики успевают увидеть холостой ход, до применения А1.
        await Task.Delay(2_500);

        // Промежуточные шаги коротки — снимок делает только программа и запуск.
        var step = StepChecks.Transient;
        // One idle step held by time, with steady checks, then three jump steps, each held 10
        // after settling and checked with transient checks.
        var program = new TrialProgram
        {
            Id = "snapshot-aero",
            Name = "Самопроверка 400 Гц: наброс и сброс",
            Basis = "самопроверка интерфейса",
            ObjectKind = TrialObjectKind.Aerodrome,
            NormSets = new() { "gost-r-54073-115", "gost-r-54073-230" },
            DefaultNormSet = "gost-r-54073-115",
            Steps = new()
            {
                MakeStep("Холостой ход", 0, HoldMode.Time, 0, StepChecks.Steady, StepApproach.Auto),
                MakeStep("Наброс 0 → 50 %", 50, HoldMode.TimeAfterSettled, 10, step, StepApproach.Jump),
                MakeStep("Сброс 50 → 10 %", 10, HoldMode.TimeAfterSettled, 10, step, StepApproach.Jump),
                MakeStep("Наброс 10 → 100 %", 100, HoldMode.TimeAfterSettled, 10, step, StepApproach.Jump),
            },
        };
        // The program goes into the service's program document, which is then saved, before the
        // launch page is opened, so the lookup by this id further down can find it.
        var document = trialService!.Programs;
        document.SaveProgram(program);
        trialService.SavePrograms(document);

        // Шаг 4: паспорт в эксплуатационном режиме.
        trials.OpenLaunch(group.Id);

        if (trials.Launch is { } launch)
        {
            launch.Reload(group.Id);
            // These index lookups assume non-empty lists (and at least two object and aerodrome
            // kinds); an empty list throws here and ends the walkthrough with an exception.
            launch.SelectedUnit = launch.Units[0];
            var passport = launch.Passport;
            passport.SelectedObjectKind = passport.ObjectKinds[1];
            passport.SelectedAerodromeKind = passport.AerodromeKinds[1];
            passport.SelectedAerodromeVoltage = passport.AerodromeVoltages[0];
            passport.Name = "АПА (самопроверка)";
            passport.SerialNumber = "0400";
            // Nominal power is divided by 1000 and by the same 0.8 as the power factor below, then
            // formatted to one decimal, so 60 000 gives 75.
            passport.RatedApparent = TrialText.Number(group.NominalW / 1_000 / 0.8, 1);
            passport.RatedPowerFactor = "0,8";
            passport.MaxStepUp = "100";
            passport.MaxStepDown = "100";
            launch.TesterName = "Иванов И. И.";
            launch.Customer = "ООО «Аэропорт»";
            // First throws if no option has the tested-source supply.
            launch.FanSupplyOptions.First(choice => choice.Supply == FanSupply.TestedSource).IsSelected = true;

            // Поверенное СИ добавляется кнопкой, чтобы в паспорте появилась
            // поверка.
            launch.Equipment.Clear();
            // Equipment is cleared first so the command fills an empty list with the group's
            // meters.
            launch.AddGroupMetersCommand.Execute(null);

            launch.SelectedPage = 0;
            await shot("20e-aero-launch-passport");

            // Второй кадр паспорта — низ страницы: отчёт, мощности и
            // оборудование должны оставаться видны.
            if (mainWindow is { } passportWindow)
            {
                ScrollToEnd(passportWindow);
                await shot("20e2-aero-launch-passport-end");
            }

            // Шаг 5: программу и нормы выбираем из готовых
            // и сверяем до запуска.
            launch.SelectedPage = 1;
            if (launch.Programs.FirstOrDefault(option => option.Id == "a1") is { } option)
            {
                launch.SelectedProgram = option;
                var overload = launch.ProgramOptions.FirstOrDefault(option => option.Key == "overload");
                if (overload is not null)
                {
                    overload.IsChecked = true;
                }

                await shot("20f-aero-launch-program-a1");
            }

            // A1 is selected only for its frame; the saved self-check program is what runs, with
            // A1 kept when that program is not listed.
            launch.SelectedProgram = launch.Programs.FirstOrDefault(option => option.Id == program.Id)
                ?? launch.SelectedProgram;

            // The check runs on the last page so that its results are in the frame.
            launch.SelectedPage = launch.Pages.Count - 1;
            launch.CheckCommand.Execute(null);
            await shot("20g-aero-launch-check");

            // Шаг 6: запуск опыта.
            var start = launch.StartCommand.ExecuteAsync(null);
            // Start is left pending while, after 600 ms, any open dialog is confirmed; without
            // that confirmation the awaited start may not go on.
            await Task.Delay(600);
            viewModel.Dialog?.ConfirmCommand.Execute(null);
            await start;
            var running = trialService.Current;

            // No current trial means the start did not go through; returning here also skips the
            // dark-theme frame.
            if (running is null)
            {
                return;
            }

            // Шаг 7: опыт идёт, промежуточные значения.
            trials.OpenProgress();
            // Waits, with a limit of 120, until the trial has at least one per-second record, so
            // the progress frame shows data.
            await WaitUntilAsync(() => running.Seconds().Count > 0, 120);
            // Паспорт + сводки + график + журнал должны поместиться в кадр.
            await Task.Delay(1_500);
            await shot("20h-aero-running");

            // Кадр опыта показывает обе части прокрутки.
            if (mainWindow is { } progressWindow)
            {
                ScrollToEnd(progressWindow);
                await shot("20h2-aero-running-envelopes");
            }

            // Whichever comes first, completion or three minutes; a timeout is not treated as an
            // error, so the finished frame may show a trial that is still running.
            await Task.WhenAny(running.Completion, Task.Delay(TimeSpan.FromMinutes(3)));
            await Task.Delay(1_500);

            // В кадре остаётся кнопочная панель.
            if (mainWindow is { } finishedWindow)
            {
                // Scrolling back to the top keeps the button panel in view.
                ScrollToStart(finishedWindow);
            }

            await shot("20i-aero-finished");

            // Подробности по отдельному окну результата.
            if (viewModel.TrialHub.Progress is { } progress)
            {
                // The third result, or null when there are fewer than three.
                progress.SelectedResult = progress.Results.Skip(2).FirstOrDefault();
                await shot("20j-aero-finished-details");
            }

            // Шаги 8–10: архив и фирменный протокол.
            trials.SelectedTab = TrialsSectionViewModel.ProtocolsTab;
            await Task.Delay(1_500);

            if (trials.Archive is { } archive)
            {
                await archive.OpenCommand.ExecuteAsync(null);

                if (archive.Viewer is { } shownTrial)
                {
                    // The fourth result, or null when there are fewer than four.
                    shownTrial.SelectedResult = shownTrial.Results.Skip(3).FirstOrDefault();
                }

                await shot("20k-aero-archive-window");

                // Низ страницы: протокол окна должен быть виден целиком.
                if (mainWindow is { } archiveWindow)
                {
                    ScrollToEnd(archiveWindow);
                    await shot("20k2-aero-archive-envelopes");
                }

                // Both protocol files go into the snapshot directory next to the frames.
                await archive.SaveProtocolAsync(Path.Combine(directory, "20l-aero-protocol.pdf"), false);
                await archive.SaveProtocolAsync(Path.Combine(directory, "20l-aero-protocol.docx"), false);
            }
        }

        // Тёмная тема — последний контрольный кадр.
        ThemeManager.Apply(ThemeKind.Dark);
        // Reached also when the launch view model was null, so the dark frame is taken even
        // without a run.
        trials.OpenProgress();
        await shot("20m-dark-aero-finished");
    }
}
