/*
 * Builds the stage power panel for one device. Refresh reads rows from runtime.Health and groups
 * them into one table per input section. It also sets the empty flag and a summary of confirmed
 * bad stages. Refresh rebuilds only when the device's health version or its inputs' block texts
 * change, so it can be called often. Each row gets ResetAsync as its callback, which confirms,
 * resets the stage in runtime.Health and refreshes. ExportCsv writes the device's data to a chosen
 * file and reports the outcome through Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.App.ViewModels.Common;
using MivoNia.Core;
using MivoNia.Core.Health;
using MivoNia.Core.Model;
using MivoNia.Runtime;
using MivoNia.Runtime.Devices;
using MivoNia.Runtime.Health;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// Фактическая мощность каждой ступени модуля по её переключениям.
/// </summary>
public sealed partial class HealthPanelViewModel : ObservableObject
{
    private readonly IDeviceLink device;
    private readonly MivoNiaRuntime runtime;
    private readonly DialogService dialogs;
    /// <summary>
    /// Change keys for Refresh: the last health version and the joined block texts that the current
    /// Tables were built from.
    /// </summary>
    private int version = -1;
    private string blocks = string.Empty;

    public StatusMessage Message { get; } = new();

    [ObservableProperty] private IReadOnlyList<HealthTableViewModel> tables = Array.Empty<HealthTableViewModel>();
    [ObservableProperty] private bool isEmpty = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSummary))] private string summaryText = string.Empty;

    public HealthPanelViewModel(IDeviceLink device, MivoNiaRuntime runtime, DialogService dialogs)
    {
        this.device = device;
        this.runtime = runtime;
        this.dialogs = dialogs;
        // Builds the tables at once, so the panel has content before its first display.
        Refresh();
    }

    public bool HasSummary => SummaryText.Length > 0;

    public string IntroText => "Фактическая мощность каждой ступени — по её переключениям: программа сравнивает мощность группы до и после переключения и приводит её к номинальному напряжению. Ступени, переключившиеся вместе, измеряются по сочетанию переключений, когда мощность каждой определяется однозначно. На подбор ступеней не влияет.";

    /// <summary>
    /// FileOf is called on every read, so the file note follows the current archive setup.
    /// </summary>
    public string DetailsText => "Окна: 3 с до переключения и 3 с через 2 с после него. Переключения ступеней группы подряд (не дальше 1,5 с) — одно сочетание: по последним 10 переключениям группы ступень получает измерение «по сочетанию», если её мощность определяется однозначно; ступени, которые всегда переключались вместе, не определяются. Измерение не принимается, если рядом по времени переключались аппараты модуля или другие ступени группы, пропадали данные, напряжение или мощность были неустойчивы. Пересчёт к номиналу: P · (Uном / U)², у конденсаторов и реакторов — ещё и к номинальной частоте. Номинальное напряжение и допуск — из профиля модуля." + (runtime.Health.FileOf(device) is { } file ? $" Файл: {file}" : " Записи не сохраняются на диск (архив не настроен или у модуля нет заводского номера).");

    public string EmptyText => "Измерений пока нет — они появятся после переключений ступеней.";

    public string LegendText => "Оценка — по медиане трёх последних измерений и допуску секции из профиля: норма; снижена — мощность есть частично (или заметно ниже, чем ступень давала раньше); нет мощности — меньше 30 %; выше номинала. Оценка не в норме при двух измерениях и больше — запись в журнале. ↺ у номера ступени — сбросить её статистику (например, после замены элементов).";

    public void Refresh()
    {
        var v = runtime.Health.Version(device);
        var inputs = (from input in runtime.Inputs where input.Device == device select input).ToArray();
        // A null block joins as an empty piece, so the key changes when any input becomes blocked
        // or unblocked, or when its reason text changes.
        var blocks = string.Join("|", from input in inputs select runtime.Health.MeasureBlock(input));
        // If nothing changed, the existing table and row view models are kept. Otherwise all of
        // them are replaced with new instances.
        if (v == version && blocks == this.blocks) return;
        version = v;
        this.blocks = blocks;
        var rows = runtime.Health.Rows(device);
        var tables = new List<HealthTableViewModel>();
        foreach (var input in inputs)
        {
            // The blocked note goes only on the input's first table that has rows. If that input's
            // first section has no rows, the continue runs before reason is cleared, so the next
            // section gets the note.
            string? reason = runtime.Health.MeasureBlock(input) is { } block ? $"Мощность ступеней не измеряется: {block} (ведутся только счётчики)." : null;
            foreach (var section in input.Input.Sections)
            {
                var sectionRows = (from row in rows where row.Input == input.Input && input.Input.SectionOf(row.Step) == section select row).ToArray();
                if (sectionRows.Length == 0) continue;
                tables.Add(new HealthTableViewModel(Title(input.Input, section), reason, sectionRows.Select(row => new HealthRowViewModel(row, ResetAsync)).ToArray()));
                reason = null;
            }
        }
        Tables = tables;
        // This is true when rows is empty too, since All on an empty sequence is true.
        IsEmpty = rows.All(row => row.Record.Measurements.Count == 0);
        // Only confirmed summaries with a bad status are listed. The median is scaled to percent
        // with zero decimals, so 0.62 shows as "62 %".
        var bad = (from row in rows where row.Summary.IsConfirmed && HealthMath.IsBad(row.Summary.Status) select $"{Title(row.Input, row.Input.SectionOf(row.Step))}, ступень {row.Input.StepNumber(row.Step)} — {HealthMath.ToText(row.Summary.Status)}, {TextFormat.Fixed(row.Summary.Median3!.Value * 100, 0)} %").ToArray();
        SummaryText = bad.Length == 0 ? string.Empty : "Не в норме: " + string.Join("; ", bad) + ".";
    }

    /// <summary>
    /// If the device type has at most one input and this input has sections, only the section name
    /// is shown. With more inputs the result is "input · section". An input without sections shows
    /// only its name.
    /// </summary>
    private string Title(LoadInputModel input, StepSectionModel section) => device.Device.Type.Inputs.Count <= 1 && input.HasSections ? section.Name : input.HasSections ? $"{input.Name} · {section.Name}" : input.Name;

    private async System.Threading.Tasks.Task ResetAsync(HealthRowViewModel row)
    {
        var view = row.View;
        var title = Title(view.Input, view.Input.SectionOf(view.Step));
        var record = view.Record;
        // The dialog shows the counts that will be lost. If the user cancels, the method stops and
        // nothing changes.
        if (!await dialogs.ConfirmAsync("Сбросить статистику ступени", $"{title}, ступень {view.Input.StepNumber(view.Step)}: удалить измерения ({record.Measurements.Count}), счёт включений " + $"({record.SwitchOns}) и неисправностей ({record.Faults}) и начать оценку заново? Например, после замены элементов (ТЭНов). "
            + "Счётчик ПЛК не меняется. Отменить сброс нельзя.", "Сбросить", false, "Отмена")) return;
        // The success message appears only when ResetStep reports true. Refresh runs either way.
        if (runtime.Health.ResetStep(device, view.Input, view.Step))
            Message.Show($"Статистика ступени {view.Input.StepNumber(view.Step)} ({title}) сброшена — оценка начнётся заново.", Tone.Success, 10);
        Refresh();
    }

    [RelayCommand]
    private void ExportCsv()
    {
        // The suggested name holds the device serial and the local time with hyphens, since colons
        // are not allowed in file names.
        string? path = dialogs.SaveFile("CSV (*.csv)|*.csv", $"Мощность ступеней №{device.Device.Serial} {DateTime.Now:yyyy-MM-dd HH-mm}.csv", "Выгрузить мощность ступеней в CSV");
        if (path is null) return;
        try
        {
            runtime.Health.ExportCsv(device, path);
            Message.Show($"Выгружено: {path}", Tone.Success, 10);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message.Show($"Не удалось выгрузить: {ex.Message}", Tone.Danger, 10);
        }
    }
}
