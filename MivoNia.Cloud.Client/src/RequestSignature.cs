using System.Globalization;
using System.Security.Cryptography;

namespace MivoNia.Cloud.Client;

/// <summary>
/// Подписание запросов к облаку (m83/m84): каноническая строка и её
/// составные части. SHA-256 тела, ECDSA P-256 на ноутбуке.
/// <para>
/// Строку <c>Canonical</c> проверяющая сторона собирает так же, байт в байт:
/// </para>
/// <code>LQ1\nMETHOD\nPATH\nquery_sorted_by_key\nts_ms\nnonce\ncontent_sha256</code>
/// <para>
/// Query закодирован (<c>EscapeDataString</c> ↔ <c>encodeURIComponent</c>) —
/// без %20/+-двусмысленности; пары сортируются по ключу, затем по значению.
/// Свежесть подписи ограничена <see cref="MaxAge"/>.
/// </para>
/// </summary>
public static class RequestSignature
{
    /// <summary>
    /// Версия формата подписи: строка <c>Canonical</c> подписывается
    /// целиком, поэтому клиент и проверяющая сторона ОБЯЗАНЫ совпадать
    /// байт-в-байт.
    /// </summary>
    public const string Version = "LQ1";

    /// <summary>
    /// Окно свежести подписи — 5 минут.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

    /// <summary>Каноническая строка (контракт с облаком).</summary>
    /// <param name="unixMilliseconds">Метка времени в мс (UTC).</param>
    /// <param name="contentSha256">SHA-256 тела в hex.</param>
    public static string Canonical(
        string method,
        string path,
        IEnumerable<KeyValuePair<string, string>> query,
        long unixMilliseconds,
        string nonce,
        string contentSha256)
    {
        // Sorting is ordinal on the decoded key, then value, and escaping comes after, so the
        // verifier must sort the same way; e.g. b=2 and a=x y give "a=x%20y&b=2".
        var sortedQuery = query
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ThenBy(pair => pair.Value, StringComparer.Ordinal)
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
        // Every field keeps its line even when empty, so no query still leaves a blank line.
        // Method is uppercased and the hash lowercased; path goes in unchanged.
        return string.Join('\n',
            Version,
            method.ToUpperInvariant(),
            path,
            string.Join('&', sortedQuery),
            unixMilliseconds.ToString(CultureInfo.InvariantCulture),
            nonce,
            contentSha256.ToLowerInvariant());
    }

    /// <summary>SHA-256 тела в hex-нижнем регистре.</summary>
    public static string ContentHash(ReadOnlySpan<byte> content) =>
        Convert.ToHexStringLower(SHA256.HashData(content));

    /// <summary>
    /// Разбор query-строки URI в декодированные пары (порядок сортирует
    /// <see cref="Canonical"/>).
    /// </summary>
    public static List<KeyValuePair<string, string>> ParseQuery(string query)
    {
        // '+' becomes a space before unescaping, so a literal plus must arrive as %2B; "a+b"
        // decodes to "a b" and signs as "a%20b".
        static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

        var result = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrEmpty(query))
        {
            return result;
        }

        foreach (var part in query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits: "k=a=b" gives value "a=b"; "flag" and "flag=" both give
            // an empty value.
            var index = part.IndexOf('=');
            var name = index < 0 ? part : part[..index];
            var value = index < 0 ? string.Empty : part[(index + 1)..];
            result.Add(new KeyValuePair<string, string>(Decode(name), Decode(value)));
        }

        return result;
    }

    /// <summary>Случайный nonce (base64url).</summary>
    public static string NewNonce() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
