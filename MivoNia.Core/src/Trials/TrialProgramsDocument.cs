using System;
using System.Collections.Generic;
using System.Linq;

namespace MivoNia.Core.Trials;


/// <summary>Всё, что оператор сам завёл: его программы обкатки и его наборы норм, одним файлом. Встроенное не хранится — оно всегда приходит с программой.</summary>
public sealed class TrialProgramsDocument
{
  public const string FormatName = "mivonia-trial-programs";

  /// <summary>Программы для выбора: готовые по ГОСТ первыми, потом свои.</summary>
  public IReadOnlyList<TrialProgram> AllPrograms()
    => BuiltInPrograms.All.Select(program => program.Clone()).Concat(Programs.Select(program => program.Clone())).ToList();

  /// <summary>Наборы норм для выбора: встроенные первыми, потом свои.</summary>
  public IReadOnlyList<NormSet> AllNormSets()
    => BuiltInNorms.All.Select(set => set.Clone()).Concat(NormSets.Select(set => set.Clone())).ToList();

  /// <summary>
  /// A built-in program wins over an own one with the same id.
  /// </summary>
  public TrialProgram? FindProgram(string id)
    => BuiltInPrograms.Find(id) ?? Programs.FirstOrDefault(program => program.Id == id)?.Clone();

  public NormSet? FindNormSet(string id)
    => BuiltInNorms.Find(id) ?? NormSets.FirstOrDefault(set => set.Id == id)?.Clone();

  /// <summary>Сохранить свою программу: новая или с тем же id поверх старой. Готовую переопределить нельзя — только скопировать.</summary>
  public void SaveProgram(TrialProgram program)
  {
    ArgumentNullException.ThrowIfNull(program);
    // Checking the id as well refuses a copy of a built-in that kept its id but cleared the flag.
    if (program.BuiltIn || BuiltInPrograms.Find(program.Id) is not null)
      throw new InvalidOperationException("Готовые программы по ГОСТ только для чтения — сделайте свою на их основе.");
    var problems = program.Problems();
    // Problems() may return null; null and empty both pass.
    if (problems is not null && problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
    var index = Programs.FindIndex(item => item.Id == program.Id);
    // Storing a clone keeps later edits to the caller's object out of the document.
    if (index >= 0) Programs[index] = program.Clone();
    else Programs.Add(program.Clone());
  }

  /// <summary>
  /// Built-ins are not in Programs, so their ids return false here.
  /// </summary>
  public bool DeleteProgram(string id) => Programs.RemoveAll(program => program.Id == id) > 0;

  /// <summary>Сохранить свой набор норм: новый или поверх старого с тем же id.</summary>
  public void SaveNormSet(NormSet set)
  {
    ArgumentNullException.ThrowIfNull(set);
    if (set.BuiltIn || BuiltInNorms.Find(set.Id) is not null)
      throw new InvalidOperationException("Встроенные наборы норм только для чтения — сделайте свой на их основе.");
    if (string.IsNullOrWhiteSpace(set.Name)) throw new InvalidOperationException("Не задано название набора норм.");
    // A set with no envelopes passes.
    var problems = set.Envelopes.SelectMany(envelope => envelope.Problems()).ToList();
    if (problems.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, problems));
    var index = NormSets.FindIndex(item => item.Id == set.Id);
    if (index >= 0) NormSets[index] = set.Clone();
    else NormSets.Add(set.Clone());
  }

  public bool DeleteNormSet(string id) => NormSets.RemoveAll(set => set.Id == id) > 0;

  /// <summary>Свободный id для новой своей записи.</summary>
  public string NewId(string prefix = "my")
  {
    // Ids of both kinds and of built-ins share one pool and are compared ordinally. With "my-1"
    // and "my-2" taken, the result is "my-3".
    var taken = Programs.Select(program => program.Id)
      .Concat(NormSets.Select(set => set.Id))
      .Concat(BuiltInPrograms.All.Select(program => program.Id))
      .Concat(BuiltInNorms.All.Select(set => set.Id))
      .ToHashSet(StringComparer.Ordinal);
    for (var number = 1; ; number++)
    {
      var candidate = $"{prefix}-{number}";
      if (!taken.Contains(candidate)) return candidate;
    }
  }

  /// <summary>Копия без пустых записей и повторов id; все записи помечены как свои.</summary>
  public TrialProgramsDocument Normalized()
  {
    // DistinctBy keeps the first entry for each id. Null lists from a read file become empty.
    var result = new TrialProgramsDocument
    {
      Programs = [.. (Programs ?? []).Where(program => program is not null && !string.IsNullOrWhiteSpace(program.Id)).DistinctBy(program => program.Id).Select(program => program.Clone())],
      NormSets = [.. (NormSets ?? []).Where(set => set is not null && !string.IsNullOrWhiteSpace(set.Id)).DistinctBy(set => set.Id).Select(set => set.Clone())],
    };
    // Everything kept here is the operator's own, so a BuiltIn flag read from a file is cleared.
    foreach (var program in result.Programs) program.BuiltIn = false;
    foreach (var set in result.NormSets) set.BuiltIn = false;
    return result;
  }

  public string Format { get; set; } = FormatName;
  public int FormatVersion { get; set; } = 1;

  public List<TrialProgram> Programs { get; set; } = [];
  public List<NormSet> NormSets { get; set; } = [];
}
