/*
 * Describes a mask block, deriving its register span and bit capacity from its unit and size.
 */
namespace MivoNia.Core.Model;

public sealed record InputMaskModel(
	int Address,
	MaskUnit Unit,
	int Size,
	bool CommandBit,
	int BitCount)
{
	public int RegisterCount => Size * Unit.Registers();
	public int Capacity => Size * Unit.Bits();
	/// <summary>
	/// Inclusive last register: Address 100 with two DWORDs spans four registers and ends at 103.
	/// </summary>
	public int End => Address + RegisterCount - 1;
	public int? CommandBitIndex => CommandBit ? Capacity - 1 : null;
	public string SizeText => $"{Size} {Unit.ToText()}";
}
