using System.Windows.Threading;

namespace MivoNia.App.Services;

/// <summary>
/// Такт интерфейса на потоке окна: каждый тик главная модель обновляет разделы, каждый пятый —
/// облако, запись архива и сон компьютера.
/// </summary>
public sealed class UiClock
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(200);

    private readonly DispatcherTimer timer = new(DispatcherPriority.Background) { Interval = Interval };

    public UiClock() => timer.Tick += (_, _) => Tick?.Invoke();

    public event Action? Tick;

    public void Start() => timer.Start();

    public void Stop() => timer.Stop();
}
