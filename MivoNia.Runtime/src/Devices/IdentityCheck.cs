using MivoNia.Core.Model;

namespace MivoNia.Runtime.Devices;

/// <summary>Результат проверки «то ли устройство»: ИД, серийный номер и текст проблемы.</summary>
public sealed record IdentityCheck(IdentityProblem Problem, uint Ide, uint? Serial, string Text);
