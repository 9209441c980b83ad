using MivoNia.Core.Layout;
using MivoNia.Presentation.Tiles;
using MivoNia.Runtime;
using MivoNia.Tests.Runtime;

namespace MivoNia.Tests.Presentation;

public class TileRulesTests
{
    /// <summary>The demo module's group as the tile dashboard sees it, with its apparatus keyed as the App keys them.</summary>
    private static async Task<TileContext> DemoContextAsync()
    {
        var loaded = DemoRuntime.Load();
        await using var runtime = new MivoNiaRuntime(loaded.Model, new RuntimeOptions { Site = loaded.Site });
        return TileContext.From(runtime.Groups.Groups[0]) with
        {
            ApparatusItems = [.. runtime.Apparatus.Select(item =>
                new TileApparatus(item.Device.Device.Id + "/" + item.Apparatus.Id, item.Apparatus.View))],
        };
    }

    private static string Text(IEnumerable<TileLayout> tiles) => string.Join("; ", tiles.Select(tile =>
        $"{tile.Kind} {tile.Column},{tile.Row} {tile.Width}x{tile.Height} {tile.Quantity ?? tile.Source}".TrimEnd()));

    [Fact]
    public async Task DefaultLayoutForTheDemoGroup()
    {
        var context = await DemoContextAsync();

        var tiles = TileRules.Default(context);

        // No reactive load: the chart goes under the setpoint; the fan gets no default tile.
        Assert.Equal("setpoint 0,0 6x7; quick 6,0 6x2; measures 6,2 4x8 p; steps 10,2 2x8; chart 0,7 6x3 p; "
            + "apparatus 0,10 2x4 m250017/qf1", Text(tiles));
        // A saved default layout comes back from normalization as it was.
        Assert.Equal(Text(tiles), Text(TileRules.Normalize(tiles, context)));
    }

    [Fact]
    public async Task NormalizeRepairsASavedLayout()
    {
        var context = await DemoContextAsync();
        TileLayout[] saved =
        [
            new() { Kind = "Setpoint", Column = 0, Row = 0, Width = 6, Height = 7 },
            // An old layout names the apparatus tile by the apparatus view.
            new() { Kind = "breaker", Column = 6, Row = 0, Width = 2, Height = 4 },
            new() { Kind = "gauge", Column = 8, Row = 0, Width = 2, Height = 2 },
            // Overlaps the setpoint, and Q is not offered without reactive load.
            new() { Kind = "chart", Column = 0, Row = 5, Width = 6, Height = 3, Quantity = "q" },
            new() { Kind = "setpoint", Column = 0, Row = 9, Width = 6, Height = 7 },
        ];

        var tiles = TileRules.Normalize(saved, context);

        Assert.Equal("setpoint 0,0 6x7; apparatus 6,0 2x4 m250017/qf1; chart 6,4 6x3 p", Text(tiles));
    }
}
