/*
 * Lists three report alignments: left, right and center.
 */
namespace MivoNia.Reports;

public enum ReportAlign
{
	Left,
	Right,
	Center
}
