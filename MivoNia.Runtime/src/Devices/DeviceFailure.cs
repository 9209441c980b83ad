using System;

namespace MivoNia.Runtime.Devices;

/// <summary>Строка журнала ошибок связи: когда и что произошло.</summary>
public sealed record DeviceFailure(DateTimeOffset Time, string Text);
