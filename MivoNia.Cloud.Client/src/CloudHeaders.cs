namespace MivoNia.Cloud.Client;

/// <summary>
/// Заголовки подписанного запроса (m83/m84, контракт
/// <see cref="RequestSignature"/>): ключ ноутбука, свежесть, подпись и
/// хеш тела.
/// </summary>
public static class CloudHeaders
{
    /// <summary>Laptop ID (UUID).</summary>
    public const string Laptop = "X-LQ-Laptop";

    /// <summary>Имя модема.</summary>
    public const string Modem = "X-LQ-Modem";

    /// <summary>Метка времени подписи (ms UTC).</summary>
    public const string Time = "X-LQ-Time";

    /// <summary>Nonce запроса.</summary>
    public const string Nonce = "X-LQ-Nonce";

    /// <summary>SHA-256 тела в hex-нижнем регистре (GET — пустое тело).</summary>
    public const string ContentHash = "X-LQ-Content-SHA256";

    /// <summary>ECDSA P-256 подпись <see cref="RequestSignature.Canonical"/> (Base64).</summary>
    public const string Signature = "X-LQ-Signature";
}

/// <summary>
/// Состояние облачного блока трея.
/// </summary>
public enum CloudState
{
    /// <summary>Ключ ещё не заведён.</summary>
    NotConnected,

    /// <summary>Связь есть, последние файлы на облаке.</summary>
    Uploaded,

    /// <summary>Связь упала — данные сохранены на ноутбуке, дойдут.</summary>
    Queued,

    /// <summary>Облако долго не отвечает.</summary>
    Offline,

    /// <summary>Отказ облака (например, ключ отозван).</summary>
    Refused,

    /// <summary>Есть удержанные файлы.</summary>
    Held,

    /// <summary>Ключ разошёлся с облаком — повторный вход.</summary>
    SignInAgain,

    /// <summary>Ошибка.</summary>
    Error,
}
