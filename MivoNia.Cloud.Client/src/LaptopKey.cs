using System.Security.Cryptography;
using System.Text;

namespace MivoNia.Cloud.Client;

/// <summary>
/// Ключ ноутбука — ECDSA P-256. Сервер хранит только публичный ключ, тайна
/// остаётся у ноутбука; <see cref="Sign"/>/<see cref="Verify"/> — ECDSA с
/// SHA-256 над канонической строкой <see cref="RequestSignature"/>.
/// </summary>
public sealed class LaptopKey : IDisposable
{
    private readonly ECDsa key;

    private LaptopKey(ECDsa key) => this.key = key;

    /// <summary>Новый ключ.</summary>
    public static LaptopKey Create() =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>Из тайны в памяти (PKCS#8, например после снятия DPAPI).</summary>
    public static LaptopKey Import(byte[] pkcs8)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(pkcs8, out _);
        // Only 256-bit keys are accepted; any other size disposes the imported key before
        // throwing, so nothing leaks.
        if (key.KeySize != 256)
        {
            key.Dispose();
            throw new CryptographicException("Ключ ноутбука — не ECDSA P-256.");
        }

        return new LaptopKey(key);
    }

    /// <summary>Тайна для сохранения (PKCS#8, без пароля).</summary>
    public byte[] ExportPrivate() => key.ExportPkcs8PrivateKey();

    /// <summary>Публичная часть (SubjectPublicKeyInfo, Base64 — формат сервера).</summary>
    public string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>Подпись канонической строки (Base64 кадр IEEE P1363).</summary>
    public string Sign(string canonical)
    {
        var data = Encoding.UTF8.GetBytes(canonical);
        // SignData defaults to IEEE P1363 (r and s joined), 64 bytes for P-256, so the Base64
        // signature is 88 characters.
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>Освобождает ключ.</summary>
    public void Dispose() => key.Dispose();

    /// <summary>Проверка канонической строки тем же алгоритмом.</summary>
    public static bool Verify(byte[] publicKey, string canonical, string signature)
    {
        // An empty or null signature is refused before any key is created.
        if (string.IsNullOrEmpty(signature))
        {
            return false;
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(
                Encoding.UTF8.GetBytes(canonical),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256);
        }
        catch (Exception error) when (error is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
