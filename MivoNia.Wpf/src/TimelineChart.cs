using System.Windows;
using System.Windows.Media;

namespace MivoNia.Wpf.Controls;

/// <summary>One horizontal timeline row with its title and color.</summary>
public sealed record TimelineLane(string Title, Color Color);

/// <summary>
/// One timed segment on a lane; Last is End when it is set, otherwise Start.
/// </summary>
public sealed record TimelineItem(
    int Lane, DateTime Start, DateTime? End, string Text, bool OpenStart = false, bool OpenEnd = false)
{
    /// <summary>
    /// With no End, the segment starts and ends at the same instant.
    /// </summary>
    public DateTime Last => End ?? Start;
}
