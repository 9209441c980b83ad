using System.Globalization;
using System.Text.RegularExpressions;

namespace MivoNia.Core.Trials;

/// <summary>
/// One row of the archive journal: the protocol's header as read from its file.
/// `WithReservations` is set from the outcome when the journal is read.
/// </summary>
public sealed record TrialArchiveEntry(string Path, string Number, DateTimeOffset Started,
    string Unit, string Program, TrialOutcomeKind? Outcome, string? InterruptReason,
    bool Complete, string? Problem)
{
    /// <summary>
    /// Declared outside the positional parameters, so it defaults to false. List sets it only when
    /// the outcome is Completed and has reservations.
    /// </summary>
    public bool WithReservations { get; init; }
}

/// <summary>
/// How finished protocols are archived aside from the case folder: one folder per
/// year, the file name carrying номер · объект · дата — the same order the finished
/// document wears, so a dated stack sorts like a paper register. The number is built in
/// <see cref="FormatNumber(int,string,int)">one shape</see> that identifies which
/// workplace's counter produced it (<c>ГГГГ-КОД-НННН</c>): one counter per computer means
/// two engineers on two computers are never handed the same number, and the code is read
/// off the file name alone — even one copied to any other machine.
/// </summary>
public static partial class TrialArchive
{
    /// <summary>The separator the names are built with — deliberately not a hyphen: engineers name
    /// plants with hyphens, and an object called "Объект - Невский" must not be mistaken for
    /// a protocol's number.</summary>
    public const string Separator = " · ";

    /// <summary>Longest workplace code kept in a number.</summary>
    public const int MaxCodeLength = 15;

    /// <summary>
    /// The year is padded to four digits, so a year of 987 gives a folder named "0987".
    /// </summary>
    public static string YearFolder(string root, int year)
        => Path.Combine(root, year.ToString("0000", CultureInfo.InvariantCulture));

    /// <summary>The archive file's path without the file type.</summary>
    public static string BasePath(string root, string number, string unit, DateTimeOffset started)
        => Path.Combine(YearFolder(root, started.Year),
                        SafeName(number) + Separator + SafeName(unit) + Separator
                        + started.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));

    /// <summary>Makes a file or folder name from text: characters not allowed in a file name
    /// become underscores, the result is trimmed and cut to 80 characters.</summary>
    public static string SafeName(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Spaces and dots at either end are stripped, and invalid characters are replaced rather
        // than dropped.
        var cleaned = new string([.. (text ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c)]).Trim().Trim('.');
        // Trimmed again so the cut does not leave a trailing space.
        if (cleaned.Length > 80) cleaned = cleaned[..80].Trim();
        // Null or empty text falls back to a fixed name, so a path part is never empty. Every
        // unnamed unit shares that name.
        return cleaned.Length == 0 ? "без названия" : cleaned;
    }

    /// <summary>
    /// A computer's name (Environment.MachineName) made to fit in a folder name and sealed
    /// into the number: letters and digits only, upper case, at most
    /// <see cref="MaxCodeLength"/> (15) — what survives the old NetBIOS limit.
    /// </summary>
    public static string WorkplaceCode(string? computer)
    {
        // Null gives an empty code, which FormatNumber then leaves out. Punctuation is removed, so
        // "ws-12.lab" becomes "WS12LAB".
        var letters = new string([.. (computer ?? string.Empty).Where(char.IsLetterOrDigit)]).ToUpperInvariant();
        // The cut keeps the code within the 1–15 characters NumberRegex accepts. A longer code
        // would make numbers that no longer parse.
        return letters.Length <= MaxCodeLength ? letters : letters[..MaxCodeLength];
    }

    /// <summary>"ГГГГ-КОД-НННН", the code dropped when empty. The shape without a code
    /// stays valid (<see cref="TryParseNumber(string,out int,out string,out int)"/>).</summary>
    public static string FormatNumber(int year, string? code, int sequence)
        => year.ToString("0000", CultureInfo.InvariantCulture) + "-"
         + (string.IsNullOrEmpty(code) ? string.Empty : code + "-")
         + sequence.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>"ГГГГ-НННН".</summary>
    public static string FormatNumber(int year, int sequence) => FormatNumber(year, null, sequence);

    /// <summary>Reads "ГГГГ-КОД-НННН" and "ГГГГ-НННН"; the code is upper-case and
    /// may be empty.</summary>
    public static bool TryParseNumber(string? text, out int year, out string code, out int sequence)
    {
        // The out values are set before any return, so every false result leaves 0, 0 and an empty
        // code.
        year = sequence = 0;
        code = string.Empty;
        if (text is null) return false;
        // Surrounding spaces are tolerated; any other extra text fails the match.
        var match = NumberRegex().Match(text.Trim());
        // NumberStyles.None takes digits only. The pattern caps the sequence at six digits, so
        // int.TryParse cannot overflow here.
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out year)
            || !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out sequence))
            return false;
        // An absent code group gives an empty code. Upper-casing lets a hand-typed lower-case code
        // equal the one WorkplaceCode produces.
        code = match.Groups[2].Value.ToUpperInvariant();
        return true;
    }

    /// <summary>Reads the year and the sequence; see the overload with the code.</summary>
    public static bool TryParseNumber(string? text, out int year, out int sequence)
        => TryParseNumber(text, out year, out _, out sequence);

    /// <summary>
    /// The next number in <paramref name="year"/>: one past the greatest sequence in that
    /// year's folder among numbers of THIS code or with no code. The count reads the file
    /// NAMES only — every *.lqtest and *.writing carries the number it was made with, so a
    /// counter lost with the user's settings cannot hand out a number the journal already
    /// shows; documents copied to the folder by hand count too once they follow the convention.
    /// </summary>
    public static string NextNumber(string root, int year, string? code = null)
    {
        // Because the code is normalised here, a raw machine name may be passed. Null leaves an
        // empty code, so only code-less numbers are counted and the new number has no code.
        code = WorkplaceCode(code);
        var greatest = 0;
        var folder = YearFolder(root, year);
        // A missing year folder leaves greatest at 0, so the first number of a year ends in 001.
        if (Directory.Exists(folder))
            foreach (var file in Directory.EnumerateFiles(folder))
                if (IsTrialFile(file)
                    && TryParseNumber(Path.GetFileName(file).Split(Separator)[0], out var fileYear, out var fileCode, out var number)
                    && fileYear == year
                    && (fileCode.Length == 0 || fileCode == code))
                    greatest = Math.Max(greatest, number);
        // Code-less numbers count against every code. With ABC-007, 012 and XYZ-030 in the folder,
        // code ABC gets sequence 13, written "013".
        return FormatNumber(year, code, greatest + 1);
    }

    /// <summary>True when the archive already holds a protocol under this number.</summary>
    public static bool NumberTaken(string root, string number, int currentYear)
    {
        // Both the number's own year and the current year are searched, once when they coincide. A
        // number that does not parse is looked for only in the current year's folder.
        var years = TryParseNumber(number, out var own, out _)
            ? new[] { own, currentYear }.Distinct()
            : [currentYear];
        // File names hold the cleaned form, so the number is cleaned the same way before the
        // case-insensitive compare.
        var prefix = SafeName(number);
        foreach (var folder in years.Select(item => YearFolder(root, item)).Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(folder))
                if (IsTrialFile(file)
                    && Path.GetFileName(file).Split(Separator)[0].Equals(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>Every protocol archive file, newest first.</summary>
    public static IReadOnlyList<string> Files(string root)
        => !Directory.Exists(root) ? new List<string>()
           : [.. Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Where(IsTrialFile)
                .OrderByDescending(File.GetLastWriteTimeUtc)];

    /// <summary>The archive journal — readable rows; damaged ones name their problem.</summary>
    public static IReadOnlyList<TrialArchiveEntry> List(string root)
    {
        var entries = new List<TrialArchiveEntry>();
        foreach (var file in Files(root))
        {
            try
            {
                // Only IO, access and data-format failures are swallowed, and such a file is
                // dropped from the journal. Any other exception propagates.
                var content = TrialFileReader.Read(file);
                // A file without a readable description is left out rather than listed with a
                // problem.
                if (content.Description is not { } description) continue;
                // An unfinished protocol has no completion, so its outcome stays null.
                var outcome = content.Completion?.Outcome;
                entries.Add(new TrialArchiveEntry(file, description.ProtocolNumber, description.Started,
                    description.Passport.Name, description.Program.Name,
                    outcome?.Kind, outcome?.InterruptReason, content.Complete, content.Problem)
                { WithReservations = outcome is { Kind: TrialOutcomeKind.Conforms } && outcome.HasReservations() });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
        return entries;
    }

    /// <summary>
    /// The droop of a finished test on the same set (same name and serial number) — the
    /// number the new run is weighed against.
    /// </summary>
    public static PriorDroop? FindDroop(string root, GensetPassport passport, DateTimeOffset now,
                                        TimeSpan maxAge, int maxFiles = 40)
    {
        // The name is the match key, so a blank one returns null without touching the disk.
        if (string.IsNullOrWhiteSpace(passport.Name)) return null;
        // Files come newest written first, and only the first maxFiles are looked at. .writing
        // files count toward that limit even though they are skipped.
        foreach (var file in Files(root).Take(maxFiles))
        {
            try
            {
                // This is a break, not a continue: the list is ordered by write time, so every
                // later file is older still. A UTC DateTime converts with zero offset, so the age
                // is measured in UTC.
                if (now - File.GetLastWriteTimeUtc(file) > maxAge) break;
                if (!file.EndsWith(".lqtest", StringComparison.OrdinalIgnoreCase)) continue;
                var content = TrialFileReader.Read(file);
                if (content.Description is not { } description || content.Completion?.Outcome is not { } outcome) continue;
                // Same trims both sides and treats null as empty, so two blank serial numbers
                // match.
                if (!Same(description.Passport.Name, passport.Name)
                    || !Same(description.Passport.SerialNumber, passport.SerialNumber)) continue;
                // A missing or non-finite droop skips the file, and the search goes on to older
                // ones. Completion is non-null here because the outcome was read from it.
                if (outcome.Cross.FirstOrDefault(item => item.Indicator == TrialIndicator.Droop)?.Value is { } value
                    && double.IsFinite(value))
                    return new PriorDroop(value, description.ProtocolNumber, content.Completion!.Finished);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
        }
        return null;
    }

    /// <summary>
    /// A .writing file holds its number just as a .lqtest does. Both appear in the journal, but
    /// only .lqtest files are searched for a prior droop.
    /// </summary>
    private static bool IsTrialFile(string path)
        => path.EndsWith(".lqtest", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".writing", StringComparison.OrdinalIgnoreCase);

    // Two numbering shapes: ГГГГ-КОД-НННН and the same without a code; the code is at most
    // 15 letters or digits, the sequence at most six digits.
    [GeneratedRegex(@"^(\d{4})-(?:([\p{L}\d]{1,15})-)?(\d{1,6})$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberRegex();

    /// <summary>
    /// The comparison follows the current culture, so the same pair may compare differently under
    /// another culture.
    /// </summary>
    internal static bool Same(string first, string second)
        => string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(), StringComparison.CurrentCultureIgnoreCase);
}
