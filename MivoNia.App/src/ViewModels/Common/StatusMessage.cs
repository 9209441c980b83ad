using System;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core;

namespace MivoNia.App.ViewModels.Common;

/// <summary>
/// Диагностическое сообщение вместо модальной ошибки: оно не перехватывает
/// управление и не мешает работе. Сообщение гаснет само, чтобы не висеть
/// прежней ошибкой поверх новой.
/// </summary>
public sealed partial class StatusMessage : ObservableObject
{
    /// <summary>Есть ли сейчас сообщение.</summary>
    public bool HasText => Text.Length > 0;

    /// <param name="seconds">Сколько секунд висит сообщение.</param>
    public void Show(string message, Tone messageTone, int seconds = 10)
    {
        Text = message;
        Tone = messageTone;
        // Expiry is kept in UTC. Shown at 12:00:00 with the default 10 seconds, the message is
        // cleared by the first Expire after 12:00:10.
        expires = DateTime.UtcNow.AddSeconds(seconds);
    }

    /// <summary>
    /// Leaves Tone and expires as they are; the next Show sets both again.
    /// </summary>
    public void Clear() => Text = string.Empty;

    /// <summary>Вызывается таймером: гасит сообщение, срок которого вышел.</summary>
    public void Expire()
    {
        if (HasText && DateTime.UtcNow > expires)
        {
            Clear();
        }
    }

    private DateTime expires;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasText))]
    private string text = string.Empty;

    [ObservableProperty] private Tone tone = Tone.Info;
}
