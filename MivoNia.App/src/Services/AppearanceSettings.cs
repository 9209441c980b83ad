/*
 * Reads and writes per-group view choices in the UI settings store, keyed by group id; getters
 * return null for an unknown group and every setter saves at once.
 */
using MivoNia.Presentation.Tiles;

namespace MivoNia.App.Services;

/// <summary>
/// View settings kept per group.
/// </summary>
public sealed class AppearanceSettings(UiSettingsStore store)
{
    public string? SetpointMode(string groupId) =>
        store.Settings.SetpointModes.GetValueOrDefault(groupId);

    public void SetSetpointMode(string groupId, string mode)
    {
        store.Settings.SetpointModes[groupId] = mode;
        store.Save();
    }

    public string? ReactiveCharacter(string groupId) =>
        store.Settings.ReactiveCharacters.GetValueOrDefault(groupId);

    public void SetReactiveCharacter(string groupId, string character)
    {
        store.Settings.ReactiveCharacters[groupId] = character;
        store.Save();
    }

    public IReadOnlyList<TileLayout>? Tiles(string groupId) =>
        store.Settings.LoadTiles.TryGetValue(groupId, out var tiles) ? tiles : null;

    /// <summary>
    /// Passing null removes the group's entry, so Tiles then returns null; otherwise clones of the
    /// layouts are stored instead of the caller's objects.
    /// </summary>
    public void SetTiles(string groupId, IEnumerable<TileLayout>? tiles)
    {
        if (tiles is null)
            store.Settings.LoadTiles.Remove(groupId);
        else
            store.Settings.LoadTiles[groupId] = tiles.Select(tile => tile.Clone()).ToList();
        store.Save();
    }
}
