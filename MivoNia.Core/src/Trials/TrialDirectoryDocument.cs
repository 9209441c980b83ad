/*
 * Keeps a reusable directory of equipment, units, customers, places, people and named correction
 * tables collected from earlier trial descriptions. Remember folds one description in: equipment,
 * the unit passport and people go through Upsert, which finds a match by trimmed, case-insensitive
 * text and replaces it only when its JSON form differs. Customers and places go through AddText,
 * which appends trimmed text not yet present. Normalized returns a cleaned copy for storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MivoNia.Core.Trials;

/// <summary>Именованная таблица поправки мощности.</summary>
public sealed class NamedPowerCorrection
{
  /// <summary>
  /// Spec is cloned as well, so the copy does not share its table with the original.
  /// </summary>
  public NamedPowerCorrection Clone() => new()
  {
    Name = Name,
    Spec = Spec.Clone(),
  };

  public string Name { get; set; } = string.Empty;

  public PowerCorrectionSpec Spec { get; set; } = new();

}

/// <summary>
/// Сохранённые данные для последующих испытаний: приборы, изделия, заказчики, места, люди и таблицы поправок.
/// </summary>
public sealed class TrialDirectoryDocument
{
  public const string FormatName = "mivonia-trial-directory";

  /// <summary>Запоминает приборы, изделие, заказчика, место и людей из описания испытания; true, если справочник изменился.</summary>
  public bool Remember(TrialDescription description)
  {
    ArgumentNullException.ThrowIfNull(description);
    var changed = false;
    // Matching uses kind, name and serial number together, so the same name with another serial
    // number becomes a separate entry.
    foreach (var item in description.Equipment.Where(item => !string.IsNullOrWhiteSpace(item.Name)))
      changed |= Upsert(Equipment, item.Clone(), existing => existing.Kind == item.Kind && Same(existing.Name, item.Name) && Same(existing.SerialNumber, item.SerialNumber));
    if (!string.IsNullOrWhiteSpace(description.Passport.Name))
      changed |= Upsert(Units, description.Passport.Clone(), existing => Same(existing.Name, description.Passport.Name) && Same(existing.SerialNumber, description.Passport.SerialNumber));
    changed |= AddText(Customers, description.Customer);
    changed |= AddText(Places, description.Place);
    // OfType drops a missing tester or representative; people are matched by name alone.
    foreach (var person in new[] { description.Tester, description.CustomerRepresentative }.OfType<TrialPerson>().Where(person => !string.IsNullOrWhiteSpace(person.Name)))
      changed |= Upsert(People, person.Clone(), existing => Same(existing.Name, person.Name));
    return changed;
  }

  /// <summary>
  /// Customers and places are de-duplicated here by exact trimmed text, unlike Same, so "Цех" and
  /// "цех" both survive.
  /// </summary>
  public TrialDirectoryDocument Normalized() => new()
  {
    Equipment = [.. (Equipment ?? []).Where(item => item is not null && !string.IsNullOrWhiteSpace(item.Name)).Select(item => item.Clone())],
    Units = [.. (Units ?? []).Where(unit => unit is not null && !string.IsNullOrWhiteSpace(unit.Name)).Select(unit => unit.Clone())],
    Customers = [.. (Customers ?? []).Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()).Distinct()],
    Places = [.. (Places ?? []).Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()).Distinct()],
    People = [.. (People ?? []).Where(person => person is not null && !string.IsNullOrWhiteSpace(person.Name)).Select(person => person.Clone())],
    CorrectionTables = [.. (CorrectionTables ?? []).Where(table => table is not null && !string.IsNullOrWhiteSpace(table.Name)).Select(table => table.Clone())],
  };

  /// <summary>
  /// Null and whitespace compare as empty, and " ДГУ-1 " equals "дгу-1".
  /// </summary>
  private static bool Same(string? first, string? second) => string.Equals(first?.Trim() ?? string.Empty, second?.Trim() ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);

  private static bool AddText(List<string> list, string? text)
  {
    if (string.IsNullOrWhiteSpace(text) || list.Any(item => Same(item, text))) return false;
    list.Add(text.Trim());
    return true;
  }

  private static bool Upsert<T>(List<T> list, T value, Func<T, bool> same)
  {
    var index = list.FindIndex(item => same(item));
    if (index < 0) { list.Add(value); return true; }
    // The value is a fresh clone, so a reference check would always report a change; comparing
    // serialized forms lets an identical re-entry return false.
    if (JsonSerializer.Serialize(list[index]) == JsonSerializer.Serialize(value)) return false;
    list[index] = value;
    return true;
  }

  public string Format { get; set; } = FormatName;
  public int FormatVersion { get; set; } = 1;

  public List<TrialEquipment> Equipment { get; set; } = [];
  public List<GensetPassport> Units { get; set; } = [];
  public List<string> Customers { get; set; } = [];
  public List<string> Places { get; set; } = [];
  public List<TrialPerson> People { get; set; } = [];
  public List<NamedPowerCorrection> CorrectionTables { get; set; } = [];
}
