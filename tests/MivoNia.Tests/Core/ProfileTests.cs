using System.Text;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;
using MivoNia.Core.Signing;

namespace MivoNia.Tests.Core;

public class ProfileTests
{
    /// <summary>
    /// The profile is read from the test output folder, next to the test assembly.
    /// </summary>
    internal static string ModulePath => Path.Combine(AppContext.BaseDirectory, "Data", "Core", "module.lqprofile");

    internal static byte[] ModuleBytes() => File.ReadAllBytes(ModulePath);

    internal static LoadInputModel ModuleInput()
    {
        // No trusted keys are given, so an unsigned profile still loads, with its signature
        // Missing.
        var result = ProfileLoader.Load(ModuleBytes(), []);
        Assert.True(result.IsLoaded, result.Report.ToText());
        return Assert.Single(result.Profile!.DeviceType.Inputs);
    }

    [Fact]
    public void LoadsValidatesAndCompilesAProfile()
    {
        var result = ProfileLoader.Load(ModuleBytes(), []);

        Assert.True(result.IsLoaded, result.Report.ToText());
        Assert.Equal(SignatureState.Missing, result.Signature.State);
        var input = Assert.Single(result.Profile!.DeviceType.Inputs);
        Assert.Equal([LoadKind.Active, LoadKind.Active, LoadKind.Active, LoadKind.Inductive, LoadKind.Inductive], input.StepKinds);
        Assert.Equal([10000L, 20000, 40000, 0, 0], input.StepActiveW);
        Assert.Equal(30000 + 15000, input.NominalInductiveVar);
    }

    [Fact]
    public void OverlappingSectionBitsAreRejected()
    {
        // Moving a bit from 3 to 2 makes two sections share a bit. The error is reported at
        // section l's bit.
        byte[] bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(ModuleBytes())
            .Replace("\"bit\": 3", "\"bit\": 2"));

        var result = ProfileLoader.Load(bytes, []);

        Assert.False(result.IsLoaded);
        Assert.Contains(result.Report.Issues, issue => issue.IsError && issue.Path == "device/inputs/in1/sections/l/bit");
    }

    [Fact]
    public void SignedProfileVerifiesAndAChangedByteFails()
    {
        string folder = Directory.CreateTempSubdirectory("mivo-core-").FullName;
        try
        {
            string keyPath = Path.Combine(folder, "test" + SigningKeyFile.FileExtension);
            File.WriteAllBytes(keyPath, SigningKeyFile.Create("test-key", "пароль-ключа", DateTimeOffset.UnixEpoch));
            // Only the envelope's content bytes are signed; WriteRaw wraps them with the
            // signature.
            byte[] content = ProfileFile.ParseEnvelope(ModuleBytes(), new ValidationReport())!.ContentBytes!;
            using (SigningKey key = SigningKeyFile.Open(File.ReadAllBytes(keyPath), "пароль-ключа"))
                File.WriteAllBytes(Path.Combine(folder, "signed.lqprofile"), ProfileFile.WriteRaw(content, ProfileSignature.Sign(content, key)));
            // The trusted list holds only the public part read back from the key file.
            TrustedKey[] trusted = [SigningKeyFile.ReadPublic(File.ReadAllBytes(keyPath))];

            var signed = ProfileLoader.LoadFile(Path.Combine(folder, "signed.lqprofile"), trusted);
            Assert.True(signed.IsLoaded, signed.Report.ToText());
            Assert.Equal(SignatureState.Valid, signed.Signature.State);

            byte[] changed = File.ReadAllBytes(Path.Combine(folder, "signed.lqprofile"));
            // Turning the first "40000" into "50000" changes one signed byte, which must make the
            // signature Invalid.
            changed[changed.AsSpan().IndexOf("40000"u8)] = (byte)'5';
            Assert.Equal(SignatureState.Invalid, ProfileLoader.Load(changed, trusted).Signature.State);
            // A wrong password makes opening the key file throw instead of returning a key.
            Assert.Throws<InvalidDataException>(() => SigningKeyFile.Open(File.ReadAllBytes(keyPath), "другой-пароль"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
