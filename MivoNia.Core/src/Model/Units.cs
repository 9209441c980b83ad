namespace MivoNia.Core.Model;

/// <summary>
/// Формат величин модели: номинальные мощности ступеней хранятся в ваттах и варах, а
/// показываются в киловаттах и киловарах.
/// </summary>
public static class Units
{
    /// <summary>
    /// 1500 W gives 1.5 followed by the unit of the kind. At most three decimals are kept, so whole
    /// watts still show.
    /// </summary>
    public static string Power(long value, LoadKind kind) =>
        (value / 1000d).ToString("0.###", TextFormat.Culture) + " " + LoadKinds.Unit(kind);
}
