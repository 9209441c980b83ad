using Serilog;
using System.Diagnostics;

namespace MivoNia.App.Services;

/// <summary>
/// Ловит ошибки регистрации привязок WPF. Они не исключения и не попадают в журнал процесса,
/// из‑за чего неверная привязка (например, к несуществующему свойству конвертера) рисует окно
/// без той панели, которую должна была создать, и это невидимо ни оператору, ни разработчику.
/// </summary>
public sealed class BindingErrorListener : TraceListener
{
    public static void Attach()
    {
        PresentationTraceSources.Refresh();
        PresentationTraceSources.DataBindingSource.Listeners.Add(new BindingErrorListener());
        // Warning level passes binding errors and warnings but drops information-level traces.
        PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Warning;
    }

    /// <summary>
    /// Only whole lines are logged, so one error never becomes several log entries.
    /// </summary>
    public override void Write(string? message)
    {
    }

    public override void WriteLine(string? message)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            Log.Warning("Привязка WPF: {Message}", message);
        }
    }
}
