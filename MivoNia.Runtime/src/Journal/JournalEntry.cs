using System;
using System.Collections.Generic;

namespace MivoNia.Runtime.Journal;

/// <summary>
/// Одна запись журнала (Правила 19 и 21). <see cref="Id"/> — порядковый номер записи. <see cref="Target"/> — куда уйдёт
/// запись. <see cref="FastRecording"/> и <see cref="Subject"/> — необязательные сведения испытания. <see cref="Fields"/> —
/// структурированные поля для фильтра: только числа и факты.
/// </summary>
public sealed record JournalEntry(
    long Id,
    DateTimeOffset Time,
    JournalLevel Level,
    string Source,
    string Text,
    string Target,
    TimeSpan? FastRecording = null,
    string? Subject = null,
    IReadOnlyDictionary<string, string>? Fields = null);
