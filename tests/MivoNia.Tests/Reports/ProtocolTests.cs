using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using MivoNia.Core.Trials;
using MivoNia.Reports;
using MivoNia.Reports.Protocol;
using UglyToad.PdfPig;

namespace MivoNia.Tests.Reports;

public sealed class ProtocolTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("mivo-protocol-").FullName;

    private static readonly ProtocolOptions Options = new()
    {
        Organization = "ООО «Испытатель»", Graphics = new ProtocolPainter(), FileName = "17",
        Issuer = new ProtocolIssuer(ProtocolPlace.Program, "1.0"),
    };

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>The PDF's text over all pages without spaces (PdfPig drops the plain ones, not the
    /// no-break spaces the writer puts between numbers and units) and its image count.</summary>
    private static (string Text, int Images) Pdf(ReportDocument report)
    {
        using var stream = new MemoryStream();
        PdfReportWriter.Write(report, stream);
        stream.Position = 0;
        using var pdf = PdfDocument.Open(stream);
        return (Bare(string.Concat(pdf.GetPages().Select(page => page.Text))), pdf.GetPages().Sum(page => page.GetImages().Count()));
    }

    private static string Docx(ReportDocument report)
    {
        using var stream = new MemoryStream();
        DocxReportWriter.Write(report, stream);
        stream.Position = 0;
        using var document = WordprocessingDocument.Open(stream, false);
        Assert.Empty(new OpenXmlValidator().Validate(document).Select(error => error.Description));
        // The writers keep a number and its unit together with a no-break space.
        return document.MainDocumentPart!.Document!.Body!.InnerText.Replace('\u00A0', ' ');
    }

    private static string Bare(string text) => text.Replace(" ", string.Empty).Replace("\u00A0", string.Empty);

    [Fact]
    public void GensetTrialFile_GivesProtocolWithItsStepsIndicatorsAndVerdicts()
    {
        var content = TrialFileReader.Read(TrialFiles.Genset(folder));
        Assert.True(content.Complete, content.Problem);

        var report = TrialProtocolBuilder.Build(content, Options);
        var (pdf, images) = Pdf(report);
        string docx = Docx(report);

        var outcome = content.Completion!.Outcome;
        Assert.Contains(outcome.AllIndicators(), item => item.Verdict == TrialVerdict.Conforms);
        foreach (string text in outcome.Steps.SelectMany(step => step.Indicators.Select(item => $"{item.Caption} — шаг {step.StepIndex + 1}").Prepend(step.Caption))
            .Concat(outcome.Cross.Select(item => item.Caption + " — переход"))
            .Concat(outcome.AllIndicators().Select(item => TrialText.Verdict(item.Verdict)))
            .Append("Протокол испытаний № 17/П").Append(TrialText.Outcome(outcome.Kind)))
        {
            Assert.True(docx.Contains(text), text);
            Assert.True(pdf.Contains(Bare(text)), text);
        }
        // The brand block and a chart per transition.
        Assert.True(images >= 3, $"{images} images");
        Assert.Contains("ДЕМО", pdf);
    }

    [Fact]
    public void DischargeTrialFile_GivesBatteryActWithItsCapacityVerdict()
    {
        var content = TrialFileReader.Read(TrialFiles.Discharge(folder));
        Assert.True(BatteryActBuilder.CanBuild(content));
        var capacity = content.Completion!.Outcome.Steps[0].Indicators.Single(item => item.Indicator == TrialIndicator.BatteryCapacity);
        Assert.Equal(TrialVerdict.Conforms, capacity.Verdict);

        var act = BatteryActBuilder.Build(content, Options);
        var (pdf, images) = Pdf(act);
        string docx = Docx(act);

        foreach (string text in new[] { "Акт № 18-А/П", "контрольного разряда аккумуляторной батареи", "Батарея годна к эксплуатации",
            ProtocolText.Fixed(content.Completion.Outcome.Steps[0].Discharge!.CapacityPercent!.Value, 1) + " %", "Приложение: протокол испытаний № 18/П" })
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
    public void BatteryAct_RefusesAGensetTrialAndProtocol_AFileWithoutDescription()
    {
        var genset = TrialFileReader.Read(TrialFiles.Genset(folder));

        Assert.False(BatteryActBuilder.CanBuild(genset));
        Assert.Throws<InvalidOperationException>(() => BatteryActBuilder.Build(genset, Options));
        Assert.Throws<InvalidDataException>(() => TrialProtocolBuilder.Build(new TrialFileContent(), Options));
    }
}
