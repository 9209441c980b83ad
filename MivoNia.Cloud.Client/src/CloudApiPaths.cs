namespace MivoNia.Cloud.Client;

/// <summary>Пути API облака MivoNia (контракт).</summary>
public static class CloudApiPaths
{
    /// <summary>Регистрация ноутбука.</summary>
    public const string Register = "/api/laptops/register";

    /// <summary>Проверка ключа и состояние ноутбука.</summary>
    public const string Me = "/api/laptops/me";

    /// <summary>Отзыв ключа.</summary>
    public const string Revoke = "/api/laptops/me/revoke";

    /// <summary>Состояние файлов (m51): что уже на сервере.</summary>
    public const string FileStatus = "/api/files/status";

    /// <summary>Загрузка файлов (m51).</summary>
    public const string Files = "/api/files";

    /// <summary>Последние присланные профили.</summary>
    public const string Profiles = "/api/profiles/latest";

    /// <summary>Профиль одного модуля.</summary>
    public const string ProfileFile = "/api/profiles/file";

    /// <summary>Метаданные последнего выпуска (m40).</summary>
    public const string ProgramLatest = "/api/program/latest";

    /// <summary>Страница скачивания (m40).</summary>
    public const string ProgramPage = "/program";

    /// <summary>Календарь по датам (m41).</summary>
    public const string Backlog = "/api/laptops/backlog";

    /// <summary>Публичный профиль (m65).</summary>
    public const string PublicProfile = "/api/public/profile";
}
