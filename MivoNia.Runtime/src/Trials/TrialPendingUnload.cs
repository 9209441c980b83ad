using MivoNia.Core;

namespace MivoNia.Runtime.Trials;

/// <summary>A group test was interrupted while the load was applied and the
/// unload has not been observed yet (TZ §13.9): the stations of that group
/// are still loaded. <see cref="Automatic"/> — the coordinator sends the
/// unload by itself and clears the mark when the experiment confirms it;
/// otherwise a person takes it in hand and clears it in «Отложенные
/// испытания».</summary>
public sealed record TrialPendingUnload(
    string GroupId,
    string GroupName,
    IReadOnlyList<string> Modules,
    IReadOnlyList<string> ModuleNames,
    bool Automatic,
    bool Reachable,
    DateTimeOffset Since)
{
    /// <summary>The line for the window header and the journal; the wording
    /// depends on whether this host is allowed to take the unload by itself.
    /// <see cref="Reachable"/> decides the other half when automation is
    /// off: the station is on the bus and a person can unload it now, or
    /// nobody can reach it and the unload waits for the radio link.</summary>
    public string Text
    {
        get
        {
            var names = string.Join(", ", ModuleNames.Select(static name => $"«{name}»"));
            // Only exactly one name takes the singular; any other count, zero included, takes the
            // plural.
            var head = $"Нагрузка прерванного испытания не снята: " +
                $"{(ModuleNames.Count == 1 ? "модуль" : "модули")} {names} группы «{GroupName}»";
            // For unreachable stations the advice depends on Automatic, whether this host unloads
            // on reconnect.
            if (!Reachable)
                return head + " без связи. " + (Automatic
                    ? "Когда связь вернётся, программа снимет нагрузку сама; при необходимости снимите её на месте."
                    : "Снимите нагрузку на месте или дождитесь связи.");
            // Once reachable, the text is the same whether or not Automatic is set.
            return head + " снова на связи — снимите нагрузку.";
        }
    }
}
