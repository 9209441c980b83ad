using CommunityToolkit.Mvvm.ComponentModel;

namespace MivoNia.App.ViewModels.Groups;

/// <summary>
/// Одно место уставки АВТО: номер места и строка параметра устройства.
/// <para>Если в группе задано больше одной уставки, действующую выбирает ПЛК (по числу
/// генераторов в параллели).
/// </para>
/// </summary>
public sealed partial class AutoSetpointRowViewModel(int number, Devices.ParameterRowViewModel row) : ObservableObject
{
    /// <summary>Место группы по порядку записи, с единицы.</summary>
    public int Number { get; } = number;

    /// <summary>Подпись места: «№ 2».</summary>
    public string NumberText => $"№ {Number}";

    /// <summary>Строка параметра устройства для этой уставки.</summary>
    public Devices.ParameterRowViewModel Row { get; } = row;

    /// <summary>Действует ли эта уставка сейчас.</summary>
    [ObservableProperty]
    public partial bool IsActive { get; set; }
}
