/*
 * Describes one demo module: its id, title, model and description.
 */
namespace MivoNia.App.Services;

public sealed record DemoModule(string Id, string Title, string Model, string Description);
