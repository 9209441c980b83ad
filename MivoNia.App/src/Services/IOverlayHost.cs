namespace MivoNia.App.Services;

/// <summary>Окно, которое показывает диалог поверх своего содержимого (главное окно, окно откреплённой панели).</summary>
public interface IOverlayHost
{
    OverlayDialog? Dialog { get; set; }
}
