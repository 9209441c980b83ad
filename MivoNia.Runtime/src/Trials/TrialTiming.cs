namespace MivoNia.Runtime.Trials;

/// <summary>Времена автомата испытания.</summary>
public sealed record TrialTiming
{
    /// <summary>Секунд до первого слова уставки после первого устойчивого отрезка, и таймаут.</summary>
    public double SettleWindowS { get; init; } = 10.0;

    /// <summary>До 2 с проверка команды на передней панели; 0 — не проверять.</summary>
    public double PreCommandS { get; init; } = 2.0;

    /// <summary>Минимум до первого колебательного скачка, 13–15 с по методике.</summary>
    public double MinTransientWindowS { get; init; } = 15.0;

    /// <summary>Максимум до первого колебательного скачка.</summary>
    public double MaxTransientWindowS { get; init; } = 120.0;

    /// <summary>Секунд выдержки после возвращения участка секундных показаний в норму, 5 с по методике.</summary>
    public double AfterRecoveryS { get; init; } = 5.0;

    /// <summary>Секунд до записей Xdx и Xqx, после разгона 10 с по методике.</summary>
    public double ConfirmTimeoutS { get; init; } = 10.0;

    /// <summary>На разгрузку, иначе к конечному этапу со стопом, 30 с по методике.</summary>
    public double UnloadSettleLimitS { get; init; } = 30.0;

    /// <summary>Минимальная пауза стоп-импульса, 3 с по методике стр. 23.</summary>
    public double StopPauseMinS { get; init; } = 3.0;

    /// <summary>Наибольшая пауза стоп-импульса, 10-15 с по методике стр. 23.</summary>
    public double StopPauseMaxS { get; init; } = 15.0;

    /// <summary>Сколько секунд много измерений прибора, 2 с по методике.</summary>
    public double StopSettleWindowS { get; init; } = 2.0;

    /// <summary>Секунд разгрузки при неудаче остановки, 5 с по методике.</summary>
    public double FastUnloadS { get; init; } = 5.0;

    /// <summary>Проверка сессии испытания, 2 с.</summary>
    public double SessionCheckS { get; init; } = 2.0;

    /// <summary>Минимум показаний для предварительного значения — 1 цикл, не меньше.</summary>
    public double MinEarlyWindowS { get; init; } = 60.0;

    /// <summary>Минимум секунд постоянного режима, 10 с по методике.</summary>
    public double MinSteadyWindowS { get; init; } = 10.0;

    /// <summary>Секунд усреднения записи, 30 с по методике.</summary>
    public double ArchiveWindowS { get; init; } = 30.0;

    /// <summary>Время опроса.</summary>
    public System.TimeSpan Tick { get; init; } = System.TimeSpan.FromMilliseconds(100);

    /// <summary>Секунд накопления в выгрузке.</summary>
    public double SecondsFlushS { get; init; } = 10.0;

    /// <summary>Секунд точной регулировки ПБ3 до окончательного отсчёта; 0 — отключена.</summary>
    public double BatteryRegulateS { get; init; } = 5.0;

    /// <summary>
    /// Default 3600 s, one hour. It does not enter FastHistoryS below, which with the defaults is
    /// 120 + 2 + 180 = 302 s of fast readings; raising MaxTransientWindowS or PreCommandS deepens
    /// the recorder's fast buffer by the same amount.
    /// </summary>
    public double BatteryEndWaitS { get; init; } = 3600.0;

    /// <summary>Глубина буфера быстрых показаний: активное окно + время после внесения уставки.</summary>
    public double FastHistoryS => MaxTransientWindowS + PreCommandS + 180;
}
