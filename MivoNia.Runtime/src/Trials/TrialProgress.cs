namespace MivoNia.Runtime.Trials;

/// <summary>Текущий шаг испытания для отметки на схеме.</summary>
public sealed record TrialProgress(int StepNumber, int StepCount, string StepCaption, string Phase, double ElapsedS);
