namespace MivoNia.Cloud.Client;

/// <summary>
/// Пути API облака для модемов (m87).
/// </summary>
public static class ModemApiPaths
{
    /// <summary>Регистрация.</summary>
    public const string Register = "/api/modems/register";

    /// <summary>Длинный опрос изменений.</summary>
    public const string Wait = "/api/modems/wait";

    /// <summary>Настройки.</summary>
    public const string Settings = "/api/modems/settings";

    /// <summary>Планы (GET).</summary>
    public const string Plans = "/api/modems/plans";

    /// <summary>Профиль (GET/POST).</summary>
    public const string Profile = "/api/modems/profile";

    /// <summary>Текущий момент на облаке.</summary>
    public const string Now = "/api/modems/now";

    /// <summary>Журнал (POST).</summary>
    public const string Journal = "/api/modems/journal";

    /// <summary>Метаданные последнего выпуска агента (m88).</summary>
    public const string Agent = "/api/modems/agent";

    /// <summary>Инсталлятор агента (m88).</summary>
    public const string AgentFile = "/api/modems/agent/file";

    /// <summary>Статусная страница (m88).</summary>
    public const string Page = "/api/modems/page";

    /// <summary>Архив страницы (m88).</summary>
    public const string PageFile = "/api/modems/page/file";

    /// <summary>Кодировка архива страницы (m88).</summary>
    public const string Gzip = "gzip";
}
