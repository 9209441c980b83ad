/*
 * Pairs an input's previous and current auto-regulation data; a null Before makes both flags true.
 */
namespace MivoNia.Core.Model;

public sealed record AutoChange(int Input, AutoData? Before, AutoData After)
{
	/// <summary>Переключилось «выведен – введён».</summary>
	public bool ModeChanged => Before?.IsOn != After.IsOn;

	/// <summary>Изменилась введённая ступень.</summary>
	public bool ActiveChanged => Before?.ActiveNumber != After.ActiveNumber;
}
