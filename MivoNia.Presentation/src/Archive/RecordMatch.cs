/*
 * Eight match kinds with implicit values from zero, so Below is 0 and BitClear is 7.
 */
namespace MivoNia.Presentation.Archive;

public enum RecordMatch
{
    Below,
    Above,
    Outside,
    Equal,
    NotEqual,
    Changed,
    BitSet,
    BitClear,
}
