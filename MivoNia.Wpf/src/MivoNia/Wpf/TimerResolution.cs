using System.Runtime.InteropServices;

namespace MivoNia.Wpf;

/// <summary>
/// Системный таймер Windows с шагом 1 мс вместо 15,6 мс: задержки и таймеры опроса и интерфейса
/// срабатывают вовремя. Действует до конца процесса; Windows снимает его сама при выходе.
/// </summary>
public static class TimerResolution
{
    private const uint Period = 1;
    private static bool begun;

    /// <summary>Only the first call asks Windows; a failed request leaves the default resolution.</summary>
    public static void Begin()
    {
        if (begun) return;
        begun = timeBeginPeriod(Period) == 0;
    }

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);
}
