using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MivoNia.App.ViewModels.Common;

/// <summary>
/// Панель рабочей области. Вкладки и открепляемые окна содержат одни и те же
/// панели: окно — только другой контейнер, а не другие данные. Поэтому панель
/// лежит в общем слое, а не внутри главного окна — отцепленное окно тоже
/// использует её.
/// </summary>
public abstract partial class PanelViewModel : ObservableObject, IDisposable
{
    protected PanelViewModel(string key, string title)
    {
        Key = key;
        // Assigns the backing field so that no Title change is raised while the object is being
        // built.
        this.title = title;
    }

    /// <summary>Идентификатор панели: вкладка и окно открепления находят панель по нему.</summary>
    public string Key { get; }

    [ObservableProperty] private string title;

    [ObservableProperty] private bool isDetached;

    /// <summary>Команда открепления навешивается контейнером: панель не знает, куда переносится.</summary>
    public IRelayCommand? DetachCommand { get; set; }

    /// <summary>
    /// Like DetachCommand, this stays null until a container sets it.
    /// </summary>
    public IRelayCommand? AttachCommand { get; set; }

    /// <summary>
    /// Does nothing here; derived panels can override it to release what they hold.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
