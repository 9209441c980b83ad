using System.Security.Cryptography;

namespace MivoNia.Cloud.Client;

/// <summary>
/// Защита тайны ключа ноутбука при хранении (например, DPAPI на Windows).
/// </summary>
public interface IKeyProtector
{
    /// <summary>Защищает данные.</summary>
    byte[] Protect(byte[] data);

    /// <summary>Снимает защиту; <see cref="CryptographicException"/> — не удалось.</summary>
    byte[] Unprotect(byte[] data);
}
