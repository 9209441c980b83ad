/*
 * Internal section description holding start bit, state and counter addresses, nominal values, and
 * optional elements and tolerances.
 */
namespace MivoNia.Core.Model;

internal sealed record SectionSpec(
	string Id,
	string Name,
	LoadKind Kind,
	int StartBit,
	int StatesAddress,
	StatesType StatesType,
	int? CountersAddress,
	IReadOnlyList<long> Nominals,
	IReadOnlyList<int>? Elements = null,
	double? ToleranceMinus = null,
	double? TolerancePlus = null,
	int? FirstNumber = null);
