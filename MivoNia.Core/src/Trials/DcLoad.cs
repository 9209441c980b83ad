namespace MivoNia.Core.Trials;

/// <summary>
/// Пересчёты на постоянном токе. Ток линеен напряжению, мощность — квадратична: нагрузка,
/// берущая заданный ток при напряжении задания, на напряжении ступени потребляет
/// мощность <c>U<sup>2</sup>/R</c>.
/// </summary>
public static class DcLoad
{
    /// <summary>
    /// Мощность в кВт на напряжении <paramref name="stepVoltageV"/> нагрузки, которая берёт ток
    /// <paramref name="currentA"/> при напряжении <paramref name="setpointV"/>.
    /// </summary>
    public static double SetpointKw(double currentA, double setpointV, double stepVoltageV)
        => setpointV > 0 ? stepVoltageV * stepVoltageV * currentA / setpointV / 1000.0 : 0;

    /// <summary>
    /// Ток при напряжении <paramref name="setpointV"/> нагрузки, которая на напряжении
    /// <paramref name="stepVoltageV"/> потребляет мощность <paramref name="kw"/>.
    /// </summary>
    public static double CurrentA(double kw, double setpointV, double stepVoltageV)
        => stepVoltageV > 0 ? kw * 1000.0 * setpointV / (stepVoltageV * stepVoltageV) : 0;

    /// <summary>Ток уровня из процентов номинального тока.</summary>
    public static double LevelCurrentA(GensetPassport passport, double percent)
        => passport.RatedCurrentA * percent / 100.0;

    /// <summary>Процент номинального тока по току нагрузки.</summary>
    public static double LevelPercent(GensetPassport passport, double currentA)
        => passport.RatedCurrentA > 0 ? currentA / passport.RatedCurrentA * 100.0 : 0;

    /// <summary>
    /// Мощность, которую нужно задать нагрузке на напряжении ступени, чтобы при напряжении
    /// задания установился ток уровня <paramref name="percent"/>.
    /// </summary>
    public static double LevelKw(GensetPassport passport, double percent, double stepVoltageV)
        => SetpointKw(LevelCurrentA(passport, percent), passport.SetpointVoltageV, stepVoltageV);

    /// <summary>
    /// Средний ток, приведённый к напряжению задания пропорционально напряжению.
    /// Без положительного напряжения или конечного тока возвращает <see cref="double.NaN"/>.
    /// </summary>
    public static double CurrentAtSetpoint(double meanA, double meanV, double setpointV)
        => meanV > 0 && double.IsFinite(meanA) ? meanA * setpointV / meanV : double.NaN;
}

/// <summary>
/// Проверка, дошёл ли ток до заданного: заданный ток, средние ток и напряжение и признак ограничения.
/// </summary>
public sealed record CurrentLimitCheck(double TargetA, double MeanA, double MeanV, bool Limited);
