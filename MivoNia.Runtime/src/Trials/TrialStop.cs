using MivoNia.Core.Trials;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Trials;

/// <summary>Why the trial stops and the unloading it requests; whether it was a voltage loss and whether it ends a battery's discharge.</summary>
internal sealed record TrialStop(string Reason, TrialUnload Unload, bool VoltageLoss = false, bool EndsDischarge = false);
