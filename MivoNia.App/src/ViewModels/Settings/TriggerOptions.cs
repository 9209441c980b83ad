/*
 * Pairs a selectable value or string key with its display title.
 */
namespace MivoNia.App.ViewModels.Settings;

public sealed record TriggerOption<T>(T Value, string Title);

public sealed record TriggerSourceOption(string Key, string Title);
