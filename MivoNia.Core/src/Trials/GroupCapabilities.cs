using MivoNia.Core.Model;

namespace MivoNia.Core.Trials;

/// <summary>
/// Что может группа нагрузки, на которой идёт испытание: доступная мощность, род тока, данные
/// измерителя и готовность к управлению. Собирается исполнителем испытаний перед проверкой.
/// </summary>
public sealed class GroupCapabilities
{
    /// <summary>Доступная активная мощность, кВт.</summary>
    public double MaxActiveKw { get; init; }

    /// <summary>Доступная индуктивная мощность, квар.</summary>
    public double MaxInductiveKvar { get; init; }

    /// <summary>Доступная ёмкостная мощность, квар.</summary>
    public double MaxCapacitiveKvar { get; init; }

    /// <summary>У измерителей есть быстрый блок — переходы оцениваются.</summary>
    public bool HasFastBlock { get; init; }

    /// <summary>Группа постоянного тока.</summary>
    public bool DirectCurrent { get; init; }

    /// <summary>Напряжение ступеней вводов группы постоянного тока, В; <c>null</c> — не определено.</summary>
    public double? StepVoltageV { get; init; }

    /// <summary>Почему напряжение ступеней не определено.</summary>
    public string? StepVoltageProblem { get; init; }

    /// <summary>Измеритель передаёт THD.</summary>
    public bool HasThd { get; init; }

    /// <summary>Измеритель передаёт счётчик обновлений.</summary>
    public bool HasRefreshCounter { get; init; }

    /// <summary>Все члены группы в дистанционном управлении.</summary>
    public bool RemoteControl { get; init; }

    /// <summary>В группе включён режим АВТО.</summary>
    public bool AutoMode { get; init; }

    /// <summary>Почему управление группой сейчас невозможно; <c>null</c> — возможно.</summary>
    public string? ControlBlocked { get; init; }

    /// <summary>
    /// Подбор ступеней без включения: (кВт, квар, характер нагрузки) → кВт, которые группа
    /// наберёт; <c>null</c> — подобрать нельзя.
    /// </summary>
    public Func<double, double, LoadKind, double?>? Achievable { get; init; }
}
