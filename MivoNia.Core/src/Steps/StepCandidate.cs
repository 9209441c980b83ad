namespace MivoNia.Core.Steps;

/// <summary>
/// Ступень, участвующая в выборе.
/// </summary>
/// <param name="Index">Локальный индекс ступени.</param>
/// <param name="PowerW">Установленная мощность.</param>
/// <param name="IsOn">Считается ли ступень включенной.</param>
/// <param name="IsAvailable">Доступна ли ступень.</param>
/// <param name="SwitchingCounter">Ресурсный счетчик.</param>
public readonly record struct StepCandidate(
    int Index,
    long PowerW,
    bool IsOn,
    bool IsAvailable,
    uint SwitchingCounter = 0);
