namespace MivoNia.Core.Archive;

/// <summary>Один показатель для графика: ключ, часть, заголовок и единица измерения.</summary>
public sealed record TrendChannel(string Key, string Part, string Title, string Unit, bool ShowPart);
