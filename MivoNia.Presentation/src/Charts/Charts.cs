using System.Collections.Generic;

namespace MivoNia.Presentation.Charts;

// ── Presenter/DTO types serialized onto the chart page.

// A `ctl` pick: `Hidden` seeds the line hidden;
// `Token` renders the chart-link param back as written (`2:kWr` /
// `2:-kWr`).
public sealed record ChartPick(int Window, string Key, bool Hidden = false)
{
    /// <summary>
    /// Only the minus after the colon marks hidden. Window and Key are written unchanged.
    /// </summary>
    public string Token => Hidden ? $"{Window}:-{Key}" : $"{Window}:{Key}";
}
