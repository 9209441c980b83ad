namespace MivoNia.Core.Archive;

/// <summary>Итог разбора тела архива: сколько целых чанков прочитано и какое время у первой и последней записи.</summary>
/// <param name="Whole">Число байтов, занятых целыми чанками.</param>
/// <param name="Records">Число записей.</param>
/// <param name="First">Время первой записи.</param>
/// <param name="Last">Время последней записи.</param>
/// <param name="Damaged">Разбор остановлен на недопустимой длине или несошедшейся контрольной сумме.</param>
public readonly record struct ArchiveChunk(int Whole, int Records, DateTimeOffset? First, DateTimeOffset? Last, bool Damaged);
