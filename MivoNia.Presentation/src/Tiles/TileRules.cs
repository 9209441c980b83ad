/*
 * Lays out tile panels on a grid 12 columns wide that grows downward without limit, and decides
 * which quantities, sizes and settings each tile kind may use given what the device offers.
 * Default builds a starting panel. Create adds one tile at the first free slot. Normalize repairs
 * a saved list: it walks tiles by row then column, drops unusable ones, snaps settings through
 * NormalizeSettings and Clear, and enforces minimum sizes. Each accepted tile's placement goes
 * into a growing occupied list, so earlier tiles keep their spots and a later tile that collides
 * is moved by FindFree.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using MivoNia.Core.Codes;
using MivoNia.Core.Layout;
using MivoNia.Core.Model;

namespace MivoNia.Presentation.Tiles;

/// <summary>Normalization, defaults, and placement for tile panels.</summary>
public static class TileRules
{
    /// <summary>
    /// Grid width; Fits rejects any tile whose right edge passes it, and FindFree and Normalize
    /// clamp widths to it.
    /// </summary>
    public const int Columns = 12;
    /// <summary>
    /// Caps both the legacy kW values and the saved buttons of a Quick tile.
    /// </summary>
    public const int MaxButtons = 10;
    public const int DefaultButtons = 5;
    public const string Horizontal = "horizontal";
    public const string Vertical = "vertical";
    public const string SumSource = "sum";
    public const string ParameterQuantity = "param";
    public const string Mnemonic = "mnemonic";
    public const string Compact = "compact";
    public const string PressTap = "tap";
    public const string PressHold = "hold";
    public const string PressConfirm = "confirm";
    public static readonly TimeSpan HoldDuration = TimeSpan.FromSeconds(2);
    public const int DefaultRecordSeconds = 10;
    /// <summary>
    /// RecordSeconds snaps any saved duration to the nearest of these; DefaultRecordSeconds is one
    /// of them.
    /// </summary>
    public static IReadOnlyList<int> RecordPresets { get; } = [2, 5, 10, 15];
    private static readonly string[] AcValueQuantities = [
        "p", "q", "s", "pf", "f", "u", "i", "uA", "uB", "uC", "uAB", "uBC", "uCA", "iA", "iB", "iC"];
    /// <summary>
    /// The DC keys come from StateTexts.ToKey, so they follow that method's key format rather than
    /// the literals used for AC.
    /// </summary>
    private static readonly string[] DcValueQuantities = [
        "p", StateTexts.ToKey(Quantity.Udc), StateTexts.ToKey(Quantity.Idc)];

    /// <summary>
    /// Produces the variant string that MinimumSize and DefaultSize switch on. Only Kso has a
    /// compact form, and every view other than Kso or Fan maps to "breaker".
    /// </summary>
    public static string ApparatusVariant(ApparatusView view, bool compact) =>
        view switch { ApparatusView.Kso => compact ? "kso-compact" : "kso", ApparatusView.Fan => "fan", _ => "breaker" };
    /// <summary>
    /// Null, unknown and differently cased values all become tap, because the pattern compares
    /// exact constant strings.
    /// </summary>
    public static string Press(string? value) => value is PressHold or PressConfirm ? value! : PressTap;
    public static IReadOnlyList<string> BarQuantities(TileContext context) =>
        context.HasReactive ? ["p", "q", "s"] : ["p"];
    public static IReadOnlyList<string> ChartQuantities(TileContext context) => context.HasReactive ? ["p", "q"] : ["p"];
    public static IReadOnlyList<string> ValueQuantities(TileContext context)
    {
        // The "param" option is offered only when the context has at least one parameter.
        var values = context.IsDirectCurrent ? DcValueQuantities : AcValueQuantities;
        return context.Parameters.Count > 0 ? [.. values, ParameterQuantity] : values;
    }
    public static IReadOnlyList<string> MeasuresQuantities(TileContext context) =>
        context.IsDirectCurrent ? ["p"] : ["p", "q", "s"];

    /// <summary>
    /// Only the left, top and right edges are checked; there is no bottom bound because rows grow
    /// as needed.
    /// </summary>
    public static bool Fits(TilePlacement placement) => placement.Column >= 0 && placement.Row >= 0 &&
        placement.Width >= 1 && placement.Height >= 1 && placement.Right <= Columns;

    public static bool CanPlace(IEnumerable<TilePlacement> others, TilePlacement placement) =>
        Fits(placement) && !others.Any(other => other.Overlaps(placement));

    /// <summary>
    /// Scans every row from 0 to the current bottom and, within each row, every column where the
    /// width fits, returning the first candidate that overlaps no occupied placement. A candidate
    /// may extend below the current bottom.
    /// </summary>
    public static TilePlacement FindFree(IReadOnlyCollection<TilePlacement> occupied, int width, int height)
    {
        // Clamping width to 1..12 guarantees the column loop runs at least once; height is forced
        // to at least 1.
        width = Math.Clamp(width, 1, Columns); height = Math.Max(1, height);
        // With nothing occupied, bottom is 0, so only row 0 is scanned and (0, 0) comes back.
        var bottom = occupied.Count == 0 ? 0 : occupied.Max(placement => placement.Bottom);
        for (var row = 0; row <= bottom; row++)
            for (var column = 0; column + width <= Columns; column++)
            {
                var candidate = new TilePlacement(column, row, width, height);
                if (!occupied.Any(other => other.Overlaps(candidate))) return candidate;
            }

        // Used only when no scanned position was free.
        return new TilePlacement(0, bottom, width, height);
    }

    /// <summary>
    /// A setpoint with reactive power needs more room, a vertical bar is narrow and tall, and only
    /// the full "kso" apparatus needs 2x5. Every other apparatus variant, including "kso-compact",
    /// falls to 1x3. Remaining kinds use their per-kind info.
    /// </summary>
    public static (int Width, int Height) MinimumSize(TileKind kind, TileContext context, string? variant = null) => kind switch
    {
        TileKind.Setpoint when context.HasReactive => (5, 7),
        TileKind.Bar when variant == Vertical => (1, 5),
        TileKind.Apparatus => variant == "kso" ? (2, 5) : (1, 3),
        _ => (TileKinds.Info(kind).MinWidth, TileKinds.Info(kind).MinHeight)
    };

    public static (int Width, int Height) DefaultSize(TileKind kind, TileContext context, string? variant = null) => kind switch
    {
        TileKind.Setpoint when context.HasReactive => (6, 9),
        TileKind.Bar when variant == Vertical => (2, 5),
        TileKind.Apparatus => variant switch { "kso" => (2, 5), "kso-compact" => (2, 3), _ => (2, 4) },
        _ => (TileKinds.Info(kind).Width, TileKinds.Info(kind).Height)
    };

    /// <summary>
    /// For an apparatus, the variant follows the view of the apparatus named by Source and is null
    /// when the context has no view for it. Compact is chosen when the tile's View is "compact".
    /// For any other kind, and for an unparsable kind, Orientation takes precedence over View.
    /// </summary>
    public static string? Variant(TileLayout tile, TileContext context) => TileKinds.TryParse(tile.Kind, out var kind) &&
        kind == TileKind.Apparatus ? (context.ViewOf(tile.Source) is { } view ? ApparatusVariant(view, tile.View == Compact) : null) :
        ((tile.Orientation ?? tile.View));

    /// <summary>Builds the default panel: setpoint and quick setpoints, then steps alone when there are no
    /// meters, or measures, steps, and a chart (plus a reactive bar when the device has reactive power),
    /// followed by a shelf of apparatus tiles.</summary>
    public static List<TileLayout> Default(TileContext context)
    {
        var setpointSize = DefaultSize(TileKind.Setpoint, context);
        // The right-hand column starts right after the setpoint. With reactive power the setpoint
        // is 6x9, so right = 6 and rightW = 6.
        int setpointW = setpointSize.Width, setpointH = setpointSize.Height, right = setpointW, rightW = Columns - right;
        var tiles = new List<TileLayout>
        {
            Layout(TileKind.Setpoint, 0, 0, setpointW, setpointH),
            Layout(TileKind.Quick, right, 0, rightW, 2, buttons: DefaultButtonsFor(context))
        };
        int bottom;
        if (context.MeterKeys.Count == 0)
        {
            // Without meters, steps fill the right column from under the two-row quick strip down
            // to the setpoint's bottom edge.
            tiles.Add(Layout(TileKind.Steps, right, 2, rightW, setpointH - 2));
            bottom = setpointH;
        }
        else if (context.HasReactive)
        {
            // Traced with setpoint 6x9: bottom = 12. Measures goes 4x6 at (6,2), steps 2x6 at
            // (10,2), the chart 6x4 at (6,8), and the reactive bar 6x3 at (0,9).
            bottom = setpointH + 3;
            // With reactive power the chart sits on the right and a reactive bar goes under the setpoint.
            tiles.Add(Layout(TileKind.Measures, right, 2, 4, 6, "p"));
            tiles.Add(Layout(TileKind.Steps, right + 4, 2, rightW - 4, 6));
            tiles.Add(Layout(TileKind.Chart, right, 8, rightW, bottom - 8, "p"));
            tiles.Add(Layout(TileKind.Bar, 0, setpointH, setpointW, 3, "q", Horizontal));
        }
        else
        {
            // Without reactive power, measures and steps run from row 2 down to bottom, and the
            // chart takes the three rows under the setpoint.
            bottom = setpointH + 3;
            tiles.Add(Layout(TileKind.Measures, right, 2, 4, bottom - 2, "p"));
            tiles.Add(Layout(TileKind.Steps, right + 4, 2, rightW - 4, bottom - 2));
            tiles.Add(Layout(TileKind.Chart, 0, setpointH, setpointW, 3, "p"));
        }
        // Apparatus tiles are packed in shelves starting below the main block: left to right,
        // wrapping to a new row when a tile would pass column 12.
        var firstShelf = bottom;
        var rowHeight = 0;
        int row = firstShelf, column = 0;
        void Shelf(TileLayout tile)
        {
            // On wrap, the next row starts below the tallest tile of the row just filled. For
            // example, six 2-wide breakers fill a row and the seventh starts rowHeight rows lower.
            if (column + tile.Width > Columns) { row += rowHeight; rowHeight = 0; column = 0; }
            tile.Column = column; tile.Row = row; column += tile.Width;
            rowHeight = Math.Max(rowHeight, tile.Height);
            tiles.Add(tile);
        }

        // Fans get no default tile.
        foreach (var apparatus in context.Apparatus.Where(item => item.View != ApparatusView.Fan))
        {
            var size = DefaultSize(TileKind.Apparatus, context, ApparatusVariant(apparatus.View, false));
            int width = size.Width, height = size.Height;
            // The 0, 0 position is a placeholder; Shelf overwrites Column and Row.
            Shelf(Layout(TileKind.Apparatus, 0, 0, width, height, source: apparatus.Key,
                view: apparatus.View == ApparatusView.Kso ? Mnemonic : null));
        }
        return tiles;
    }

    private static TileLayout Layout(TileKind kind, int column, int row, int width, int height,
        string? quantity = null, string? orientation = null, string? source = null, string? view = null,
        List<QuickSetpointValue>? buttons = null) => new()
        {
            Kind = TileKinds.ToKey(kind), Column = column, Row = row, Width = width, Height = height,
            Quantity = quantity, Orientation = orientation, Source = source, View = view, Buttons = buttons
        };

    /// <summary>
    /// Seeds the per-kind settings first, because the default size depends on the variant they
    /// imply, then takes the first free slot. The returned placement is not added to occupied.
    /// </summary>
    public static TileLayout Create(TileKind kind, TileContext context, IReadOnlyCollection<TilePlacement> occupied, IEnumerable<string>? shown = null)
    {
        var tile = new TileLayout { Kind = TileKinds.ToKey(kind) };
        // Shown keys are matched case-insensitively; a null sequence counts as nothing shown.
        var present = new HashSet<string>(shown ?? [], StringComparer.OrdinalIgnoreCase);
        switch (kind)
        {
            case TileKind.Apparatus:
                // Prefers an apparatus not already shown, otherwise repeats the first one. With no
                // apparatus at all, Source stays null.
                var apparatus = context.Apparatus.FirstOrDefault(candidate => !present.Contains(candidate.Key)) ??
                    context.Apparatus.FirstOrDefault();
                tile.Source = apparatus?.Key; tile.View = apparatus?.View == ApparatusView.Kso ? Mnemonic : null;
                break;
            case TileKind.Bar:
                tile.Quantity = "p"; tile.Orientation = Horizontal;
                break;
            case TileKind.Value:
                tile.Quantity = "p"; tile.Source = SumSource;
                break;
            case TileKind.Chart:
            case TileKind.Measures:
                tile.Quantity = "p";
                break;
            case TileKind.Quick:
                tile.Buttons = DefaultButtonsFor(context);
                break;
            case TileKind.Record:
                tile.Seconds = DefaultRecordSeconds;
                break;
        }

        var size = DefaultSize(kind, context, Variant(tile, context));
        int width = size.Width, height = size.Height;
        var placement = FindFree(occupied, width, height);
        // FindFree may have clamped the width to 12, so the placement's size is used, not the
        // requested one.
        tile.Column = placement.Column; tile.Row = placement.Row; tile.Width = placement.Width; tile.Height = placement.Height;
        return tile;
    }

    /// <summary>Defaults for a Quick panel: preserved legacy kW values when there are any, otherwise steps
    /// from zero to the maximum of the active range, or of the reactive range when the device has only
    /// reactive power.</summary>
    public static List<QuickSetpointValue> DefaultButtonsFor(TileContext context)
    {
        // Non-finite and negative legacy values are dropped and at most ten are kept; if none
        // survive, the computed defaults below are used.
        var preserved = context.LegacyQuickKw?.Where(value => double.IsFinite(value) && value >= 0).Take(MaxButtons).ToArray();
        if (preserved is { Length: > 0 })
            return preserved.Select(value => new QuickSetpointValue { Kw = value }).ToList();
        if (!context.HasActive && context.HasReactive)
        {
            // When both reactive directions exist, inductive wins; LoadKinds.Sign then gives the
            // kvar its sign.
            var kind = context.HasInductive ? LoadKind.Inductive : LoadKind.Capacitive;
            return Steps(kind == LoadKind.Inductive ? context.MaxInductiveKvar : context.MaxCapacitiveKvar,
                context.StepKvar).Select(value => new QuickSetpointValue { Kvar = value * LoadKinds.Sign(kind) }).ToList();
        }

        return Steps(context.MaxKw, context.StepKw).Select(value => new QuickSetpointValue { Kw = value }).ToList();

        // Yields six values at 0, 20, 40, 60, 80 and 100 percent of the maximum, each rounded to a
        // multiple of step and capped at the maximum. For max 100 and step 15 this gives 0, 15,
        // 45, 60, 75, 100 (105 capped).
        static IEnumerable<double> Steps(double maximum, double step)
        {
            // A negative maximum gives six zeros; a zero or negative step falls back to 1.
            maximum = Math.Max(0, maximum); step = step > 0 ? step : 1;
            return Enumerable.Range(0, 6).Select(index => Math.Min(maximum, Math.Round(maximum * index / 5 / step) * step));
        }
    }

    /// <summary>Drops invalid tiles, recovers overlaps and missing setpoint, and snaps values to allowed options.</summary>
    public static List<TileLayout> Normalize(IEnumerable<TileLayout> tiles, TileContext context)
    {
        var normalized = new List<TileLayout>();
        var occupied = new List<TilePlacement>();
        var setFound = false;
        // OrderBy is stable, so tiles on the same cell keep their input order; the first one
        // claims the spot and later ones get relocated.
        foreach (var tile in tiles.OrderBy(tile => tile.Row).ThenBy(tile => tile.Column))
        {
            // Unknown kinds are dropped, and so are apparatus tiles when the context has no
            // apparatus (&& binds before ||).
            if (!TileKinds.TryParse(tile.Kind, out var kind) || kind == TileKind.Apparatus && context.Apparatus.Count == 0) continue;
            if (kind == TileKind.Setpoint)
            {
                // Only the first setpoint in row/column order survives.
                if (setFound) continue;
                setFound = true;
            }

            // Works on tile.Clone() rather than the input and rewrites Kind to its canonical key.
            // The original kind string still goes to LegacyView so it can steer which apparatus is
            // picked.
            var value = tile.Clone(); value.Kind = TileKinds.ToKey(kind);
            NormalizeSettings(value, kind, context, TileKinds.LegacyView(tile.Kind));
            // The minimum is taken after settings are normalized, because the variant depends on
            // them.
            var minimum = MinimumSize(kind, context, Variant(value, context));
            // Width is raised to the kind's minimum (itself capped at 12) and cut to 12, while
            // height is only ever raised. A saved width of 20 becomes 12.
            int width = Math.Clamp(value.Width, Math.Min(minimum.Width, Columns), Columns), height = Math.Max(minimum.Height, value.Height);
            // Column is pulled left so the right edge stays inside the grid: width 4 at column 10
            // moves to column 8.
            var placement = new TilePlacement(Math.Clamp(value.Column, 0, Columns - width), Math.Max(0, value.Row), width, height);
            // A collision keeps the size but moves the tile to the first free slot among tiles
            // already accepted.
            if (!CanPlace(occupied, placement)) placement = FindFree(occupied, width, height);
            value.Column = placement.Column; value.Row = placement.Row; value.Width = placement.Width; value.Height = placement.Height;
            occupied.Add(placement); normalized.Add(value);
        }

        if (!setFound)
        {
            var size = DefaultSize(TileKind.Setpoint, context);
            var placement = FindFree(occupied, size.Width, size.Height);
            // A missing setpoint is added at default size in a free slot and put first in the
            // list.
            normalized.Insert(0, new() { Kind = TileKinds.ToKey(TileKind.Setpoint), Column = placement.Column, Row = placement.Row, Width = placement.Width, Height = placement.Height });
        }

        return normalized;
    }

    /// <summary>
    /// Each case snaps its own fields to allowed options and then calls Clear, which nulls every
    /// field that kind does not keep.
    /// </summary>
    private static void NormalizeSettings(TileLayout tile, TileKind kind, TileContext context, ApparatusView? legacyView = null)
    {
        switch (kind)
        {
            case TileKind.Bar:
                // Contains uses the default case-sensitive string comparer, so "P" falls back to
                // "p"; a vertical orientation is kept and anything else becomes horizontal.
                tile.Quantity = BarQuantities(context).Contains(tile.Quantity) ? tile.Quantity : "p";
                tile.Orientation = tile.Orientation == Vertical ? Vertical : Horizontal;
                Clear(tile, keepQuantity: true, keepOrientation: true);
                break;
            case TileKind.Chart:
                tile.Quantity = ChartQuantities(context).Contains(tile.Quantity) ? tile.Quantity : "p";
                Clear(tile, keepQuantity: true);
                break;
            case TileKind.Value:
                // A "param" quantity keeps the resolved parameter key, and an unresolvable
                // parameter reverts to the summed "p". Any other quantity is snapped, and its
                // source must match a meter key case-insensitively or becomes the sum.
                var parameter = tile.Quantity == ParameterQuantity ? context.ParameterOf(tile.Source) : null;
                if (parameter is not null) tile.Source = parameter.Key;
                else if (tile.Quantity == ParameterQuantity) { tile.Quantity = "p"; tile.Source = SumSource; tile.Norm = null; }
                else
                {
                    tile.Quantity = ValueQuantities(context).Contains(tile.Quantity) ? tile.Quantity : "p";
                    tile.Source = tile.Source is not null && context.MeterKeys.Contains(tile.Source, StringComparer.OrdinalIgnoreCase) ? tile.Source : SumSource;
                }

                // Norm survives only if it is finite and the tile is not bound to a code
                // parameter.
                tile.Norm = tile.Norm is { } saved && double.IsFinite(saved) && (parameter is null || !parameter.IsCode) ? saved : null;
                // Thousands is stored only as true or null, and true only for quantities that
                // support it.
                tile.Thousands = tile.Thousands == true && TileQuantities.SupportsThousands(tile.Quantity) ? true : null;
                Clear(tile, keepQuantity: true, keepSource: true, keepNorm: true, keepThousands: true);
                break;
            case TileKind.Measures:
                tile.Quantity = MeasuresQuantities(context).Contains(tile.Quantity) ? tile.Quantity : "p";
                tile.Thousands = tile.Thousands == true ? true : null;
                Clear(tile, keepQuantity: true, keepThousands: true);
                break;
            case TileKind.Apparatus:
                // Resolution order: exact key match ignoring case, then an apparatus with the
                // legacy view, then the first apparatus.
                var selected = context.Apparatus.FirstOrDefault(item => item.Key.Equals(tile.Source, StringComparison.OrdinalIgnoreCase));
                if (selected is null && legacyView is { } view)
                    selected = context.Apparatus.FirstOrDefault(item => item.View == view) ??
                        context.Apparatus.FirstOrDefault();
                selected ??= context.Apparatus.FirstOrDefault();
                tile.Source = selected?.Key;
                // Kso tiles keep compact or default to mnemonic; other apparatus carry no view.
                tile.View = selected?.View == ApparatusView.Kso ? tile.View == Compact ? Compact : Mnemonic : null;
                Clear(tile, keepSource: true, keepView: true);
                break;
            case TileKind.Quick:
                // Keeps at most ten buttons. A kW value survives only if it is finite,
                // non-negative and the device has active power. A kvar value survives only if it
                // is finite and the device supports the reactive direction LoadKinds.OfReactive
                // reports; anything else becomes 0.
                var buttons = (tile.Buttons ?? []).Take(MaxButtons).Select(button => new QuickSetpointValue
                {
                    Kw = double.IsFinite(button.Kw) && button.Kw >= 0 && context.HasActive ? button.Kw : 0,
                    Kvar = double.IsFinite(button.Kvar) && LoadKinds.OfReactive(button.Kvar) is { } reactiveKind && context.Has(reactiveKind) ? button.Kvar : 0
                }).ToList();
                // An empty or missing button list is replaced with the computed defaults.
                tile.Buttons = buttons.Count > 0 ? buttons : DefaultButtonsFor(context);
                // Tap is stored as null, so only hold or confirm ever persist.
                tile.Press = Press(tile.Press) == PressTap ? null : tile.Press;
                Clear(tile, keepButtons: true, keepPress: true);
                break;
            case TileKind.Record:
                tile.Seconds = RecordSeconds(tile.Seconds); Clear(tile, keepSeconds: true);
                break;
            default: Clear(tile); break;
        }
    }

    /// <summary>
    /// Picks the preset nearest the saved value; null gives 10. For example, 12 gives 10, 100 gives
    /// 15 and -3 gives 2.
    /// </summary>
    public static int RecordSeconds(int? seconds) => seconds is { } value ? RecordPresets.MinBy(preset => (Math.Abs(preset - value), preset)) : DefaultRecordSeconds;

    /// <summary>
    /// Kind and position are never touched; each caller lists the fields it keeps, and every field
    /// not flagged is nulled.
    /// </summary>
    private static void Clear(TileLayout tile, bool keepQuantity = false, bool keepOrientation = false, bool keepSource = false,
        bool keepButtons = false, bool keepNorm = false, bool keepThousands = false, bool keepSeconds = false,
        bool keepView = false, bool keepPress = false)
    {
        if (!keepQuantity) tile.Quantity = null;
        if (!keepOrientation) tile.Orientation = null;
        if (!keepSource) tile.Source = null;
        if (!keepView) tile.View = null;
        if (!keepButtons) tile.Buttons = null;
        if (!keepPress) tile.Press = null;
        if (!keepNorm) tile.Norm = null;
        if (!keepThousands) tile.Thousands = null;
        if (!keepSeconds) tile.Seconds = null;
    }
}
