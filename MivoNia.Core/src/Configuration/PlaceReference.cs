/*
 * Builds and parses place references: an input id, optionally followed by a slash and a section
 * id.
 */
namespace MivoNia.Core.Configuration;

public static class PlaceReference
{
    public const char Separator = '/';

    public static string Of(string inputId, string? sectionId)
        => string.IsNullOrEmpty(sectionId) ? inputId.Trim() : inputId.Trim() + Separator + sectionId.Trim();

    public static bool TryParse(string? reference, out string inputId, out string? sectionId)
    {
        inputId = string.Empty;
        sectionId = null;
        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        // Only the whole reference is trimmed, not its parts; "a/b" gives a and b, while "a//b"
        // and "a/b/c" fail.
        var parts = reference.Trim().Split(Separator);
        if (parts.Length > 2 || parts.Any(part => part.Length == 0))
        {
            return false;
        }

        inputId = parts[0];
        sectionId = parts.Length == 2 ? parts[1] : null;
        return true;
    }
}
