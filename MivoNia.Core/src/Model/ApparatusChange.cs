namespace MivoNia.Core.Model;

/// <summary>
/// Detect creates this only when there was no earlier reading or the code differs, so CodeChanged
/// is then always true.
/// </summary>
public sealed record ApparatusChange(
	int Index,
	ApparatusData? Before,
	ApparatusData After)
{
	/// <summary>Код аппарата отличается от прошлого опроса, а также когда его ещё не было.</summary>
	public bool CodeChanged => Before == null || Before.Code != After.Code;

	/// <summary>Положение аппарата отличается от прошлого опроса, а также когда его ещё не было.</summary>
	public bool PositionChanged => Before == null || Before.Position != After.Position;
}
