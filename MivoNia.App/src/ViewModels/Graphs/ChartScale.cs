namespace MivoNia.App.ViewModels.Graphs;

/// <summary>Минимальный размах шкалы по единице измерения — общий для вкладки «Графики», вкладки «Группа» и плиток.</summary>
public static class ChartScale
{
    /// <summary>
    /// Larger units keep the base span: 0.01 кВ is 10 В. Unknown units get 0.
    /// </summary>
    public static double MinimumSpan(string unit) => unit switch
    {
        "Гц" => 0.5,
        "В" => 10,
        "кВ" => 0.01,
        "А" => 2,
        "кА" => 0.002,
        "кВт" or "кВА" or "квар" => 2,
        "МВт" or "МВА" or "Мвар" => 0.002,
        "%" => 1,
        _ => 0
    };
}
