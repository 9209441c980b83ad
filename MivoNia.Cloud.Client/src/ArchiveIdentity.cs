using System.Text.RegularExpressions;
using MivoNia.Core.Archive;

namespace MivoNia.Cloud.Client;

/// <summary>
/// What makes two archives the same journal, derived — not stored: the kind, logger
/// serial and creation tick identify the journal, and the workplace guards against
/// colliding ids. A client's rotation counter ("#n" on its local key) is appended, so a
/// replacement archive of the same journal is told apart from a genuinely new one.
/// </summary>
public static partial class ArchiveIdentity
{
    /// <summary>
    /// Kind is cast to int, so renaming enum members leaves identities unchanged. Key "x#3" adds
    /// "#3"; a key without a trailing counter adds nothing.
    /// </summary>
    public static string Of(ArchiveHeader header, string key)
        => $"{(int)header.Kind}|{header.StreamId}|{header.Created.UtcTicks}|{header.Workplace}"
           + AliasSuffix().Match(key).Value;

    /// <summary>
    /// Anchored at the end, so "a#1#2" yields only "#2".
    /// </summary>
    [GeneratedRegex(@"#\d+$", RegexOptions.CultureInvariant)] private static partial Regex AliasSuffix();
}
