/*
 * Lists the two values, Program and Cloud, that a protocol place can take.
 */
namespace MivoNia.Reports.Protocol;

public enum ProtocolPlace
{
	Program,
	Cloud
}
