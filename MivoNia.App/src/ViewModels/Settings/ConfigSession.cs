using MivoNia.Core;

namespace MivoNia.App.ViewModels.Settings;

/// <summary>
/// Сведения о загруженном дистрибутиве, который показывает вкладка «Стенд».
/// </summary>
public sealed class ConfigSession
{
    /// <summary>Папка сайта, с которой была запущена программа.</summary>
    public required string SitePath { get; init; }

    /// <summary>Подпись дистрибутива для окна «Стенд».</summary>
    public required string SignatureText { get; init; }

    /// <summary>Цветовая категория подписи для окна «Стенд».</summary>
    public required Tone SignatureTone { get; init; }

    /// <summary>Что загрузилось из папки профилей: пути по порядку.</summary>
    public IReadOnlyList<string> ProfileFiles { get; init; } = [];

    /// <summary>Отпечаток принятого дистрибутива для окна «Программа».</summary>
    public string? Fingerprint { get; init; }

    /// <summary>Запущен отладочный дистрибутив без подписи программы.</summary>
    public required bool UnsignedDebug { get; init; }
}
