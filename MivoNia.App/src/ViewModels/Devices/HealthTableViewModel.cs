using System.Collections.Generic;

namespace MivoNia.App.ViewModels.Devices;

/// <summary>
/// One health table (one <c>DataGrid</c>) on the device page or the
/// composition page. A section is a separate table, not a group inside one
/// table, because WPF group rows are not focusable (F-002-26). The heading
/// is the normative block ("Устройство", "Компоновка"), <see cref="Block"/>
/// a line above it for the three-phase group and the composition.
/// </summary>
public sealed record HealthTableViewModel(string Title, string? Block, IReadOnlyList<HealthRowViewModel> Rows)
{
    /// <summary>
    /// Lets the view show the block line only for tables that have one.
    /// </summary>
    public bool HasBlock => Block is not null;
}
