/*
 * Immutable bundle of a load input model, step number, health record and summary for one step.
 */
using MivoNia.Core.Health;
using MivoNia.Core.Model;

namespace MivoNia.Runtime.Health;

public sealed record StepHealthView(
    LoadInputModel Input,
    int Step,
    StepHealthRecord Record,
    StepHealthSummary Summary);
