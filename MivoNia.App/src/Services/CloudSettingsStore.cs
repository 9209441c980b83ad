/*
 * Holds the cloud connection settings as a plain class with defaults, a record describing a
 * profile update, and a protector that encrypts bytes with Windows DPAPI scoped to the current
 * user.
 */
using MivoNia.Cloud.Client;
using System.Security.Cryptography;
using System.Text.Json;

namespace MivoNia.App.Services;

/// <summary>Ключ в ProtectedData привязан к этой учётной записи Windows и этой машине: подменённый файл с другого ноутбука не расшифруется.</summary>
internal sealed class DpapiKeyProtector : IKeyProtector
{
    /// <summary>
    /// Protect and Unprotect must pass identical entropy; changing these bytes makes anything
    /// protected earlier fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = "MIVONIA: ключ ноутбука для облака"u8.ToArray();

    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}

public sealed record ProfileUpdate(ProfileVersion Cloud, string Model, DateTimeOffset? LocalIssued, string? LocalVersion);

public sealed class CloudSettingsFile
{
    public string? Address { get; set; }
    public string? LaptopId { get; set; }
    public string? Account { get; set; }
    public string? Role { get; set; }
    /// <summary>
    /// Initial values remain when deserialized JSON omits these properties.
    /// </summary>
    public double SpeedMbit { get; set; } = 1;
    public bool CheckUpdates { get; set; } = true;
    public string? Key { get; set; }
    public DateTime? SignedInUtc { get; set; }
}
