using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MivoNia.App.Services;
using MivoNia.Cloud.Client;
using MivoNia.Core;
using MivoNia.Presentation.States;
using Site = MivoNia.Core.Site;

namespace MivoNia.App.ViewModels.Settings;

/// <summary>
/// Настройки → «Облако»: вход в облако компании, выгрузка, проверка профилей. Облако необязательно — программа работает локально: без входа
/// в шапке показывается «Нет связи с облаком», а на эту вкладку можно прийти через ссылку на работе. Любые пояснения о том, что облако даёт
/// и как мешает, — только здесь, не в модальных окнах (Ф-19).
/// </summary>
public sealed partial class CloudSettingsViewModel : ObservableObject
{
    private readonly CloudService cloud;
    private readonly DialogService dialogs;
    private readonly AppRestart restart;
    private readonly MivoNia.Runtime.MivoNiaRuntime runtime;

    public CloudSettingsViewModel(CloudService cloud, DialogService dialogs, AppRestart restart, MivoNia.Runtime.MivoNiaRuntime runtime)
    {
        this.cloud = cloud;
        this.dialogs = dialogs;
        this.restart = restart;
        this.runtime = runtime;
        address = cloud.Settings.Address?.TrimEnd('/') ?? "https://cloud.example";
        // The format shows at most one decimal in the app culture, e.g. 12.0 → "12" and 2.46 →
        // "2.5" with that culture's separator. SaveOptions accepts either separator back.
        speed = cloud.Settings.SpeedMbit.ToString("0.#", TextFormat.Culture);
        checkUpdates = cloud.Settings.CheckUpdates;
        Refresh();
    }

    /// <summary>«Рабочие места объекта» — ПК и Windows-пользователь, за которым сделаны записи выгрузки: с ними в облаке спрашивают об
    /// источниках помех и оборудовании (загаданных «на стенде», «в цехе» и т. п.) перед работами. Так оборудование есть у каждого испытания
    /// объекта и в отчётах. Меняются вместе с пользователем Windows; выбрать иначе отчёты не могут.</summary>
    public string Workplace => $"{Site.Workstation.Computer} · {Site.Workstation.User}";

    public ObservableCollection<ProfileUpdateRow> ProfileUpdates { get; } = new();

    /// <summary>Состояние выгрузки: вход, очередь, подсказка при авторизации.</summary>
    public void Refresh()
    {
        IsSignedIn = cloud.IsSignedIn;
        CloudStatus status = cloud.Status;
        (StatusText, StatusTone) = CloudLooks.Status(status);
        Queue = CloudLooks.Queue(status);
        LastUpload = CloudLooks.LastUpload(status, utc => utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", TextFormat.Culture));
        Advice = CloudLooks.Advice(status);
        Account = cloud.IsSignedIn ? $"{cloud.Settings.Account} · {RoleCaption(cloud.Settings.Role)}" : string.Empty;
        CloudAddress = cloud.IsSignedIn ? cloud.Settings.Address?.TrimEnd('/') ?? string.Empty : string.Empty;
        IReadOnlyList<ProfileUpdate> fresh = cloud.ProfileUpdates;
        // The count check comes first, so the indexed comparison only runs when both lists have
        // the same length. The rows are rebuilt only when the count or any update at the same
        // position differs, so an unchanged list is not reset on every refresh.
        if (fresh.Count != ProfileUpdates.Count || fresh.Where((update, index) => ProfileUpdates[index].Update != update).Any())
        {
            ProfileUpdates.Clear();
            foreach (ProfileUpdate update in fresh)
                ProfileUpdates.Add(new ProfileUpdateRow(update, InstallAsync));
        }

        HasProfileUpdates = ProfileUpdates.Count > 0;
    }

    [ObservableProperty]
    private string address;

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    // code — двухфакторный код от заведённого на сервер приложения-аутентификатора; нужен, только когда облако потребовало код (NeedCode == true)
    [ObservableProperty]
    private string code = string.Empty;

    /// <summary>Облако потребовало код двухфакторной защиты: поле кода показываем только тогда, иначе оно только мешает.</summary>
    [ObservableProperty]
    private bool needCode;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private Tone messageTone;

    [ObservableProperty]
    private bool isSignedIn;

    [ObservableProperty]
    private string statusText = string.Empty;

    [ObservableProperty]
    private Tone statusTone = Tone.Neutral;

    [ObservableProperty]
    private string queue = string.Empty;

    [ObservableProperty]
    private string lastUpload = string.Empty;

    [ObservableProperty]
    private string advice = string.Empty;

    [ObservableProperty]
    private string speed;

    [ObservableProperty]
    private bool checkUpdates;

    [ObservableProperty]
    private string account = string.Empty;

    [ObservableProperty]
    private string cloudAddress = string.Empty;

    [ObservableProperty]
    private bool hasProfileUpdates;

    /// <summary>Профиль модуля подменили после загрузки: показываем просьбу перезапуска — до него старый профиль продолжает считать (П.8 §19.6).</summary>
    [ObservableProperty]
    private bool restartNeeded;

    [RelayCommand]
    private async Task SignInAsync()
    {
        // A repeated click while a sign-in is still pending is ignored.
        if (IsBusy)
            return;
        // Address and email must have non-space text, but the password is only checked for
        // emptiness, so spaces in it are kept.
        if (string.IsNullOrWhiteSpace(Address) || string.IsNullOrWhiteSpace(Email) || string.IsNullOrEmpty(Password))
        {
            Message = "Укажите адрес облака, почту (у клиента — логин) и пароль учётки облака.";
            MessageTone = Tone.Warning;
            return;
        }

        IsBusy = true;
        Message = "Вход в облако…";
        MessageTone = Tone.Neutral;
        try
        {
            // The code is sent only after the cloud has asked for it; otherwise null is passed.
            await cloud.SignInAsync(Address, Email, Password, NeedCode ? Code : null);
            // After a successful sign-in the password and code are cleared from the form, and the
            // code field is hidden again.
            Password = string.Empty;
            Code = string.Empty;
            NeedCode = false;
            Message = "Вход выполнен: архивы и испытания выгружаются в фоне.";
            MessageTone = Tone.Success;
            cloud.UploadNow();
        }
        catch (CloudException exception)
        {
            // облако по этой учётке потребовало код двухфакторной защиты: показываем поле кода и оставляем остальное на форме
            if (exception.Reason == "code")
                NeedCode = true;
            // The code is cleared on every failure so a used code is never sent twice. The
            // address, email and password stay on the form for another try.
            Code = string.Empty;
            string text = exception.IsNetwork ? "Облако недоступно: проверьте адрес и интернет. " + exception.Message : exception.Message;
            Message = text;
            MessageTone = Tone.Danger;
        }
        finally
        {
            // This runs on success and failure alike, so the form is always unlocked and the
            // status re-read.
            IsBusy = false;
            Refresh();
        }
    }

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (!await dialogs.ConfirmAsync(
            "Выйти из облака",
            "Ключ этого ноутбука удалится и будет отозван в облаке; выгрузка остановится. Архивы и испытания на диске останутся. Войти снова можно в любой момент — выгрузка продолжится с места.",
            confirmText: "Выйти из облака", danger: true, cancelText: "Отмена"))
            return;

        // A non-null result is shown as a warning; null means the sign-out went through cleanly.
        string? problem = await cloud.SignOutAsync();
        if (problem != null)
        {
            Message = problem;
            MessageTone = Tone.Warning;
        }
        else
        {
            Message = "Выход выполнен.";
            MessageTone = Tone.Success;
        }

        Refresh();
    }

    [RelayCommand]
    private void UploadNow()
    {
        cloud.UploadNow();
        Message = "Выгрузка запущена.";
        MessageTone = Tone.Neutral;
    }

    [RelayCommand]
    private void SaveOptions()
    {
        // Скорость выгрузки — от 0.1 до 100 Мбит/с; неверное значение не сохраняем, а говорим об этом.
        if (!double.TryParse(Speed.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double speedValue)
            || speedValue < 0.1 || speedValue > 100)
        {
            Message = "Скорость выгрузки — от 0,1 до 100 Мбит/с.";
            MessageTone = Tone.Warning;
            return;
        }

        cloud.SaveOptions(speedValue, CheckUpdates);
        Message = "Сохранено.";
        MessageTone = Tone.Success;
    }

    [RelayCommand]
    private async Task CheckProfilesAsync()
    {
        try
        {
            await cloud.CheckProfilesAsync();
            // When updates exist, the message is cleared because the update list itself shows
            // them.
            Message = cloud.ProfileUpdates.Count == 0
                ? "Новых версий профилей модулей объекта в облаке нет."
                : string.Empty;
            MessageTone = cloud.ProfileUpdates.Count == 0 ? Tone.Success : default;
        }
        catch (CloudException exception)
        {
            Message = exception.Message;
            MessageTone = Tone.Danger;
        }

        Refresh();
    }

    private async Task InstallAsync(ProfileUpdateRow row)
    {
        try
        {
            // A null result means the profile was installed.
            string? error = await cloud.InstallProfileAsync(row.Update);
            if (error != null)
            {
                Message = error;
                MessageTone = Tone.Danger;
                return;
            }

            // RestartNeeded is never reset here. It stays on until the program restarts.
            RestartNeeded = true;
            Message = $"Профиль {row.Title} поставлен — начнёт действовать после перезапуска программы.";
            MessageTone = Tone.Success;
        }
        catch (CloudException exception)
        {
            Message = exception.Message;
            MessageTone = Tone.Danger;
        }

        Refresh();
    }

    [RelayCommand]
    private async Task RestartAsync()
    {
        if (!await UnderLoad.ConfirmRestartAsync(runtime, dialogs, "Перезапустить программу", "Программа закроется и запустится снова с новым профилем; компенсации и команд в это время не будет.", "Перезапустить"))
            return;
        // The restart is written to the journal before it is requested.
        runtime.Journal.Add(MivoNia.Runtime.Journal.JournalLevel.Action, "Облако", "Оператор: перезапуск программы с новым профилем из облака.");
        restart.Request(false);
    }

    // роль — как её прислал сервер (api/auth/me): подсказка показывает её человеку, а не сырое слово
    private static string RoleCaption(string role) => role switch
    {
        "admin" => "Администратор",
        "accounting" => "Учёт",
        "engineer" => "Инженер",
        "operator" => "Оператор",
        "client" => "Клиент",
        _ => "роль неизвестна"
    };

}
