using System.Collections.Generic;

namespace MivoNia.Core.Trials;

/// <summary>Что удалось прочитать из файла испытания.</summary>
public sealed class TrialFileContent
{
  public TrialDescription? Description { get; set; }

  /// <summary>
  /// These lists are get-only and start empty, so readers fill them in place rather than replace
  /// them.
  /// </summary>
  public List<TrialSample> Seconds { get; } = [];
  public List<TrialFastWindow> FastWindows { get; } = [];
  public List<TrialTableRow> Table { get; } = [];
  public List<TrialEvent> Events { get; } = [];
  /// <summary>Итоги закрытых ступеней.</summary>
  public List<TrialStepResult> StepResults { get; } = [];

  /// <summary>Итог окончания испытания.</summary>
  public TrialCompletion? Completion { get; set; }
  /// <summary>Файл дочитан до записи end.</summary>
  public bool Complete { get; set; }
  public string? Checksum { get; set; }
  /// <summary>Что помешало прочитать остальное.</summary>
  public string? Problem { get; set; }

  /// <summary>Конец последней целой записи.</summary>
  public long ValidLength { get; set; }

}
