using MivoNia.Core;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// One cell voltage as the card shows it: which row it belongs to, what is typed so far, and the
/// tone it is shown in.
/// </summary>
/// <param name="Number">Which row the cell belongs to.</param>
/// <param name="Value">The voltage as typed; empty until someone writes it.</param>
/// <param name="Tone">What the cell looks like standing on its own.</param>
public sealed record CellVoltageItem(string Number, string Value, Tone Tone);
