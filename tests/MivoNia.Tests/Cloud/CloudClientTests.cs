using System.Net;
using MivoNia.Cloud.Client;
using MivoNia.Core.Archive;
using MivoNia.Stubs.Cloud;

namespace MivoNia.Tests.Cloud;

/// <summary>
/// The cloud client against the stand-in server (stubs/CloudServer), reached through its address.
/// </summary>
public sealed class CloudClientTests : IAsyncLifetime
{
    private const string Email = "engineer@test.invalid";
    private const string Password = "пароль-1";
    private readonly string root = Directory.CreateTempSubdirectory("mivo-cloud-").FullName;
    private CloudStandIn cloud = null!;
    private HttpClient http = null!;

    public async Task InitializeAsync()
    {
        cloud = await CloudStandIn.StartAsync();
        cloud.AddAccount(Email, Password);
        http = new HttpClient { BaseAddress = cloud.Address };
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await cloud.DisposeAsync();
        Directory.Delete(root, true);
    }

    [Fact]
    public async Task RegisteredLaptopReadsItselfBack()
    {
        CloudConnection connection = await SignInAsync();

        LaptopInfo? me = await connection.MeAsync();

        Assert.Equal((connection.LaptopId, Email, "ПК-1"), (me!.LaptopId, me.Account, me.Computer));
    }

    [Fact]
    public async Task UploaderSendsTrialHealthAndArchiveUntilSynced()
    {
        // The random fill is seeded by the length, so content is repeatable between runs.
        byte[] trial = Write("tests/2025/Испытание 1.lqtest", 300_000);
        byte[] health = Write("archive/Модули/1066348789/health.json", 2_000);
        (string key, byte[] archive) = WriteArchive(200);
        CloudConnection connection = await SignInAsync();

        await RunUploaderAsync(connection, CloudState.Uploaded);

        Assert.Equal(trial, cloud.File(Email, "tests/2025/Испытание 1.lqtest"));
        Assert.Equal(archive, cloud.File(Email, key));
        // Health files are stored under their key plus an "@" suffix, so the test looks the key up
        // by prefix.
        Assert.Equal(health, cloud.File(Email,
            cloud.Keys(Email).Single(key => key.StartsWith("archive/Модули/1066348789/health.json@", StringComparison.Ordinal))));
        // The uploader keeps its progress in this state file.
        Assert.True(File.Exists(Path.Combine(root, "cloud-upload.json")));
    }

    [Fact]
    public async Task ResumedUploadContinuesFromStoredOffset()
    {
        const string key = "tests/Испытание 2.lqtest";
        byte[] trial = Write(key, 200_000);
        CloudConnection connection = await SignInAsync();
        // An open (not complete) first part of 70,000 bytes. The uploader must resume at that
        // offset and send the remaining 130,000.
        await connection.AppendAsync(key, CloudFileKind.Trial, 0, false, null, trial[..70_000]);

        await RunUploaderAsync(connection, CloudState.Uploaded);

        Assert.Equal([(key, 0L, 70_000), (key, 70_000L, 130_000)], cloud.Appends);
        Assert.Equal(trial, cloud.File(Email, key));
    }

    [Fact]
    public async Task CompleteCopyShorterThanTheClosedFileIsSentAgainUnderANewKey()
    {
        const string key = "tests/Испытание 4.lqtest";
        byte[] trial = Write(key, 200_000);
        CloudConnection connection = await SignInAsync();
        // A copy marked complete but shorter than the file on disk cannot be extended. The whole
        // file goes again under "#2".
        await connection.AppendAsync(key, CloudFileKind.Trial, 0, true, null, trial[..70_000]);

        await RunUploaderAsync(connection, CloudState.Uploaded);

        Assert.Equal(trial, cloud.File(Email, key + "#2"));
    }

    [Fact]
    public async Task StreamOverTheDailyLimitIsHeld()
    {
        // A 1,000 limit is far below what the archive of 50 events needs, so the stream is held
        // and nothing is stored.
        cloud.DailyStreamLimit = 1_000;
        (string key, _) = WriteArchive(50);
        CloudConnection connection = await SignInAsync();

        CloudStatus status = await RunUploaderAsync(connection, CloudState.Held);

        Assert.Equal(["модуль №1066348789"], status.Held);
        Assert.Null(cloud.File(Email, key));
    }

    [Fact]
    public async Task RevokedKeyIsRefused()
    {
        Write("tests/Испытание 3.lqtest", 1_000);
        CloudConnection connection = await SignInAsync();

        await connection.RevokeAsync();

        CloudException error = await Assert.ThrowsAsync<CloudException>(() => connection.MeAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        // Once the key is revoked, the uploader stops at SignInAgain rather than retrying.
        await RunUploaderAsync(connection, CloudState.SignInAgain);
    }

    [Fact]
    public async Task SkewedClockFollowsTheCloudAndRetries()
    {
        // The local clock runs 20 minutes behind. After one call the connection's offset must be
        // about +20 minutes; 19–21 leaves room for test run time.
        CloudConnection connection = await SignInAsync(new Skewed(TimeSpan.FromMinutes(-20)));

        Assert.NotNull(await connection.MeAsync());
        Assert.InRange(connection.ClockOffset, TimeSpan.FromMinutes(19), TimeSpan.FromMinutes(21));
    }

    private async Task<CloudConnection> SignInAsync(TimeProvider? time = null)
    {
        (RegisterResponse response, LaptopKey key) =
            await CloudConnection.RegisterAsync(http, Email, Password, string.Empty, "ПК-1", "engineer", "1.0.0");
        return new CloudConnection(http, response.LaptopId, key, time);
    }

    private async Task<CloudStatus> RunUploaderAsync(CloudConnection connection, CloudState until)
    {
        await using CloudUploader uploader = new(() => connection,
            new UploadFolders(root, Path.Combine(root, "archive"), Path.Combine(root, "tests")),
            Path.Combine(root, "cloud-upload.json"), () => 100);
        // The laptop id is given before Start so the uploader has an identity when it begins.
        uploader.SignedIn(connection.LaptopId);
        uploader.Start();
        // Polls every 20 ms, up to 1500 times (about 30 s). On timeout it reports the state and
        // error reached.
        for (int wait = 0; uploader.Status.State != until; wait++)
        {
            Assert.True(wait < 1500, $"{uploader.Status.State}: {uploader.Status.Error}");
            await Task.Delay(20);
        }

        return uploader.Status;
    }

    /// <summary>A closed detail archive of one module, written through the archive codec.</summary>
    private (string Key, byte[] Bytes) WriteArchive(int records)
    {
        const string serial = "1066348789";
        DateTimeOffset created = new(2025, 3, 14, 10, 15, 0, TimeSpan.Zero);
        string area = ArchiveAreas.ModuleRoot(Path.Combine(root, "archive"), serial);
        using ArchiveFileWriter writer = ArchiveFileWriter.Create(
            Path.Combine(ArchiveFormat.DayFolder(area, created), serial + " Модуль.detail.101500"),
            new ArchiveHeader { Kind = ArchiveStreamKind.DeviceDetail, StreamId = ArchiveIds.Device(serial), Serial = serial, Created = created });
        for (int index = 0; index < records; index++)
        {
            writer.Append(ArchiveFormat.EncodeEvent(created.AddSeconds(index), ArchiveEventKind.StepsChanged, "steps", $"Ступень {index}"));
        }

        string path = writer.Complete();
        // The cloud key is the path relative to root, without ".archive" and with forward slashes.
        return (Path.GetRelativePath(root, path)[..^".archive".Length].Replace('\\', '/'), File.ReadAllBytes(path));
    }

    private byte[] Write(string relative, int length)
    {
        byte[] bytes = new byte[length];
        new Random(length).NextBytes(bytes);
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return bytes;
    }

    private sealed class Skewed(TimeSpan by) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + by;
    }
}
