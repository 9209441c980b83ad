using MivoNia.Core.Archive;
using MivoNia.Core.Site;
using MivoNia.Runtime.Archive;

namespace MivoNia.Tests.Runtime;

public class ArchiveRunTests
{
    [Fact]
    public async Task ArchiveRecordsTheGroupsTrendAndEventsAndTheReadersReadThemBack()
    {
        var folder = Directory.CreateTempSubdirectory("mivonia-archive-run-").FullName;
        try
        {
            // Settings/archive.json with one trigger: the group's power above 50 kW.
            var settingsFile = Path.Combine(folder, "archive.json");
            // DelayS 0 lets the trigger raise as soon as P passes 50 kW.
            JsonStore.Write(settingsFile, new ArchiveSettings
            {
                Triggers = [new ArchiveTrigger { Quantity = TriggerQuantity.P, Condition = TriggerCondition.Above, Threshold = 50, DelayS = 0 }],
            });
            // Taken before the start, so the read range covers the whole run.
            var from = DateTimeOffset.Now;
            string root, groupId;
            await using (var demo = await DemoRuntime.StartAsync(options => options with { Archive = new ArchiveOptions(Path.Combine(folder, "archive"), settingsFile) }))
            {
                var archive = demo.Runtime.Archive!;
                var group = Assert.Single(demo.Runtime.Groups.Groups);
                (root, groupId) = (archive.Directory, group.Id);
                // Idle time first, so the trend begins at zero power.
                await Task.Delay(1500);
                archive.StartFastRecording(group, TimeSpan.FromSeconds(3));
                Assert.NotNull(archive.FastRecording(group.Id));
                await group.ApplySetpointAsync(100);
                await DemoRuntime.UntilAsync(() => group.Measurement.Compute().Sec1.P > 95, "measured power");
                // Extra time so the trend's last point shows the new power.
                await Task.Delay(2500);
                Assert.Equal(ArchiveHealth.Writing, archive.Status.Health);
            }
            var to = DateTimeOffset.Now;

            var trend = ArchiveTrendReader.Read(root, ArchiveIds.Group(groupId), ["installed", "measure:p"], from, to);
            Assert.True(trend["measure:p"].Count >= 3);
            // The first point is at zero power and the last near the 100 kW setpoint.
            Assert.InRange(trend["measure:p"][0].Avg, -1, 1);
            Assert.InRange(trend["measure:p"][^1].Avg, 95, 105);
            // "installed" follows the setpoint, 100 kW.
            Assert.Equal(100, trend["installed"][^1].Avg, 0.5);
            var events = ArchiveEventReader.Read(root, from, to);
            Assert.Contains(events, item => item.Reason == ArchiveEventKind.StepsChanged);
            Assert.Contains(events, item => item.Reason == ArchiveEventKind.TriggerRaised);
            Assert.Contains(events, item => item.Reason == ArchiveEventKind.OperatorAction && item.Text.Contains("быстрая запись"));
            // The fast recording asked for writes the group's detail at every poll.
            var detail = ArchiveStateReader.Read(root, ArchiveIds.Group(groupId), from, to, TimeSpan.Zero).ToList();
            Assert.True(detail.Count(item => item.Record.Kind == ArchiveRecordKind.Fast) >= 10);
            // Every record in the detail stream is known.
            Assert.All(detail, item => Assert.True(item.Known));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
