/*
 * Единое оформление отчётов.
 *
 * Палитра, шрифты и размеры собраны здесь, чтобы отчёты разных форматов
 * выглядели одинаково.
 */

using MivoNia.Core;

namespace MivoNia.Reports;

/// <summary>Оформление отчётов. Размеры заданы в сантиметрах.</summary>
internal static class ReportLook
{
    /// <summary>Шрифт отчётов.</summary>
    public const string Font = "Arial";

    /// <summary>Фирменный цвет.</summary>
    public const string Brand = "004586";

    /// <summary>
    /// Colours are six-digit RGB hex without a leading '#'. Only WatermarkDocxColor carries one.
    /// </summary>
    public const string Text = "1A1F26";

    public const string Muted = "5B6778";
    /// <summary>
    /// Accent has the same value as Brand.
    /// </summary>
    public const string Accent = "004586";
    public const string Rule = "DCE2EA";
    public const string HeaderRule = "9AA6B4";

    /// <summary>
    /// Each tone has a strong text colour and a pale fill colour. ToneColor and ToneSoft must stay
    /// in step with these pairs.
    /// </summary>
    public const string Success = "2E7D32";
    public const string SuccessSoft = "EAF5EB";
    public const string Danger = "C62828";
    public const string DangerSoft = "FCEBEA";
    public const string Warning = "A86A0C";
    public const string WarningSoft = "FDF3E1";

    public const double Body = 9.5;
    public const double Small = 8;
    public const double TableBody = 8.5;
    public const double TableSmall = 7.5;
    public const double TitleSize = 17;
    public const double SubtitleSize = 10;
    public const double Heading1 = 12.5;
    public const double Heading2 = 10.5;
    public const double FooterSize = 7.5;

    /// <summary>А4.</summary>
    public const double PageWidthCm = 21.0;

    /// <summary>А4.</summary>
    public const double PageHeightCm = 29.7;

    public const double MarginTopCm = 1.8;
    public const double MarginBottomCm = 2.0;
    public const double MarginLeftCm = 2.0;
    public const double MarginRightCm = 1.5;
    public const double FooterDistanceCm = 1.0;
    /// <summary>
    /// 21.0 - 2.0 - 1.5 = 17.5 cm of usable width.
    /// </summary>
    public const double ContentWidthCm = PageWidthCm - MarginLeftCm - MarginRightCm;

    /// <summary>
    /// Also used as the fallback width of the brand image when its size cannot be read.
    /// </summary>
    public const double FieldLabelCm = 5.2;
    public const double SideLabelCm = 3.3;
    public const double SideValueCm = 6.9;
    public const double SideGapCm = 0.4;

    /// <summary>Ширина выделенного значения.</summary>
    public const double SideHighlightCm = 6.899999999999999;

    /// <summary>Кегль выделенного значения.</summary>
    public const double HighlightSize = 22;

    public const double LogoHeightCm = 1.4;
    public const double BrandHeightCm = 1.3;

    public const double BrandRule = 2.25;

    /// <summary>Кегль надписи на черновике.</summary>
    public const double WatermarkSize = 150;

    /// <summary>
    /// Непрозрачность надписи на черновике, 0-255.
    /// </summary>
    public const int WatermarkAlpha = 46;

    /// <summary>Цвет надписи на черновике в DOCX.</summary>
    public const string WatermarkDocxColor = "#C0C6D0";

    /// <summary>Цвет текста для тона.</summary>
    public static string ToneColor(Tone tone) => tone switch
    {
        Tone.Success => Success,
        Tone.Danger => Danger,
        Tone.Warning => Warning,
        Tone.Neutral => Muted,
        _ => Text,
    };

    /// <summary>Мягкий (бледный) цвет для заливки.</summary>
    public static string ToneSoft(Tone tone) => tone switch
    {
        Tone.Success => SuccessSoft,
        Tone.Danger => DangerSoft,
        Tone.Warning => WarningSoft,
        _ => "F1F4F7",
    };

    /// <summary>Ширина графы, пропорциональная весу, в см.</summary>
    public static double[] ColumnWidths(IReadOnlyList<ReportColumn> columns, double totalCm)
    {
        // Weights below 0.01, including zero and negative ones, count as 0.01, so a non-empty list
        // never divides by zero. An empty list gives an empty array. Weights 1 and 3 over 17.5 cm
        // give 4.375 and 13.125 cm.
        var sum = columns.Sum(column => Math.Max(0.01, column.Weight));
        return columns.Select(column => totalCm * Math.Max(0.01, column.Weight) / sum).ToArray();
    }

    /// <summary>
    /// Размер логотипа в сантиметрах. Высота фиксирована, ширина ограничена 3,5 см.
    /// Размер берётся из заголовка картинки; если он неизвестен, логотип занимает 2,8 см в ширину.
    /// </summary>
    public static (double Width, double Height) LogoSize(byte[] image)
    {
        var (width, height) = ImageInfo.Size(image);
        // Zero or negative sizes mean the header was not recognised.
        if (width <= 0 || height <= 0)
        {
            return (2.8, LogoHeightCm);
        }

        double scaled = LogoHeightCm;
        double scaledWidth = scaled * width / height;
        // A 400×100 image would be 5.6 cm wide at 1.4 cm high. It is capped to 3.5 cm wide and its
        // height drops to 0.875 cm, keeping the aspect ratio.
        if (scaledWidth > 3.5)
        {
            scaledWidth = 3.5;
            scaled = scaledWidth * height / width;
        }

        return (scaledWidth, scaled);
    }

    /// <summary>Размер фирменной плашки: по высоте плашки, но не шире 8 см.</summary>
    public static (double Width, double Height) BrandSize(byte[] image)
    {
        var (width, height) = ImageInfo.Size(image);
        if (width <= 0 || height <= 0)
        {
            return (FieldLabelCm, BrandHeightCm);
        }

        // Width is capped at 8 cm and height follows the aspect ratio. A 1000×100 image would be
        // 13 cm wide, so it becomes 8 × 0.8 cm.
        double scaled = Math.Min(8.0, BrandHeightCm * width / height);
        return (scaled, scaled * height / width);
    }
}
