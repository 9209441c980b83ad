namespace MivoNia.App.ViewModels.Groups.Tiles;

/// <summary>Пункт выбора группы в меню: идентификатор и отображаемое имя.</summary>
public sealed record GroupChoice(string Id, string Name);
