/*
 * Runs the app through a fixed script of UI actions and saves a PNG of the main window after each
 * one, then closes the program. RunSnapshotsAsync picks one mode from its flags. In the default
 * mode it may first send a load setpoint, then runs the SnapshotSteps methods in order and
 * captures after each. The steps share one view model and a few fields, so their order matters: a
 * later step often undoes, confirms or builds on what an earlier one left, such as a preview, a
 * dialog, a hidden step or an export folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using MivoNia.App.Demo;
using MivoNia.App.ViewModels.Archive;
using MivoNia.App.ViewModels.Common;
using MivoNia.App.ViewModels.Graphs;
using MivoNia.App.ViewModels.Groups;
using MivoNia.App.ViewModels.Groups.Tiles;
using MivoNia.App.ViewModels.Settings;
using MivoNia.App.ViewModels.Shell;
using MivoNia.App.Views;
using MivoNia.Core;
using MivoNia.Core.Model;
using MivoNia.Core.Steps;
using MivoNia.Core.Site;
using MivoNia.Presentation.Archive;
using MivoNia.Wpf;
using MivoNia.Wpf.Controls;
using Serilog;

namespace MivoNia.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The --snapshot run: the tour's own shots (--snapshot-tour), or one trial self-check
    /// (--snapshot-battery, then --snapshot-dc, then --snapshot-aerodrome, first given wins), or the
    /// steps of <see cref="SnapshotSteps"/> with a shot after each, followed by the genset trial with
    /// --snapshot-trial; then the program closes.
    /// </summary>
    private async Task RunSnapshotsAsync(MainViewModel viewModel, string directory, string? setpoint, string? reactive,
        bool trial, bool aerodrome, bool direct, bool battery, bool tour)
    {
        // Created up front so every later PNG and the export subfolder have a parent; an existing
        // directory is left as it is.
        Directory.CreateDirectory(directory);
        // The window publishes its real layout size only a while after it is shown.
        await Task.Delay(2500);
        // Only one branch runs, checked in the order tour, battery, DC, aerodrome. If any of these
        // is set, the setpoint and the trial flag are ignored.
        if (tour) await DemoTour.SnapshotAsync(mainWindow!, viewModel, directory);
        else if (battery) await RunBatteryTrialSnapshotAsync(viewModel, directory, ShotAsync);
        else if (direct) await RunDcTrialSnapshotAsync(viewModel, ShotAsync, directory);
        else if (aerodrome) await RunAerodromeTrialSnapshotAsync(viewModel, directory, ShotAsync);
        else
        {
            // Самопроверка § 5.6: прямая команда уставки до первого кадра. The sign of the reactive
            // value picks the character: "-40" is 40 kvar capacitive, "40" inductive.
            if (ParseNumber(setpoint) is double active && viewModel.Groups.SelectedGroup?.Group is { } group)
            {
                // A failed setpoint is only logged, so the shots still run against whatever state
                // the group has.
                try
                {
                    // The reactive form is used only when the group has reactive power and the
                    // reactive text parses to a number. For example, setpoint "200" with reactive
                    // "-40" sends ActiveReactive with 200 and 40, Capacitive. Without a usable
                    // reactive value only 200 is sent.
                    await (group.HasReactive && ParseNumber(reactive) is double q
                        ? group.ApplySetpointAsync(new LoadSetpoint(SetpointMode.ActiveReactive, active, Math.Abs(q),
                            q < 0 ? LoadKind.Capacitive : LoadKind.Inductive))
                        : group.ApplySetpointAsync(active));
                }
                catch (Exception exception)
                {
                    Log.Warning(exception, "Самопроверка: уставка не передана");
                }
                // This pause happens only after a setpoint was attempted. It comes before the
                // first step runs.
                await Task.Delay(1500);
            }

            // The steps run in this order against one view model: each shot shows the state left by
            // every earlier step, and is named by its number and step.
            var state = new SnapshotSteps(viewModel, this, directory);
            // Each entry is a method-group delegate, so its Method.Name is the step's own name and
            // labels its picture.
            Action[] steps =
            [
                state.PreviewBarWidening, state.FinishTileEditing, state.StartRecordTile, state.ScrollRecordToEnd,
                state.ShowParameterTile, state.NarrowWindow, state.RestoreWindow, state.CommandContactor,
                state.CancelContactorDialog, state.CommandBreaker, state.CancelBreakerDialog, state.HideWarningStep,
                state.ConfirmHideDialog, state.RestoreHiddenStep, state.ScrollStepsToEnd, state.ShowThousands,
                state.OpenAutomationTab, state.ToggleAutoSwitch, state.ConfirmAutoSwitchDialog, state.OpenOverviewTab,
                state.SwitchOffAutoSwitch, state.HideThousands, state.OpenConsole, state.OpenLiveCharts,
                state.SelectLongLiveWindow, state.PlaceLiveCursor, state.ClearLiveCursor, state.UndoAndDetachCharts,
                state.AttachCharts, state.OpenChannelPicker, state.CloseChannelPicker, state.OpenArchiveCharts,
                state.GoToRecentTime, state.PlaceArchiveCursor, state.ShowEarliestLaneEvent, state.ZoomAroundCursor,
                state.ResetArchiveView, state.ShowQuickRecordEvent, state.ShowArchiveDay, state.ShowArchiveWeek,
                state.ShowParameterChannels, state.PlaceParameterCursor, state.RunThresholdSearch,
                state.RunParameterSearch, state.ExportForCustomer, state.OpenRawExport, state.ExportRaw,
                state.OpenEventsTab, state.ShowExtraLane, state.OpenEquipment, state.OpenSecondDeviceTab,
                state.OpenDeviceInputsTab, state.ScrollDeviceInputsToEnd, state.OpenDeviceOutputsTab,
                state.ScrollDeviceOutputsToEnd, state.OpenDeviceSettingsTab,
            ];
            // The steps are synchronous; only the shot between them is awaited, so one step's
            // changes are captured before the next step starts.
            for (int index = 0; index < steps.Length; index++)
            {
                steps[index]();
                // The format "00" pads to two digits, so index 0 gives "01-PreviewBarWidening" and
                // index 9 gives "10-CancelContactorDialog". The 56 steps all fit in two digits.
                await ShotAsync($"{index + 1:00}-{steps[index].Method.Name}");
            }

            // The trial gets the same ShotAsync, so its pictures use the same pause and the same
            // folder.
            if (trial) await RunGensetTrialSnapshotAsync(viewModel, ShotAsync, directory);
        }

        // Set before Close, so anything that reads it while the window closes already sees it set.
        closeConfirmed = true;
        mainWindow!.Close();

        // The pause lets layout and rendering catch up with the step. A detached panel window is
        // its own root, so it gets its own picture.
        async Task ShotAsync(string name)
        {
            // Half a second before every capture, including those taken for the trial and
            // self-check runs.
            await Task.Delay(500);
            // The main window is captured whole, under the shot's name.
            VisualSnapshot.SavePng(mainWindow!, Path.Combine(directory, name + ".png"));
            // Every open PanelWindow is captured under the same "-window" suffix.
            foreach (var panelWindow in Windows.OfType<PanelWindow>())
            {
                VisualSnapshot.SavePng(panelWindow, Path.Combine(directory, name + "-window.png"));
            }
        }
    }

    /// <summary>The state the snapshot steps share.</summary>
    private sealed partial class SnapshotSteps(MainViewModel viewModel, App app, string directory)
    {
        /// <summary>The step hidden by HideWarningStep, shown again by RestoreHiddenStep.</summary>
        private StepTileViewModel? hiddenStep;

        /// <summary>The window state and width NarrowWindow found, put back by RestoreWindow.</summary>
        private (WindowState State, double Width)? narrowRestore;

        /// <summary>The deferred scroll of OpenOverviewTab, made once.</summary>
        private Action? scrollToStart;
    }

    private sealed partial class SnapshotSteps
    {
        /// <summary>
        /// The first bar tile's placement is copied with a width of 3 and shown only as a grid
        /// preview. The tile itself is not moved, and the preview is marked by whether CanPlace
        /// accepts that width. FinishTileEditing removes it.
        /// </summary>
        internal void PreviewBarWidening()
        {
            var tiles = viewModel.Groups.SelectedGroup?.Load.Tiles;
            if (tiles is null)
            {
                return;
            }
            // The settings pane is closed first so the grid and its preview are visible in the
            // shot.
            tiles.CloseSettingsCommand.Execute(null);
            if (
                App.FindVisual<TileGridPanel>(app.mainWindow) is { } grid
                && tiles.Tiles.OfType<BarTileViewModel>().FirstOrDefault() is { } bar
            )
            {
                var placement = bar.Placement;
                placement = placement with { Width = 3 };
                grid.ShowPreview(placement, tiles.CanPlace(bar, placement));
            }
        }

        /// <summary>
        /// Clears the preview left by PreviewBarWidening, then leaves edit mode. Both are skipped
        /// when no group is selected.
        /// </summary>
        internal void FinishTileEditing()
        {
            var tiles = viewModel.Groups.SelectedGroup?.Load.Tiles;
            if (tiles is null)
            {
                return;
            }
            App.FindVisual<TileGridPanel>(app.mainWindow)?.HidePreview();
            tiles.DoneCommand.Execute(null);
            // The feed is collapsed here; NarrowWindow expands it and RestoreWindow collapses it
            // again.
            viewModel.FeedExpanded = false;
        }

        internal void StartRecordTile()
        {
            var record = viewModel.Groups.SelectedGroup?.Load.Tiles.Tiles
                .OfType<RecordTileViewModel>()
                .FirstOrDefault();
            if (record is null)
            {
                return;
            }
            // Refresh runs before Start on the first record tile; nothing happens when the group
            // has none.
            record.Refresh();
            record.StartCommand.Execute(null);
        }

        internal void ScrollRecordToEnd()
        {
            // Scrolls the main window so the lower part of the record tile comes into the next
            // shot.
            App.ScrollToEnd(app.mainWindow);
        }

        internal void ShowParameterTile()
        {
            var tile = viewModel.Groups.SelectedGroup?.Load.Tiles.Tiles
                .OfType<ValueTileViewModel>()
                .FirstOrDefault(item => item.IsParameter);
            if (tile is not null)
            {
                // Only the first value tile flagged as a parameter is brought into view.
                App.BringIntoView(app.mainWindow, tile);
            }
        }

        internal void NarrowWindow()
        {
            viewModel.FeedExpanded = true;
            // The current state and width are saved before anything changes, so RestoreWindow can
            // put them back.
            narrowRestore = (app.mainWindow.WindowState, app.mainWindow.Width);
            // A maximized window would not show a new Width, so the window is set to Normal first
            // and then narrowed to 900.
            app.mainWindow.WindowState = WindowState.Normal;
            app.mainWindow.Width = 900;
        }

        /// <summary>
        /// Undoes NarrowWindow, switches a group that has reactive power to ActiveReactive mode,
        /// and opens group tab 1.
        /// </summary>
        internal void RestoreWindow()
        {
            viewModel.FeedExpanded = false;
            if (narrowRestore is { } restore)
            {
                // Width is restored before the state, so a window that was maximized returns to
                // maximized on top of its original normal width.
                app.mainWindow.Width = restore.Width;
                app.mainWindow.WindowState = restore.State;
            }
            if (viewModel.Groups.SelectedGroup?.Load is { HasReactive: true } panel)
            {
                panel.Mode = SetpointMode.ActiveReactive;
            }
            App.SetGroupTab(viewModel, 1);
        }

        /// <summary>
        /// Takes the first Kso apparatus across all inputs and commands it only if that one can
        /// take a command. A Kso that cannot be commanded means no command, because the search does
        /// not go on to the next one. The next step cancels any dialog that is open.
        /// </summary>
        internal void CommandContactor()
        {
            var apparatus = viewModel.Groups.SelectedGroup?.Steps.Inputs
                .SelectMany(input => input.AllApparatus)
                .FirstOrDefault(item => item.View == ApparatusView.Kso);
            if (apparatus is { CanCommand: true })
            {
                apparatus.SendCommand.Execute(null);
            }
        }

        internal void CancelContactorDialog()
        {
            // The null-conditional makes this a no-op when no dialog is open.
            viewModel.Dialog?.CancelCommand.Execute(null);
        }

        internal void CommandBreaker()
        {
            // Unlike the contactor search, CanCommand is part of the filter here. So the first
            // breaker that can take a command is used, even if earlier breakers cannot.
            var cell = viewModel.Groups.SelectedGroup?.Steps.Inputs
                .SelectMany(input => input.AllApparatus)
                .FirstOrDefault(item => item.View == ApparatusView.Breaker && item.CanCommand);
            if (cell is null)
            {
                return;
            }
            cell.SendCommand.Execute(null);
        }

        internal void CancelBreakerDialog()
        {
            viewModel.Dialog?.CancelCommand.Execute(null);
        }

        internal void HideWarningStep()
        {
            // The search covers only inputs with a hide mask and takes the first step that has a
            // warning tone and can be hidden. The step is kept in the field so RestoreHiddenStep
            // toggles the same one back. If none is found, both toggles do nothing.
            hiddenStep = viewModel.Groups.SelectedGroup?.Steps.Inputs
                .Where(input => input.HasHideMask)
                .SelectMany(input => input.Steps)
                .FirstOrDefault(step => step.Tone == Tone.Warning && step.CanHide);
            hiddenStep?.ToggleHiddenCommand.Execute(null);
        }

        internal void ConfirmHideDialog()
        {
            // Confirms the dialog, if any, that HideWarningStep's toggle left open.
            viewModel.Dialog?.ConfirmCommand.Execute(null);
        }

        internal void RestoreHiddenStep()
        {
            // A second toggle on the stored step shows it again before group tab 2 opens.
            hiddenStep?.ToggleHiddenCommand.Execute(null);
            App.SetGroupTab(viewModel, 2);
        }

        internal void ScrollStepsToEnd()
        {
            App.ScrollToEnd(app.mainWindow);
        }

        internal void ShowThousands()
        {
            // ShowThousands and HideThousands set and clear the same flag on the selected group's
            // units.
            if (viewModel.Groups.SelectedGroup is { } group)
            {
                group.Units.Thousands = true;
            }
        }

        internal void OpenAutomationTab()
        {
            App.SetGroupTab(viewModel, 3);
        }

        internal void ToggleAutoSwitch()
        {
            // Only the toggle is sent here; the next step confirms the dialog, if one appears.
            viewModel.Groups.SelectedGroup?.AutoLoad?.AutoSwitch.ToggleCommand.Execute(null);
        }

        internal void ConfirmAutoSwitchDialog()
        {
            viewModel.Dialog?.ConfirmCommand.Execute(null);
        }

        internal void OpenOverviewTab()
        {
            // The tab is set at once, but the scroll is queued at Loaded priority. That way it
            // runs after the pending layout and render of the new tab, not against the old
            // content.
            App.SetGroupTab(viewModel, 0);
            // ??= builds the delegate on the first call only, and every later call queues that
            // same Action.
            app.Dispatcher.BeginInvoke(scrollToStart ??= ScrollGroupToStart, DispatcherPriority.Loaded);
        }

        internal void ScrollGroupToStart()
        {
            App.ScrollToStart(app.mainWindow);
        }

        internal void SwitchOffAutoSwitch()
        {
            // Toggles only while the switch is on, so a switch that is already off is not turned
            // back on. Group tab 3 is shown either way.
            if (viewModel.Groups.SelectedGroup?.AutoLoad?.AutoSwitch is { IsOn: true } autoSwitch)
            {
                autoSwitch.ToggleCommand.Execute(null);
            }
            App.SetGroupTab(viewModel, 3);
        }

        internal void HideThousands()
        {
            if (viewModel.Groups.SelectedGroup is { } group)
            {
                group.Units.Thousands = false;
            }
        }

        /// <summary>
        /// After navigating to the console, every group is expected to be a panel tab. A group that
        /// is not is logged as an error, and the run goes on.
        /// </summary>
        internal void OpenConsole()
        {
            viewModel.NavigateCommand.Execute("console");
            if (viewModel.Groups.Groups.Any(group => !group.IsPanelTab))
            {
                Log.Error("Самопроверка: значок «Пульт» открыл не панель плиток");
            }
        }

        internal void OpenLiveCharts()
        {
            // Live mode is set before the section changes, so the charts section opens in live
            // mode.
            viewModel.Charts.IsArchiveMode = false;
            viewModel.CurrentSection = "charts";
        }

        internal void SelectLongLiveWindow()
        {
            // Needs at least four window options, because index 3 is used.
            viewModel.Graphs.SelectWindowCommand.Execute(viewModel.Graphs.Windows[3]);
        }

        internal void PlaceLiveCursor()
        {
            // Returns to the first window option and puts the cursor 4 seconds before the current
            // time.
            viewModel.Graphs.SelectWindowCommand.Execute(viewModel.Graphs.Windows[0]);
            viewModel.Graphs.CursorTime = DateTime.Now.AddSeconds(-4);
        }

        internal void ClearLiveCursor()
        {
            viewModel.Graphs.CursorTime = null;
            if (viewModel.Graphs.Panels.Count > 0)
            {
                var panels = viewModel.Graphs.Panels;
                // Removes the last panel, if there is one, and leaves the rest.
                panels[panels.Count - 1].RemoveCommand.Execute(null);
            }
            viewModel.Graphs.ShowBand = false;
        }

        internal void UndoAndDetachCharts()
        {
            // Undo runs straight after ClearLiveCursor, so it acts on that step's changes. The
            // band is then shown again and the charts are detached into their own window, if a
            // detach command exists.
            viewModel.Graphs.UndoCommand.Execute(null);
            viewModel.Graphs.ShowBand = true;
            viewModel.Graphs.DetachCommand?.Execute(null);
        }

        internal void AttachCharts()
        {
            // Attaching closes the detached panel window, so later shots capture the main window
            // only.
            viewModel.Graphs.AttachCommand?.Execute(null);
        }

        internal void OpenChannelPicker()
        {
            var panel = viewModel.Graphs.Panels.FirstOrDefault();
            if (panel is null)
            {
                return;
            }
            // Uses the first source that is not a group. In it, the first channel whose key ends
            // in ":p" is added to the first panel without being replaced. The picker opens on that
            // source even when no such channel is found.
            var source = viewModel.Graphs.Sources.FirstOrDefault(item => !item.IsGroup);
            if (source is null)
            {
                return;
            }
            var channel = source.Channels.FirstOrDefault(item =>
                item.Key.EndsWith(":p", StringComparison.Ordinal)
            );
            if (channel is not null)
            {
                panel.Add(source, channel, false);
            }
            panel.PickerSource = source;
            panel.IsPickerOpen = true;
        }

        internal void CloseChannelPicker()
        {
            var panel = viewModel.Graphs.Panels.FirstOrDefault();
            if (panel is null)
            {
                return;
            }
            panel.IsPickerOpen = false;
            // The last series is removed unless its stream id starts with "group:". This takes
            // away the series OpenChannelPicker added and keeps a group series.
            if (
                panel.Series.LastOrDefault() is { } series
                && !series.StreamId.StartsWith("group:", StringComparison.Ordinal)
            )
            {
                panel.Series.Remove(series);
            }
        }

        internal void OpenArchiveCharts()
        {
            // Switches the charts to archive mode, picks window option 1, reloads the archive and
            // shows the latest span up to now.
            viewModel.Charts.IsArchiveMode = true;
            viewModel.Archive.Charts.SelectWindowCommand.Execute(viewModel.Archive.Charts.Windows[1]);
            viewModel.Archive.RefreshCommand.Execute(null);
            viewModel.Archive.Charts.ShowLast(DateTime.Now);
        }

        internal void GoToRecentTime()
        {
            // The time is formatted with the invariant culture as "HH:mm", three minutes before
            // now; at 14:37 the text is "14:34".
            viewModel.Archive.GoToText = DateTime.Now
                .AddMinutes(-3)
                .ToString("HH:mm", CultureInfo.InvariantCulture);
            viewModel.Archive.GoToCommand.Execute(null);
        }

        internal void PlaceArchiveCursor()
        {
            // This cursor is the one ZoomAroundCursor later centres on.
            viewModel.Archive.Charts.CursorTime = DateTime.Now.AddSeconds(-15);
        }

        internal void ShowEarliestLaneEvent()
        {
            // Among events in lane 2, the one with the smallest Time is shown. With no such events
            // MinBy gives null and nothing is shown.
            var row = viewModel.Archive.Events
                .Where(item => item.Item.Lane == 2)
                .MinBy(item => item.Time);
            if (row is not null)
            {
                viewModel.Archive.ShowItemCommand.Execute(row);
            }
        }

        internal void ZoomAroundCursor()
        {
            if (viewModel.Archive.Charts.CursorTime is { } cursor)
            {
                // A 5-second range from 1 s before the cursor to 4 s after it. With the cursor
                // from PlaceArchiveCursor (now minus 15 s), that is now minus 16 s to now minus 11
                // s. Nothing happens when no cursor is set.
                viewModel.Archive.Charts.ShowRange(cursor.AddSeconds(-1), cursor.AddSeconds(4));
            }
        }

        internal void ResetArchiveView()
        {
            viewModel.Archive.Charts.CursorTime = null;
            viewModel.Archive.Charts.ShowLast(DateTime.Now);
        }

        internal void ShowQuickRecordEvent()
        {
            // Shows the latest event whose text contains the phrase, compared ordinally and so
            // case-sensitively.
            var row = viewModel.Archive.Events.LastOrDefault(item =>
                item.Text.Contains("быстрая запись", StringComparison.Ordinal)
            );
            if (row is not null)
            {
                viewModel.Archive.ShowItemCommand.Execute(row);
            }
        }

        internal void ShowArchiveDay()
        {
            var charts = viewModel.Archive.Charts;
            // First throws if no option spans exactly one day; the week step needs a 7-day option
            // in the same way.
            charts.SelectWindowCommand.Execute(
                charts.Windows.First(option => option.Span == TimeSpan.FromDays(1))
            );
            charts.ShowLast(DateTime.Now);
        }

        internal void ShowArchiveWeek()
        {
            var charts = viewModel.Archive.Charts;
            charts.SelectWindowCommand.Execute(
                charts.Windows.First(option => option.Span == TimeSpan.FromDays(7))
            );
            charts.ShowLast(DateTime.Now);
        }

        internal void ShowParameterChannels()
        {
            var charts = viewModel.Archive.Charts;
            charts.CursorTime = null;
            // Uses the first source that has any parameter channel. At most two channels in °C and
            // one channel with an empty unit are made visible. The view then returns to window
            // option 1 up to now.
            var source = charts.Sources.FirstOrDefault(item =>
                item.Channels.Any(channel => channel.IsParameter)
            );
            if (source is null)
            {
                return;
            }
            var parameters = source.Channels.Where(channel => channel.IsParameter).ToArray();
            charts.EnsureShown(
                source,
                parameters.Where(channel => channel.Unit == "°C").Select(channel => channel.Key).Take(2)
            );
            charts.EnsureShown(
                source,
                parameters.Where(channel => channel.Unit.Length == 0).Select(channel => channel.Key).Take(1)
            );
            charts.SelectWindowCommand.Execute(charts.Windows[1]);
            charts.ShowLast(DateTime.Now);
        }

        internal void PlaceParameterCursor()
        {
            viewModel.Archive.Charts.CursorTime = DateTime.Now.AddSeconds(-20);
        }

        internal void RunThresholdSearch()
        {
            viewModel.Archive.Charts.CursorTime = null;
            viewModel.Archive.SideTab = ArchiveSectionViewModel.SearchTab;
            var search = viewModel.Archive.Search;
            search.Quantity = TriggerRowViewModel.Quantities.First(item =>
                item.Value == TriggerQuantity.I
            );
            search.Condition = TriggerRowViewModel.Conditions.First(item =>
                item.Value == TriggerCondition.Above
            );
            search.Threshold = "100";
            search.UseDaysCommand.Execute("1");
            search.RunCommand.Execute(null);
        }

        internal void RunParameterSearch()
        {
            var search = viewModel.Archive.Search;
            search.IsParameterMode = true;
            // Uses the first parameter source that is not a group, and keeps the current one when
            // there is none.
            search.ParameterSource =
                search.ParameterSources.FirstOrDefault(stream => !stream.IsGroup)
                ?? search.ParameterSource;
            search.ParameterFilter = "маска ступеней";
            search.Match = ArchiveSearchViewModel.Matches.First(item =>
                item.Value == RecordMatch.Changed
            );
            search.RunCommand.Execute(null);
        }

        internal void ExportForCustomer()
        {
            viewModel.Archive.SideTab = ArchiveSectionViewModel.ExportTab;
            viewModel.Archive.Export.IsCustomerMode = true;
            // This also creates the "export" folder that ExportRaw later writes into, so ExportRaw
            // has to run after this step.
            Directory.CreateDirectory(Path.Combine(directory, "export"));
            // Covers today from midnight to the next midnight at a one-minute step.
            viewModel.Archive.Export.ExportCustomerTo(
                Path.Combine(directory, "export", "для заказчика.csv"),
                DateTime.Today,
                DateTime.Today.AddDays(1),
                TimeSpan.FromMinutes(1)
            );
        }

        internal void OpenRawExport()
        {
            viewModel.Archive.SideTab = ArchiveSectionViewModel.ExportTab;
            viewModel.Archive.Export.IsRawMode = true;
            // Expands the last source and its first group so the raw export tree shows rows in the
            // shot.
            if (viewModel.Archive.Export.Sources.LastOrDefault() is { } source)
            {
                source.IsExpanded = true;
                if (source.Groups.FirstOrDefault() is { } group)
                {
                    group.IsExpanded = true;
                }
            }
        }

        internal void ExportRaw()
        {
            // Writes into the folder made by ExportForCustomer, then scrolls to show the end of
            // the export panel.
            viewModel.Archive.Export.ExportRawTo(Path.Combine(directory, "export"));
            App.ScrollToEnd(app.mainWindow);
        }

        internal void OpenEventsTab()
        {
            viewModel.Archive.SideTab = ArchiveSectionViewModel.EventsTab;
        }

        internal void ShowExtraLane()
        {
            viewModel.Archive.Charts.CursorTime = null;
            viewModel.Archive.Charts.ShowLast(DateTime.Now);
            // Needs at least seven lane filters. The lane made visible here is hidden again by
            // OpenEquipment.
            viewModel.Archive.LaneFilters[6].IsVisible = true;
        }

        /// <summary>
        /// Hides the extra lane again, switches to the equipment section and opens device tab 0.
        /// </summary>
        internal void OpenEquipment()
        {
            viewModel.Archive.LaneFilters[6].IsVisible = false;
            viewModel.CurrentSection = "equipment";
            App.SetDeviceTab(viewModel, 0, null);
        }

        internal void OpenSecondDeviceTab()
        {
            // The only device-tab call that passes a value other than null as the third argument.
            App.SetDeviceTab(viewModel, 4, 1);
        }

        internal void OpenDeviceInputsTab()
        {
            App.SetDeviceTab(viewModel, 1, null);
        }

        internal void ScrollDeviceInputsToEnd()
        {
            App.ScrollToEnd(app.mainWindow);
        }

        internal void OpenDeviceOutputsTab()
        {
            App.SetDeviceTab(viewModel, 2, null);
        }

        internal void ScrollDeviceOutputsToEnd()
        {
            App.ScrollToEnd(app.mainWindow);
        }

        internal void OpenDeviceSettingsTab()
        {
            App.SetDeviceTab(viewModel, 3, null);
        }
    }
}
