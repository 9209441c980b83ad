using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MivoNia.Core.Configuration;

namespace MivoNia.Core.Signing;

/// <summary>
/// The on-disk, password-protected format for a developer/organisation signing key (<c>.lqkey</c>).
/// </summary>
/// <remarks>
/// <para>
/// The private key is stored PKCS#8 <b>encrypted</b> (AES-256-CBC via PBKDF2-SHA256); the public half
/// sits beside it in plain SPKI/base64 so it can be shared (“Показать открытый ключ”) without the
/// password. The public key is <b>not</b> taken on trust from that file: at open time the decrypted
/// private key’s public component is checked against it, so a tampered file cannot pair a
/// substituted public key with an unrelated private key.
/// </para>
/// </remarks>
public static class SigningKeyFile
{
    /// <summary>Format discriminator checked on open.</summary>
    public const string FormatName = "mivonia-signing-key";

    /// <summary>Conventional extension for these files.</summary>
    public const string FileExtension = ".lqkey";

    /// <summary>Minimum acceptable password length.</summary>
    public const int MinimumPasswordLength = 8;

    /// <summary>PBKDF2-SHA256 stretch count for the private-key wrap.</summary>
    private const int Pbkdf2Iterations = 600_000;

    /// <summary>Creates a new key pair protected by <paramref name="password"/>.</summary>
    public static byte[] Create(string keyId, string password, DateTimeOffset created)
    {
        // This is the same rule Parse enforces, so every file created here can be reopened.
        if (!ProfileSignature.IsValidKeyId(keyId))
        {
            throw new ArgumentException(
                "Идентификатор ключа: 1–64 символа, латинские буквы, цифры, «.», «_», «-».",
                nameof(keyId));
        }
        // Length counts UTF-16 code units, so a character outside the BMP counts as two.
        if (password is null || password.Length < MinimumPasswordLength)
        {
            throw new ArgumentException($"Пароль должен содержать не менее {MinimumPasswordLength} символов.", nameof(password));
        }

        // The curve is pinned to P-256 to match ES256; Open rejects any key whose size is not 256.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] encryptedKey = ecdsa.ExportEncryptedPkcs8PrivateKey(
            password.AsSpan(),
            new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, Pbkdf2Iterations));

        // Created is written, but Parse does not check it.
        var dto = new KeyFileDto
        {
            Format = FormatName,
            FormatVersion = 1,
            KeyId = keyId,
            Algorithm = ProfileSignature.Algorithm,
            Created = created,
            PublicKey = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
            EncryptedPrivateKey = Convert.ToBase64String(encryptedKey),
        };
        return JsonSerializer.SerializeToUtf8Bytes(dto, ConfigJson.WriteOptions);
    }

    /// <summary>Reads only the public half — no password needed; used by “Показать открытый ключ”.</summary>
    public static TrustedKey ReadPublic(ReadOnlySpan<byte> fileBytes)
    {
        // No decryption happens here, so this does not prove the file holds the matching private
        // key; only Open checks that.
        KeyFileDto dto = Parse(fileBytes);
        return new TrustedKey(dto.KeyId, dto.PublicKey);
    }

    /// <summary>Opens a key file, decrypting the private key with <paramref name="password"/>.</summary>
    /// <exception cref="InvalidDataException">The JSON, format or wrong password is rejected.</exception>
    public static SigningKey Open(ReadOnlySpan<byte> fileBytes, string password)
    {
        KeyFileDto dto = Parse(fileBytes);
        // No curve is given; the imported PKCS#8 data determines it.
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportEncryptedPkcs8PrivateKey(
                password.AsSpan(),
                Convert.FromBase64String(dto.EncryptedPrivateKey),
                out _);
        }
        catch (CryptographicException ex)
        {
            // Wrong password and a corrupted file are reported alike.
            ecdsa.Dispose();
            throw new InvalidDataException("Неверный пароль или повреждённый файл ключа.", ex);
        }

        // The file's public key must be the public half of the decrypted private key, or the pair was tampered.
        string derivedPublic = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        // The SPKI is compared as Base64 text, so a PublicKey field that is encoded differently
        // fails even if it is the same key.
        if (ecdsa.KeySize != 256 || !string.Equals(derivedPublic, dto.PublicKey, StringComparison.Ordinal))
        {
            ecdsa.Dispose();
            throw new InvalidDataException("Закрытый ключ не соответствует открытому ключу в файле.");
        }
        // Ownership of ecdsa passes to the SigningKey; disposing it disposes this instance.
        return new SigningKey(dto.KeyId, ecdsa);
    }

    private static KeyFileDto Parse(ReadOnlySpan<byte> fileBytes)
    {
        KeyFileDto? dto;
        try
        {
            // A JSON literal null yields a null dto, which the check below rejects.
            dto = JsonSerializer.Deserialize<KeyFileDto>(fileBytes, ConfigJson.ReadOptions);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Файл не является файлом ключа подписи MIVONIA.", ex);
        }

        // Each field is nullable, so a missing field fails here instead of taking a default. The
        // Format and Algorithm comparisons are ordinal.
        if (dto is null
            || dto.Format != FormatName
            || dto.FormatVersion != 1
            || !ProfileSignature.IsValidKeyId(dto.KeyId)
            || string.IsNullOrEmpty(dto.PublicKey)
            || string.IsNullOrEmpty(dto.EncryptedPrivateKey)
            || dto.Algorithm != ProfileSignature.Algorithm)
        {
            throw new InvalidDataException("Файл не является файлом ключа подписи MIVONIA или имеет неподдерживаемую версию.");
        }
        return dto;
    }

    /// <summary>The serialized key-file shape; private so the wire format stays controlled here.</summary>
    private sealed class KeyFileDto
    {
        public string? Format { get; set; }
        public int? FormatVersion { get; set; }
        public string? KeyId { get; set; }
        public string? Algorithm { get; set; }
        public DateTimeOffset? Created { get; set; }
        public string? PublicKey { get; set; }
        public string? EncryptedPrivateKey { get; set; }
    }
}
