using MivoNia.Core.Signing;
using MivoNia.Core.Site;

namespace MivoNia.Tests.Site;

/// <summary>
/// DemoRoot reads from the build output folder, so the demo data has to be copied there.
/// </summary>
public class SiteLoaderTests
{
    /// <summary>The demo module's data folder as the App ships it (MivoNia.App/demo).</summary>
    internal static string DemoRoot => Path.Combine(AppContext.BaseDirectory, "demo", "nm250");

    /// <summary>Loads a data folder laid out as the App's (Settings/site.json, Profiles) against the production keys.</summary>
    internal static SiteLoadResult Load(string root, bool allowUnsigned = true) => SiteLoader.Load(
        Path.Combine(root, "Settings", "site.json"), Path.Combine(root, "Profiles"),
        TrustedSigningKeys.Production, allowUnsigned);

    [Fact]
    public void LoadsTheDemoSiteIntoASystemModel()
    {
        var result = Load(DemoRoot);

        Assert.Empty(result.Notes);
        Assert.Empty(result.Problems);
        var file = Assert.Single(result.Profiles);
        Assert.True(file.Accepted, file.Problem ?? file.Result.Report.ToText());
        Assert.DoesNotContain(file.Result.Report.Issues, issue => issue.IsError);
        var device = Assert.Single(result.Model.Devices);
        Assert.Equal(("m250017", "250017"), (device.Id, device.Serial));
        // The demo profile carries no signature; the default allowUnsigned of true lets it load
        // and only flags it.
        Assert.True(result.HasUnsigned);
        Assert.Equal([file.File], result.UsedProfileFiles);
        var input = Assert.Single(device.Type.Inputs);
        Assert.Equal(7, input.StepCount);
        Assert.NotNull(input.Auto);
        Assert.Single(device.Type.Meters);
        Assert.Equal(2, device.Type.Apparatus.Count);
        Assert.Contains(device.Type.Parameters, parameter => parameter.Service);

        // The stored ports equal the profile's, so writing the same settings back keeps them as defaults.
        var module = result.Site.Find("M250017")!;
        var network = module.Network(device.Type.Ports);
        Assert.Equal(("localhost", 502, 503, 1), (network.Host, network.Port, network.SharedPort, network.UnitId));
        module.SetNetwork(network, device.Type.Ports);
        // Values equal to the profile's are stored as null, and the profile's value shows through
        // again.
        Assert.Equal((null, null, null), (module.Port, module.SharedPort, module.UnitId));
        Assert.Equal(503, module.Network(device.Type.Ports).SharedPort);
    }

    [Fact]
    public void UnsignedProfileIsRefusedWhereUnsignedIsNotAllowed()
    {
        var result = Load(DemoRoot, allowUnsigned: false);

        var file = Assert.Single(result.Profiles);
        Assert.False(file.Accepted);
        Assert.Equal(SignatureState.Missing, file.Result.Signature.State);
        // A refused profile adds no device and is reported as one problem under its module id.
        Assert.Empty(result.Model.Devices);
        Assert.Equal("m250017", Assert.Single(result.Problems).ModuleId);
    }

    [Fact]
    public void SiteFileOfAnotherVersionIsCopiedAsideBeforeTheNextSaveReplacesIt()
    {
        string folder = Directory.CreateTempSubdirectory("mivo-site-").FullName;
        try
        {
            string path = Path.Combine(folder, "site.json");
            // Version 1 is not the format read here: its modules are dropped and the file is
            // copied aside unchanged, with the one note naming the copy.
            const string stored = """{ "format": "mivonia-site", "formatVersion": 1, "modules": [ { "id": "m1", "port": 1502 } ] }""";
            File.WriteAllText(path, stored);

            var result = SiteLoader.Load(path, Path.Combine(DemoRoot, "Profiles"), TrustedSigningKeys.Production, true);

            Assert.Empty(result.Site.Modules);
            string copy = Assert.Single(Directory.GetFiles(folder, "site.json.*.bak"));
            Assert.Equal(stored, File.ReadAllText(copy));
            Assert.Contains(copy, Assert.Single(result.Notes));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void JsonStoreRoundTripReportsADefaultedMember()
    {
        string folder = Directory.CreateTempSubdirectory("mivo-site-").FullName;
        try
        {
            string path = Path.Combine(folder, "Settings", "site.json");
            // The Settings folder does not exist yet; Write creates it.
            JsonStore.Write(path, new SiteDocument { Title = "Стенд", Modules = [new SiteModule { Id = "m1", Port = 1502 }] });
            var read = JsonStore.Read<SiteDocument>(path, out var defaulted, out var warning);
            Assert.Equal(("Стенд", 1502), (read!.Title, read.Modules[0].Port));
            Assert.Empty(defaulted);
            Assert.Null(warning);

            // A null title is replaced by an empty string and reported under its JSON name.
            File.WriteAllText(path, """{ "format": "mivonia-site", "formatVersion": 2, "title": null, "modules": [] }""");
            read = JsonStore.Read<SiteDocument>(path, out defaulted, out _);
            Assert.Equal(string.Empty, read!.Title);
            Assert.Equal(["title"], defaulted);

            // An unknown member is an error, while a missing file reads as null.
            File.WriteAllText(path, """{ "title": "Стенд", "modulez": [] }""");
            Assert.Throws<InvalidDataException>(() => JsonStore.Read<SiteDocument>(path));
            Assert.Null(JsonStore.Read<SiteDocument>(Path.Combine(folder, "absent.json")));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
