using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.App.ViewModels.Common;
namespace MivoNia.App.Services;
// Модель окна откреплённой панели: она же — оверлейный хост для собственных диалогов окна.
public sealed partial class PanelWindowViewModel(PanelViewModel panel) : ObservableObject, IOverlayHost
{
    public PanelViewModel Panel { get; } = panel;
    [ObservableProperty]
    private OverlayDialog? dialog;
}
