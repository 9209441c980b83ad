using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Settings;

/// <summary>Рабочий профиль в списке выбора: имя, активность и ошибки проверки.</summary>
public sealed record ProfileItem(string Id, string Name, bool IsActive, IReadOnlyList<string> Errors)
{
    /// <summary>Подходит к текущей конфигурации.</summary>
    public bool IsValid => Errors.Count == 0;

    /// <summary>Подпись в выпадающем списке.</summary>
    public string Caption => IsActive
        ? Name + " (активен)"
        : IsValid ? Name : Name + " (не подходит к конфигурации)";
}

/// <summary>Пункт выбора одной конфигурации: код и подпись.</summary>
public sealed record Option(string Key, string Caption);

/// <summary>Вход порта в выбранной конфигурации: какое устройство, какой его вход.</summary>
public sealed partial class InputOption : ObservableObject
{
    public InputOption(string device, string input, string title)
    {
        Device = device;
        Input = input;
        Title = title;
        // TakenBy starts empty rather than null because IsAvailable reads its Length; empty means
        // no other owner holds the input.
        takenBy = string.Empty;
    }

    /// <summary>
    /// Device and Input are fixed at construction; only the selection and owner change.
    /// </summary>
    public string Device { get; }
    public string Input { get; }
    public string Title { get; }

    /// <summary>Вход выбран.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailable))]
    private bool isSelected;

    /// <summary>Кем занят вход; занятый другими не выбрать.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailable))]
    private string takenBy;

    /// <summary>Его можно выбрать или он уже выбран.</summary>
    public bool IsAvailable => TakenBy.Length == 0 || IsSelected;
}

/// <summary>Меритель устройства в выбранной конфигурации.</summary>
public sealed partial class MeterOption : ObservableObject
{
    public MeterOption(string device, string meter, string title)
    {
        Device = device;
        Meter = meter;
        Title = title;
    }

    /// <summary>
    /// Key joins Device and Meter with a slash: device "D1" and meter "M2" give "D1/M2".
    /// </summary>
    public string Device { get; }
    public string Meter { get; }
    public string Title { get; }

    /// <summary>Устройство и имя мерителя через черту — ключ выбора в настройке.</summary>
    public string Key => Device + "/" + Meter;

    /// <summary>
    /// Unlike InputOption, a meter has no owner check, so nothing here ever blocks selecting it.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
