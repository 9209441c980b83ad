using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Core.Model;
using MivoNia.Runtime.Control;

namespace MivoNia.App.ViewModels.Common;

/// <summary>
/// Состояние сервисной защиты и панель её показа. Оно отвечает за «право
/// записи» сервисных параметров. Панель живёт только там, где есть сервисные
/// записи: для других модулей она просто не показывается.
/// </summary>
public sealed partial class ServiceLockViewModel : ObservableObject
{
    private readonly ParameterController controller;

    /// <summary>Есть ли у модуля сервисные записи: без них панель не нужна.</summary>
    public bool HasService { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShown))]
    private bool isOpen;

    [ObservableProperty] private string text = string.Empty;

    public ServiceLockViewModel(ParameterController controller, IEnumerable<ParameterModel> parameters)
    {
        this.controller = controller;
        // A parameter counts only if it is both a service parameter and writable by the program;
        // otherwise the panel is never shown.
        HasService = parameters.Any(parameter => parameter.Service && parameter.ProgramWritable);
        // Refreshes at once so that IsOpen and Text match the current service state before the
        // first binding.
        Refresh();
    }

    /// <summary>
    /// HasService is fixed at construction, so only IsOpen needs to notify IsShown.
    /// </summary>
    public bool IsShown => HasService && IsOpen;

    /// <summary>Обновляет состояние по оставшемуся времени сервиса.</summary>
    public void Refresh()
    {
        TimeSpan? remaining = controller.Service.Remaining;
        IsOpen = remaining is not null;
        Text = remaining is { } time
            ? "Сервис открыт · ещё " + ServiceAccess.Minutes(time).ToString(CultureInfo.CurrentCulture) + " мин"
            : string.Empty;
    }

    /// <summary>Закрывает сервис, не дожидаясь конца срока.</summary>
    [RelayCommand]
    private void Close()
    {
        controller.Service.Close();
        // Refreshes right after closing so that the panel drops the old remaining time.
        Refresh();
    }

    /// <summary>
    /// Если сервис ещё не открыт, спрашивает сервисный пароль и открывает его.
    /// </summary>
    public static async Task<bool> AskAsync(ParameterController controller, DialogService? dialogs)
    {
        // When the service is already open, the password is not asked again.
        if (controller.Service.OpenUntil is not null)
        {
            return true;
        }

        // With no dialog service there is nothing to ask with, so write access is refused.
        if (dialogs is null)
        {
            return false;
        }

        return await dialogs.AskPasswordAsync("Сервисный пароль",
            $"Модуль «{controller.Device.Device.DisplayName}»: запись сервисных параметров на " +
                $"{ServiceAccess.OpenTime.TotalMinutes.ToString("0", CultureInfo.CurrentCulture)} минут.",
            "Открыть",
            password => controller.Service.OpenAsync(password));
    }
}
