/*
 * Extension helpers for mask units; any unit other than Word is treated as 32-bit, two-register
 * DWORD.
 */
namespace MivoNia.Core.Model;

public static class MaskUnits
{
	public static int Bits(this MaskUnit unit) => unit == MaskUnit.Word
		? 16
		: 32;

	public static int Registers(this MaskUnit unit) => unit == MaskUnit.Word
		? 1
		: 2;

	/// <summary>
	/// Caps size at 1024 bits: 64 for Word, 32 for DWORD.
	/// </summary>
	public static int MaximumSize(this MaskUnit unit) => 1024 / Bits(unit);

	public static string ToText(this MaskUnit unit) => unit == MaskUnit.Word
		? "WORD"
		: "DWORD";
}
