namespace MivoNia.App.Services;

/// <summary>
/// A request from any module to restart, optionally going back to the module choice.
/// </summary>
public sealed class AppRestart
{
    public event Action? Requested;

    public bool ChooseModule { get; private set; }

    public void Request(bool chooseModule = false)
    {
        // Set before the event is raised, so handlers read this request's choice.
        ChooseModule = chooseModule;
        Requested?.Invoke();
    }
}
