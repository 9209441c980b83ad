/*
 * Five states valued zero to four; NoData is the default value for an unset field.
 */
namespace MivoNia.Presentation.States;

public enum StepSquareState
{
    NoData,
    Off,
    On,
    Fault,
    Hidden,
}
