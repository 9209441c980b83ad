/*
 * Builds frozen WPF geometries for the navigation icons from path-markup strings. Numbers are
 * formatted with the invariant culture, so Geometry.Parse reads them the same way under any
 * locale. Gauge draws an arc with a needle whose tip comes from NeedleEnd, so an outline can be
 * rebuilt as a value changes. CircleData makes full circles for dots and hubs.
 */
using System.Windows;
using System.Windows.Media;

namespace MivoNia.App.ViewModels.Shell;

public static class NavIcons
{
    const string GearData =
        "M10.5 4.96L10.84 2.57A9.5 9.5 0 0 1 13.16 2.57L13.5 4.96A7.2 7.2 0 0 1 15.92 5.96L17.85 4.51A9.5 9.5 0 0 1 19.49 6.15"
        + "L18.04 8.08A7.2 7.2 0 0 1 19.04 10.5L21.43 10.84A9.5 9.5 0 0 1 21.43 13.16L19.04 13.5A7.2 7.2 0 0 1 18.04 15.92"
        + "L19.49 17.85A9.5 9.5 0 0 1 17.85 19.49L15.92 18.04A7.2 7.2 0 0 1 13.5 19.04L13.16 21.43A9.5 9.5 0 0 1 10.84 21.43"
        + "L10.5 19.04A7.2 7.2 0 0 1 8.08 18.04L6.15 19.49A9.5 9.5 0 0 1 4.51 17.85L5.96 15.92A7.2 7.2 0 0 1 4.96 13.5"
        + "L2.57 13.16A9.5 9.5 0 0 1 2.57 10.84L4.96 10.5A7.2 7.2 0 0 1 5.96 8.08L4.51 6.15A9.5 9.5 0 0 1 6.15 4.51"
        + "L8.08 5.96A7.2 7.2 0 0 1 10.5 4.96Z";

    public static Geometry Gauge(double fraction)
    {
        var tip = NeedleEnd(fraction);
        return Make($"M4.2 18.5A9 9 0 1 1 19.8 18.5 M12 14L{F(tip.X)} {F(tip.Y)}");
    }

    public static Point NeedleEnd(double fraction)
    {
        // NaN or infinity puts the needle at the zero position, because Math.Clamp would pass NaN
        // through unchanged.
        var f = double.IsFinite(fraction) ? Math.Clamp(fraction, 0, 1) : 0;
        // Maps 0 to 210° at the lower left and 1 to -30° at the lower right, a 240° sweep. For 0.5
        // the angle is 90°, giving a tip at (12, 8.7), straight up. Y is subtracted because screen
        // Y grows downward.
        var angle = (210 - 240 * f) * Math.PI / 180;
        return new Point(12 + 5.3 * Math.Cos(angle), 14 - 5.3 * Math.Sin(angle));
    }

    /// <summary>
    /// Uses two half-circle arcs, because an arc that ends where it starts draws nothing.
    /// </summary>
    static string CircleData(double x, double y, double r)
        => $"M{F(x + r)} {F(y)}A{F(r)} {F(r)} 0 1 1 {F(x - r)} {F(y)}A{F(r)} {F(r)} 0 1 1 {F(x + r)} {F(y)}Z";

    static Geometry Make(string data)
    {
        var geometry = Geometry.Parse(data);
        // Frozen geometries are immutable and can be shared by every use of these static icons.
        if (geometry.CanFreeze) geometry.Freeze();
        return geometry;
    }

    static string F(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The needle starts at zero, and the solid layer is a hub circle on the needle pivot at (12,
    /// 14).
    /// </summary>
    public static NavIcon Console { get; } = new(Gauge(0), Make(CircleData(12, 14, 1.6)));

    public static NavIcon Alarms { get; } = new(
        Make("M12.9 4.76L20.9 18.64Q21.8 20.2 20 20.2H4Q2.2 20.2 3.1 18.64L11.1 4.76Q12 3.2 12.9 4.76Z M12 9.5V13.6"),
        Make(CircleData(12, 16.9, 1.05)));

    public static NavIcon Trials { get; } = new(
        Make("M8.5 4.5H6.5A2 2 0 0 0 4.5 6.5V19.5A2 2 0 0 0 6.5 21.5H17.5A2 2 0 0 0 19.5 19.5V6.5A2 2 0 0 0 17.5 4.5H15.5 M9.7 2.5H14.3A1.2 1.2 0 0 1 15.5 3.7V5.3A1.2 1.2 0 0 1 14.3 6.5H9.7A1.2 1.2 0 0 1 8.5 5.3V3.7A1.2 1.2 0 0 1 9.7 2.5Z M8.5 14L11 16.5L15.8 11.7"));

    public static NavIcon Charts { get; } = new(
        Make("M4 3.5V20H20.5 M9.84 12.54L11.66 13.96 M14 13.63L17.5 8.87 "
            + CircleData(8.5, 11.5, 1.7) + " " + CircleData(13, 15, 1.7) + " " + CircleData(18.5, 7.5, 1.7)));

    public static NavIcon Equipment { get; } = new(
        Make("M5.5 4H18.5A2 2 0 0 1 20.5 6V9A2 2 0 0 1 18.5 11H5.5A2 2 0 0 1 3.5 9V6A2 2 0 0 1 5.5 4Z"
            + " M5.5 13H18.5A2 2 0 0 1 20.5 15V18A2 2 0 0 1 18.5 20H5.5A2 2 0 0 1 3.5 18V15A2 2 0 0 1 5.5 13Z"),
        Make(CircleData(10.5, 7.5, 1.2) + " " + CircleData(10.5, 16.5, 1.2)),
        Make(CircleData(7.3, 7.5, 1.2) + " " + CircleData(7.3, 16.5, 1.2)));

    public static NavIcon Settings { get; } = new(Make(GearData + " " + CircleData(12, 12, 2.9)));
}
