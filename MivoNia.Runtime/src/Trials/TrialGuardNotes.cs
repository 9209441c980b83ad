using MivoNia.Core.Trials;

namespace MivoNia.Runtime.Trials;

/// <summary>The texts behind the trial's emergency borders.</summary>
public static class TrialGuardNotes
{
    /// <summary>Whether the object has a LOWER emergency border. A battery check has none: its discharge ends at the final voltage, and an abrupt fall below the final voltage is the
    /// end of the discharge by itself.</summary>
    public static bool HasLowVoltageBound(TrialObjectKind kind) => kind != TrialObjectKind.Battery;

    /// <summary>What applies to the object's own borders besides the trial ones. For a DC source —
    /// the engine start by GOST R 54073 (only its guard knows an engine start) and what counts as a voltage loss; for a battery — the
    /// discharge itself: it is checked only while it runs, and the fall below the final
    /// voltage is the end of the discharge, not a break-down.</summary>
    public static string For(TrialObjectKind kind) => kind switch
    {
        TrialObjectKind.DcSource => $"Во время запуска двигателя (ГОСТ Р 54073-2017, 5.2.2.4) аварийные границы не действуют, «пропало напряжение» — ниже {TrialText.Number(10.0, 3)} % U ном.",
        TrialObjectKind.Battery => $"У батареи проверки идут только во время разряда. Нижней аварийной границы нет — разряд ведётся до конечного напряжения; резкий провал ниже конечного больше чем на {TrialText.Number(10.0, 3)} % — конец разряда (батарея «села»). Напряжение под нагрузкой выше, чем без нагрузки перед разрядом, или выше верхней границы дольше заданного — прерывание: зарядное устройство не отключено?",
        _ => string.Empty,
    };
}
