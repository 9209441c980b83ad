namespace MivoNia.Cloud.Client;

/// <summary>
/// Каталог одного выпуска <c>MivoNiaCloud-Setup-X.zip</c> (m87) — что и где
/// брать для обновления. m89: версия и размер берутся из выпуска, а подпись —
/// ECDSA (m91).
/// </summary>
/// <param name="Version">Версия выпуска.</param>
/// <param name="Arch">Архитектура (пока «x64»).</param>
/// <param name="Size">Размер инсталлятора в байтах.</param>
/// <param name="Sha256">SHA-256 инсталлятора.</param>
/// <param name="KeyId">Идентификатор ключа подписи.</param>
/// <param name="Algorithm">Алгоритм подписи (<c>ECDSA P-256 SHA-256</c>).</param>
/// <param name="Value">Подпись инсталлятора (Base64).</param>
/// <param name="Product">Продукт выпуска: <c>agent</c> (MivoNiaCloud) или
/// <c>modem</c> (MivoNiaModem, m94).</param>
public sealed record AgentReleaseInfo(
    string Version,
    string Arch,
    long Size,
    string Sha256,
    string KeyId,
    string Algorithm,
    string Value,
    string Product = "agent");
