using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using MivoNia.Core;
using MivoNia.Reports;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UglyToad.PdfPig;

namespace MivoNia.Tests.Reports;

public class ReportWritersTests
{
    private static byte[] Png()
    {
        // A plain 60×30 image; only its embedding matters, not its content.
        using var image = new Image<Rgba32>(60, 30, new Rgba32(0, 69, 134));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>Every block kind; <paramref name="bare"/> drops the header band, the watermark and the signers.</summary>
    private static ReportDocument Template(bool bare = false)
    {
        // The same PNG serves as brand, figure and highlight icon.
        byte[] png = Png();
        var report = new ReportDocument
        {
            Title = "Протокол испытаний генератора",
            Subtitle = "Объект: подстанция Северная",
            Organization = bare ? string.Empty : "ООО «Испытатель»",
            Footer = "Протокол № 7",
            Brand = bare ? null : png,
            Watermark = bare ? null : ReportDocument.DemoWatermark,
        };
        report.Blocks.Add(new ReportHeading("Результаты измерений"));
        report.Blocks.Add(new ReportParagraph("Испытание проведено полностью.", Tone.Success, Bold: true));
        report.Blocks.Add(new ReportFields([new ReportField("Заказчик", "Завод «Мотор»")]));
        report.Blocks.Add(new ReportTable([new ReportColumn("Ступень", 1), new ReportColumn("Итог", 2, ReportAlign.Right)],
            [[new ReportCell("Первая"), new ReportCell("Норма превышена", Tone.Danger)], [new ReportCell("Вторая")]]));
        report.Blocks.Add(new ReportImage(png, 4, 2, "Рисунок — переходный процесс"));
        report.Blocks.Add(new ReportVerdict("Соответствует", Tone.Success, ["Все показатели в норме"]));
        report.Blocks.Add(new ReportSideBySide([new ReportField("Ток", "120 А")], new ReportHighlight("98 %", "Коэффициент", Tone.Success, png, 3, 1.5)));
        report.Blocks.Add(new ReportSignatures(bare ? [] : [new ReportSigner("Испытатель", "Иванов И. И.", "инженер")]));
        return report;
    }

    [Fact]
    public void Pdf_KeepsCyrillicImagesAndWatermarkInEmbeddedLiberationSans()
    {
        using var stream = new MemoryStream();
        PdfReportWriter.Write(Template(), stream);

        stream.Position = 0;
        using var pdf = PdfDocument.Open(stream);
        var page = Assert.Single(pdf.GetPages());
        // PdfPig joins the letters without the spaces, which are not drawn.
        foreach (string text in new[] { "Протокол испытаний генератора", "Норма превышена", "Иванов И. И.", "Страница 1 из 1", "ДЕМО" })
        {
            // The PDF text lacks spaces.
            Assert.Contains(text.Replace(" ", string.Empty), page.Text);
        }

        // Brand, figure and highlight icon.
        Assert.Equal(3, page.GetImages().Count());
        // The report's own font, not a system font found by PdfSharpCore's default resolver.
        Assert.All(page.Letters, letter => Assert.Contains("Liberation Sans", letter.FontName));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Docx_OpensAndValidates(bool bare)
    {
        using var stream = new MemoryStream();
        DocxReportWriter.Write(Template(bare), stream);

        stream.Position = 0;
        using var document = WordprocessingDocument.Open(stream, false);
        Assert.Empty(new OpenXmlValidator().Validate(document).Select(error => error.Description));
        MainDocumentPart main = document.MainDocumentPart!;
        string body = main.Document!.Body!.InnerText;
        Assert.Contains("Норма превышена", body);
        Assert.Contains("Рисунок — переходный процесс", body);
        // Without the brand, only the figure and the highlight icon remain.
        Assert.Equal(bare ? 2 : 3, main.ImageParts.Count());
        // The watermark is looked for as the string "ДЕМО" in the raw XML of the header parts.
        Assert.Equal(bare ? 0 : 1, main.HeaderParts.Count(part => new StreamReader(part.GetStream()).ReadToEnd().Contains("string=\"ДЕМО\"")));
        if (!bare)
        {
            Assert.Contains("Иванов И. И.", body);
        }
    }
}
