namespace MivoNia.Runtime.Trials;

/// <summary>Способ гашения нагрузки в конце испытания.</summary>
internal enum TrialUnload
{
    /// <summary>Гашение не выполняется, нагрузка так и остаётся включённой.</summary>
    None,

    /// <summary>Выключение одной командой и немедленный отчёт.</summary>
    Immediate,

    /// <summary>Постепенное снижение каждым шагом обхода.</summary>
    Gradual,

    /// <summary>Быстрое снижение каждым шагом обхода.</summary>
    Fast,
}
