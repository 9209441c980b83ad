using System.Collections.Immutable;

namespace MivoNia.Core.Steps;

/// <summary>
/// Выбранные состояния ступеней всей группы.
/// </summary>
/// <param name="InputPowersW">Мощности входов после квантования.</param>
/// <param name="InputMasks">Маски включенных ступеней входов.</param>
/// <param name="TotalPowerW">Итоговая мощность группы.</param>
/// <param name="SwitchCount">Число переключений ступеней.</param>
/// <param name="WearCost">Стоимость износа.</param>
public sealed record StepAllocation(
    long[] InputPowersW,
    uint[][] InputMasks,
    long TotalPowerW,
    int SwitchCount,
    long WearCost);
