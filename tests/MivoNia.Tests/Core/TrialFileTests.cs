using MivoNia.Core.Trials;

namespace MivoNia.Tests.Core;

public sealed class TrialFileTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("mivo-trial-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Values exact in float, as the sample codec stores them.</summary>
    private static TrialSample Sample(double timeS) =>
        new(timeS, 400, 401, 399.5, 100, 101, 99, 69.25, 10, 50.125, Ua: 231);

    private TrialFileWriter Start()
    {
        var description = new TrialDescription
        {
            ProtocolNumber = "42",
            Started = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.FromHours(3)),
            Program = BuiltInPrograms.Find("p1")!,
            Passport = new GensetPassport { Name = "ДГУ-100", RatedPowerKw = 100 },
        };
        var writer = TrialFileWriter.Create(Path.Combine(folder, "42"), description);
        // Start writes data but never completes the file. The torn-file test relies on that.
        writer.AppendSeconds([Sample(0), Sample(1)]);
        writer.AppendFastWindow(new TrialFastWindow { Caption = "наброс", StepIndex = 2, Samples = [Sample(1.02), Sample(1.04)] });
        writer.AppendTableRow(new TrialTableRow { StepIndex = 1, TimeS = 1, Values = Sample(1) });
        return writer;
    }

    [Fact]
    public void WrittenTrialFileReadsBack()
    {
        string path;
        string checksum;
        using (var writer = Start())
        {
            writer.AppendEvent(new TrialEvent { TimeS = 1, Kind = "note", Text = "шаг 2" });
            // The checksum returned by the writer must equal the one the reader computes.
            path = writer.Complete(new TrialCompletion { Outcome = new TrialOutcome { Kind = TrialOutcomeKind.Conforms } }, out checksum);
        }

        var content = TrialFileReader.Read(path);

        Assert.True(content.Complete, content.Problem);
        Assert.Null(content.Problem);
        Assert.Equal(checksum, content.Checksum);
        // A complete file is valid to its last byte.
        Assert.Equal(new FileInfo(path).Length, content.ValidLength);
        Assert.Equal("42", content.Description!.ProtocolNumber);
        Assert.Equal("p1", content.Description.Program.Id);
        Assert.Equal(BuiltInPrograms.Find("p1")!.Steps.Count, content.Description.Program.Steps.Count);
        Assert.Equal([Sample(0), Sample(1)], content.Seconds);
        var window = Assert.Single(content.FastWindows);
        Assert.Equal(("наброс", 2), (window.Caption, window.StepIndex));
        Assert.Equal([1.02, 1.04], window.Samples.Select(sample => sample.TimeS));
        Assert.Equal(Sample(1), Assert.Single(content.Table).Values);
        Assert.Equal("шаг 2", Assert.Single(content.Events).Text);
        Assert.Equal(TrialOutcomeKind.Conforms, content.Completion!.Outcome.Kind);
    }

    [Fact]
    public void CutOffFileIsReadToItsLastWholeSectionAndRecovered()
    {
        string path;
        // Disposing without Complete leaves a file of whole sections; its length is the valid
        // length expected after the tear.
        using (var writer = Start()) path = writer.Path;
        long whole = new FileInfo(path).Length;
        // A section torn off by a crash: a header promising more bytes than follow.
        using (var stream = new FileStream(path, FileMode.Append)) stream.Write([5, 0, 1, 0, 100, 0, 0, 0, 1, 2, 3]);

        var torn = TrialFileReader.Read(path);

        Assert.False(torn.Complete);
        Assert.NotNull(torn.Problem);
        Assert.Equal(whole, torn.ValidLength);
        Assert.Equal(2, torn.Seconds.Count);

        // Finish returns the recovered path. The result is a complete file with an Interrupted
        // outcome and a closing "interrupt" event.
        var recovered = TrialFileReader.Read(TrialFileRecovery.Finish(path));

        Assert.True(recovered.Complete, recovered.Problem);
        Assert.Equal(TrialOutcomeKind.Interrupted, recovered.Completion!.Outcome.Kind);
        Assert.Equal(2, recovered.Seconds.Count);
        Assert.Equal("interrupt", recovered.Events.Last().Kind);
    }

    [Fact]
    public void ChangedByteInACompleteFileIsCaught()
    {
        string path;
        using (var writer = Start()) path = writer.Complete(new TrialCompletion(), out _);
        byte[] bytes = File.ReadAllBytes(path);
        // Flips one bit in the fourth payload byte of the first section. The CRC then fails, and
        // the description from that section is lost.
        bytes[TrialFileFormat.PrefixLength + TrialFileFormat.SectionHeaderLength + 3] ^= 0x40;
        File.WriteAllBytes(path, bytes);

        var content = TrialFileReader.Read(path);

        Assert.False(content.Complete);
        Assert.Null(content.Description);
        Assert.Contains("CRC", content.Problem);
        // A file that is not a trial file at all throws, rather than coming back with a Problem.
        Assert.Throws<InvalidDataException>(() => TrialFileReader.Read(ProfileTests.ModulePath));
    }
}
