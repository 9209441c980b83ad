using MivoNia.Core.Model;

namespace MivoNia.Core.Trials;

/// <summary>
/// Пункт программы по выбору: шаги с его ключом выполняются, только если он отмечен при запуске.
/// </summary>
public sealed class ProgramOption
{
    public string Key { get; set; } = string.Empty;

    public string Caption { get; set; } = string.Empty;

    /// <summary>cos φ, заменяющий программный, когда пункт отмечен; <c>null</c> — не меняет.</summary>
    public PowerFactorSpec? PowerFactor { get; set; }

    /// <summary>Отмечен при запуске испытания.</summary>
    public bool Enabled { get; set; }

    public ProgramOption Clone()
    {
        var clone = (ProgramOption)MemberwiseClone();
        clone.PowerFactor = PowerFactor?.Clone();
        return clone;
    }
}

/// <summary>
/// Программа испытаний: для какого объекта и привода, с какими наборами норм, условия
/// прерывания, пункты по выбору и шаги.
/// </summary>
public sealed class TrialProgram
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>Основание — методики и пункты стандартов.</summary>
    public string Basis { get; set; } = string.Empty;

    /// <summary>Готовая программа, только для чтения.</summary>
    public bool BuiltIn { get; set; }

    public TrialObjectKind ObjectKind { get; set; }

    public ProgramDrives Drives { get; set; }

    /// <summary>Допустимые наборы норм; пустой список — любые.</summary>
    public List<string> NormSets { get; set; } = [];

    public string? DefaultNormSet { get; set; }

    public PowerFactorSpec PowerFactor { get; set; } = new();

    public TrialInterruption Interruption { get; set; } = new();

    public List<ProgramOption> Options { get; set; } = [];

    public List<TrialStep> Steps { get; set; } = [];

    public TrialProgram Clone()
    {
        var clone = (TrialProgram)MemberwiseClone();
        clone.NormSets = [.. NormSets];
        clone.PowerFactor = PowerFactor.Clone();
        clone.Interruption = Interruption.Clone();
        clone.Options = Options.Select(option => option.Clone()).ToList();
        clone.Steps = Steps.Select(step => step.Clone()).ToList();
        return clone;
    }

    /// <summary>Своя копия программы: новый идентификатор и название, не готовая.</summary>
    public TrialProgram CopyAsCustom(string id, string name)
    {
        TrialProgram copy = Clone();
        copy.Id = id;
        copy.Name = name;
        copy.BuiltIn = false;
        return copy;
    }

    /// <summary>Ошибки, из-за которых программу нельзя сохранить и запустить.</summary>
    public IReadOnlyList<string> Problems()
    {
        List<string> problems = [];
        if (string.IsNullOrWhiteSpace(Name)) problems.Add("Не задано название программы.");
        if (Steps.Count == 0) problems.Add("В программе нет шагов.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (ProgramOption option in Options)
        {
            if (string.IsNullOrWhiteSpace(option.Key)) problems.Add("У пункта по выбору не задан ключ.");
            else if (!keys.Add(option.Key)) problems.Add($"Ключ пункта по выбору «{option.Key}» повторяется.");
        }

        for (int index = 0; index < Steps.Count; index++)
        {
            TrialStep step = Steps[index];
            string label = $"Шаг {index + 1}";
            if (string.IsNullOrWhiteSpace(step.Caption)) problems.Add($"{label}: не задано название.");
            if (!double.IsFinite(step.Level) || step.Level < 0) problems.Add($"{label}: уровень — неотрицательное число.");
            if (!double.IsFinite(step.HoldS) || step.HoldS < 0) problems.Add($"{label}: выдержка — неотрицательное число.");
            if (!double.IsFinite(step.SettleLimitS) || step.SettleLimitS < 0) problems.Add($"{label}: предел ожидания установления — неотрицательное число.");
            if (step.Option is { } key && !keys.Contains(key)) problems.Add($"{label}: нет пункта по выбору «{key}».");
        }

        return problems;
    }

    /// <summary>Программа подходит для привода установки.</summary>
    public bool SuitsDrive(DriveKind drive) => Drives switch
    {
        ProgramDrives.Reciprocating => drive != DriveKind.GasTurbine,
        ProgramDrives.Turbine => drive == DriveKind.GasTurbine,
        _ => true,
    };

    public bool AllowsNormSet(NormSet norms) => AllowsNormSet(norms.Id);

    public bool AllowsNormSet(string id) => NormSets.Count == 0 || NormSets.Contains(id);

    /// <summary>
    /// Шаги, которые выполняются с этим набором норм: без шагов другого метода оценки и без
    /// шагов неотмеченных пунктов по выбору.
    /// </summary>
    public IReadOnlyList<TrialStep> StepsFor(NormSet norms) => Steps
        .Where(step => step.OnlyWithMethod is not { } method || method == norms.Method)
        .Where(step => step.Option is not { } key || Options.Any(option => option.Key == key && option.Enabled))
        .ToList();

    /// <summary>
    /// Копия с отмеченными пунктами <paramref name="keys"/>; cos φ отмеченного пункта заменяет
    /// программный.
    /// </summary>
    public TrialProgram WithOptions(IEnumerable<string> keys)
    {
        var chosen = keys.ToHashSet(StringComparer.Ordinal);
        TrialProgram result = Clone();
        foreach (ProgramOption option in result.Options)
        {
            option.Enabled = chosen.Contains(option.Key);
            if (option.Enabled && option.PowerFactor is { } factor) result.PowerFactor = factor.Clone();
        }

        return result;
    }
}
