using System.Text.RegularExpressions;

namespace MivoNia.Reports;

/// <summary>
/// Helpers de quebra de linha para os relatórios.
/// <list type="bullet">
/// <item><see cref="KeepUnits"/>: mantém "70 W", "110 V" e similares como um pedaço só.</item>
/// <item><see cref="WrapParts"/>: quebra um texto longo em várias linhas, usando como
/// fronteiras as palavras que terminam em pontuação (, ;) ou em marcadores
/// (· | •) e os separadores isolados.</item>
/// </list>
/// </summary>
internal static class ReportText
{
    /// <summary>
    /// Fração da largura da célula efetivamente usada ao decidir a quebra.
    /// Cobre eventuais diferenças entre a medida do PDFSharp e a renderização
    /// final da célula.
    /// </summary>
    private const double Reserve = 0.96;

    /// <summary>
    /// Substitui o espaço entre um número e a unidade por espaço inseparável.
    /// </summary>
    public static string KeepUnits(string text)
    {
        if (!text.Contains(' '))
        {
            return text;
        }
        return UnitSpace.Replace(text, "\u00A0");
    }

    /// <summary>
    /// Quebra <paramref name="text"/> em pedaços que cabem em <paramref name="widthCm"/>
    /// (a 96 % da largura) na fonte informada, ligando-os com '\n'. Se o texto
    /// tiver no máximo um trecho, devolve <paramref name="text"/> intacto.
    /// </summary>
    public static string WrapParts(string text, double widthCm, double sizePt)
    {
        var parts = Parts(text);
        // Empty or single-part text returns before any font is loaded.
        if (parts.Count <= 1)
        {
            return text;
        }
        ReportFonts.Install();
        var font = new PdfSharpCore.Drawing.XFont("Arial", sizePt);
        // Centimetres to points: 5 cm / 2.54 × 72 ≈ 141.7 pt, and 96 % of that leaves about 136.1
        // pt per line.
        double maxWidth = (widthCm / 2.54 * 72.0) * Reserve;

        using var gfx = PdfSharpCore.Drawing.XGraphics.CreateMeasureContext(
            new PdfSharpCore.Drawing.XSize(1000.0, 1000.0),
            PdfSharpCore.Drawing.XGraphicsUnit.Point,
            PdfSharpCore.Drawing.XPageDirection.Downwards);

        var lines = new List<string>();
        string current = parts[0];
        foreach (var part in parts.Skip(1))
        {
            string candidate = current + " " + part;
            // Parts are never split, so a part wider than maxWidth still ends up alone on its own
            // line.
            if (gfx.MeasureString(candidate, font).Width <= maxWidth)
            {
                current = candidate;
                continue;
            }
            lines.Add(current);
            current = part;
        }
        lines.Add(current);
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Divide o texto em trechos: as palavras vão sendo acumuladas até uma que
    /// seja separador (· | • — –) ou termine em , ; | · •, que fecha o trecho.
    /// Mantém os separadores no texto.
    /// </summary>
    private static List<string> Parts(string text)
    {
        var parts = new List<string>();
        var current = new List<string>();
        // Only the plain space splits words, so the non-breaking space from KeepUnits keeps "70 W"
        // in one token. Runs of spaces come back as single spaces.
        foreach (var token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            current.Add(token);
            // RemoveEmptyEntries keeps every token non-empty, so the last character always exists.
            char last = token[token.Length - 1];
            // The dashes close a part only when they stand alone. A word ending in a dash does
            // not.
            if (last is ',' or ';' or '|' or '·' or '•' || Separators.Contains(token))
            {
                parts.Add(string.Join(' ', current));
                current.Clear();
            }
        }
        if (current.Count > 0)
        {
            parts.Add(string.Join(' ', current));
        }
        return parts;
    }

    private static readonly HashSet<string> Separators = ["·", "|", "•", "—", "–"];

    /// <summary>
    /// Only one plain space between a digit and a letter, % or ° is replaced, e.g. "110 V".
    /// </summary>
    private static readonly Regex UnitSpace = new(
        @"(?<=\d) (?=[\p{L}%°])",
        RegexOptions.CultureInvariant);
}
