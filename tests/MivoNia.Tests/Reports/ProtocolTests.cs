using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using MivoNia.Core.Trials;
using MivoNia.Reports;
using MivoNia.Reports.Protocol;
using MivoNia.Tests.Runtime;
using UglyToad.PdfPig;

namespace MivoNia.Tests.Reports;

/// <summary>
/// Tests in the collection share the TrialRunFiles fixture and never run in parallel with each
/// other.
/// </summary>
[Collection(TrialRuns.Collection)]
public sealed class ProtocolTests(TrialRunFiles files)
{
    private static readonly ProtocolOptions Options = new()
    {
        Organization = "ООО «Испытатель»", Graphics = new ProtocolPainter(), FileName = "17",
        Issuer = new ProtocolIssuer(ProtocolPlace.Program, "1.0"),
    };

    /// <summary>The PDF's text over all pages without spaces (PdfPig drops the plain ones, not the
    /// no-break spaces the writer puts between numbers and units) and its image count.</summary>
    private static (string Text, int Images) Pdf(ReportDocument report)
    {
        using var stream = new MemoryStream();
        PdfReportWriter.Write(report, stream);
        stream.Position = 0;
        using var pdf = PdfDocument.Open(stream);
        // Images are counted over every page, not just the first.
        return (Bare(string.Concat(pdf.GetPages().Select(page => page.Text))), pdf.GetPages().Sum(page => page.GetImages().Count()));
    }

    private static string Docx(ReportDocument report)
    {
        using var stream = new MemoryStream();
        DocxReportWriter.Write(report, stream);
        stream.Position = 0;
        using var document = WordprocessingDocument.Open(stream, false);
        // The document must also pass Open XML schema validation.
        Assert.Empty(new OpenXmlValidator().Validate(document).Select(error => error.Description));
        // The writers keep a number and its unit together with a no-break space.
        return document.MainDocumentPart!.Document!.Body!.InnerText.Replace('\u00A0', ' ');
    }

    private static string Bare(string text) => text.Replace(" ", string.Empty).Replace("\u00A0", string.Empty);

    private static string Number(TrialFileContent content, string suffix = "") =>
        ProtocolNumbers.WithIndex(content.Description!.ProtocolNumber + suffix, ProtocolNumbers.ProgramIndex);

    [Fact]
    public async Task GensetTrialFile_GivesProtocolWithItsStepsIndicatorsAndVerdicts()
    {
        var content = TrialFileReader.Read(await files.Genset);

        var report = TrialProtocolBuilder.Build(content, Options);
        var (pdf, images) = Pdf(report);
        string docx = Docx(report);

        var outcome = content.Completion!.Outcome;
        Assert.Equal(3, outcome.Steps.Count);
        Assert.Contains(outcome.AllIndicators(), item => item.Verdict == TrialVerdict.Conforms);
        // Each step's caption, its indicators tagged with the 1-based step number, the cross-step
        // indicators tagged "переход", every verdict text, the protocol title and the outcome.
        foreach (string text in outcome.Steps.SelectMany(step => step.Indicators.Select(item => $"{item.Caption} — шаг {step.StepIndex + 1}").Prepend(step.Caption))
            .Concat(outcome.Cross.Select(item => item.Caption + " — переход"))
            .Concat(outcome.AllIndicators().Select(item => TrialText.Verdict(item.Verdict)))
            .Append("Протокол испытаний № " + Number(content)).Append(TrialText.Outcome(outcome.Kind)))
        {
            Assert.True(docx.Contains(text), text);
            // PDF text has lost its spaces, so the expected text is stripped too.
            Assert.True(pdf.Contains(Bare(text)), text);
        }
        // The brand block and a chart per transition.
        Assert.True(images >= 1 + content.FastWindows.Count, $"{images} images");
        // ДЕМО appears exactly when the description marks the file as a demo; a null mark counts
        // as not a demo.
        Assert.Equal(content.Description!.Demo == true, pdf.Contains("ДЕМО"));
    }

    [Fact]
    public async Task DischargeTrialFile_GivesBatteryActWithItsCapacityVerdict()
    {
        var content = TrialFileReader.Read(await files.Discharge);
        Assert.True(BatteryActBuilder.CanBuild(content));
        var step = content.Completion!.Outcome.Steps[0];
        Assert.Equal(TrialVerdict.Conforms, step.Indicators.Single(item => item.Indicator == TrialIndicator.BatteryCapacity).Verdict);

        var act = BatteryActBuilder.Build(content, Options);
        var (pdf, images) = Pdf(act);
        string docx = Docx(act);

        // The act's number is the protocol number with the "-А" suffix, taken before the index is
        // added.
        foreach (string text in new[] { "Акт № " + Number(content, "-А"), "контрольного разряда аккумуляторной батареи", "Батарея годна к эксплуатации",
            ProtocolText.Fixed(step.Discharge!.CapacityPercent!.Value, 1) + " %", "Приложение: протокол испытаний № " + Number(content) })
        {
            Assert.True(docx.Contains(text), text);
            Assert.True(pdf.Contains(Bare(text)), text);
        }
        // The brand block and the U(t) chart.
        Assert.Equal(2, images);
        // The protocol of the same file takes the discharge sheet.
        Assert.Contains("Контрольный разряд: шаг 1", Docx(TrialProtocolBuilder.Build(content, Options)));
    }

    [Fact]
    public async Task BatteryAct_RefusesAGensetTrialAndProtocol_AFileWithoutDescription()
    {
        var genset = TrialFileReader.Read(await files.Genset);

        Assert.False(BatteryActBuilder.CanBuild(genset));
        Assert.Throws<InvalidOperationException>(() => BatteryActBuilder.Build(genset, Options));
        // Content without a description is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TrialProtocolBuilder.Build(new TrialFileContent(), Options));
    }
}
