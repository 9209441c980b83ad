namespace MivoNia.App.Services;

/// <summary>Кнопка, которой закрыт диалог; Cancel — и когда диалог сменён другим или показать его негде.</summary>
public enum DialogChoice
{
    Confirm,
    Alternative,
    Cancel,
}
