/*
 * Internal mask description; HideAddress is optional and defaults to null.
 */
namespace MivoNia.Core.Model;

internal sealed record MaskSpec(
	int Address,
	MaskUnit Unit,
	int Size,
	bool CommandBit,
	int? HideAddress = null);
