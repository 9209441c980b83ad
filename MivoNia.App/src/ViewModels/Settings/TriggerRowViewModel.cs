/*
 * Holds one editable row of the archive start conditions for a settings form. The constructor
 * copies an ArchiveTrigger into bindable fields, turning its numbers into culture-formatted text
 * and its enum values into the matching entries of the static option lists. Edits raise change
 * notifications, and changing the quantity or comparison also refreshes the derived IsThreePhase,
 * Unit and IsRange flags. ToTrigger later parses the text back, checks it in a fixed order, and
 * either builds a normalized ArchiveTrigger or returns the first failure as a message labelled
 * with the row number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.Core.Site;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Settings;

/// <summary>Строка условия пуска архива: параметр объекта, величина, фаза, сравнение.</summary>
public sealed partial class TriggerRowViewModel : ObservableObject
{
    /// <summary>
    /// Owning settings model, used to resolve the source key at construction and to remove this
    /// row.
    /// </summary>
    private readonly ArchiveSettingsViewModel owner;

    /// <summary>Допустимые величины условия.</summary>
    public static IReadOnlyList<TriggerOption<TriggerQuantity>> Quantities { get; } =
        TriggerMath.All.Select(quantity => new TriggerOption<TriggerQuantity>(quantity, TriggerMath.Caption(quantity))).ToArray();

    /// <summary>Режимы фаз условия.</summary>
    public static IReadOnlyList<TriggerOption<TriggerPhases>> PhaseModes { get; } =
        System.Enum.GetValues<TriggerPhases>().Select(mode => new TriggerOption<TriggerPhases>(mode, TriggerMath.PhasesText(mode))).ToArray();

    /// <summary>Варианты сравнения.</summary>
    public static IReadOnlyList<TriggerOption<TriggerCondition>> Conditions { get; } =
        System.Enum.GetValues<TriggerCondition>().Select(condition => new TriggerOption<TriggerCondition>(condition, TriggerMath.ConditionText(condition))).ToArray();

    public TriggerRowViewModel(ArchiveSettingsViewModel owner, ArchiveTrigger trigger)
    {
        this.owner = owner;
        Id = trigger.Id;
        enabled = trigger.Enabled;
        source = owner.FindSource(trigger.Source);
        // First throws if the trigger holds a quantity missing from TriggerMath.All; phases and
        // conditions are built from every enum value, so those lookups match any defined value.
        quantity = Quantities.First(item => item.Value == trigger.Quantity);
        phases = PhaseModes.First(item => item.Value == trigger.Phases);
        condition = Conditions.First(item => item.Value == trigger.Condition);
        // Numbers become text with up to three decimals in the current culture, so 0.1234 shows as
        // 0.123, and 2.5 shows as 2,5 under a comma culture.
        threshold = Number(trigger.Threshold);
        high = Number(trigger.High);
        delay = Number(trigger.DelayS);
    }

    /// <summary>Идентификатор условия.</summary>
    public string Id { get; }

    /// <summary>Владелец конфигурации.</summary>
    public ArchiveSettingsViewModel Owner => owner;

    [ObservableProperty]
    private bool enabled;

    [ObservableProperty]
    private TriggerSourceOption source;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsThreePhase), nameof(Unit))]
    private TriggerOption<TriggerQuantity> quantity;

    [ObservableProperty]
    private TriggerOption<TriggerPhases> phases;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRange))]
    private TriggerOption<TriggerCondition> condition;

    [ObservableProperty]
    private string threshold = string.Empty;

    [ObservableProperty]
    private string high = string.Empty;

    [ObservableProperty]
    private string delay = string.Empty;

    /// <summary>Выбрана величина с фазами.</summary>
    public bool IsThreePhase => TriggerMath.IsThreePhase(Quantity.Value);

    /// <summary>Условие задано диапазоном.</summary>
    public bool IsRange => Condition.Value == TriggerCondition.Outside;

    /// <summary>Единица текущей величины.</summary>
    public string Unit => TriggerMath.Unit(Quantity.Value);

    /// <summary>
    /// Generates a RemoveCommand that hands this row to the owner for removal.
    /// </summary>
    [RelayCommand]
    private void Remove() => owner.RemoveTrigger(this);

    /// <summary>Условие с проверкой чисел; ошибка возвращается для сообщения.</summary>
    public ArchiveTrigger? ToTrigger(int number, out string? error)
    {
        error = null;
        string label = $"Условие {number}";
        // Checks run in this order: source, then numbers, then bound order, then delay. Only the
        // first failing check is reported, and any failure returns null.
        if (Source == null)
        {
            error = label + ": выберите источник.";
            return null;
        }

        // High must parse only when the comparison is Outside; other comparisons ignore its text.
        if (!Fmt.TryParseNumber(Threshold, out double threshold) ||
            (IsRange && !Fmt.TryParseNumber(High, out double _)))
        {
            error = label + ": порог — число.";
            return null;
        }

        // Without a range (Outside) the parsed value is never used, so a failed parse here is
        // ignored; with one it has already parsed above.
        Fmt.TryParseNumber(High, out double high);
        // Bounds must strictly increase: a threshold of 10 with a high of 10 fails, and a high of
        // 10.5 passes.
        if (IsRange && high <= threshold)
        {
            error = label + ": верхняя граница должна быть больше нижней.";
            return null;
        }

        // Delay is in seconds and is accepted from 0 to 3600 inclusive, so -1 and 3600.5 both
        // fail.
        if (!Fmt.TryParseNumber(Delay, out double delay) || delay < 0d || delay > 3600d)
        {
            error = label + ": выдержка — от 0 до 3600 с.";
            return null;
        }

        // The phase choice is kept only for three-phase quantities and is otherwise stored as Any;
        // without a range, High is stored equal to Threshold.
        return new ArchiveTrigger
        {
            Id = Id,
            Enabled = Enabled,
            Source = Source.Key,
            Quantity = Quantity.Value,
            Phases = IsThreePhase ? Phases.Value : TriggerPhases.Any,
            Condition = Condition.Value,
            Threshold = threshold,
            High = IsRange ? high : threshold,
            DelayS = delay,
        }.Normalized();
    }

    /// <summary>
    /// Formats with at most three fraction digits and no trailing zeros, so 5.0 shows as 5.
    /// </summary>
    private static string Number(double value) =>
        value.ToString("0.###", CultureInfo.CurrentCulture);
}
