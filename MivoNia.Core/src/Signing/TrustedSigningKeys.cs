namespace MivoNia.Core.Signing;

/// <summary>
/// Public keys the application is built to trust for verifying profile signatures. MIVONIA §7.
/// </summary>
/// <remarks>
/// The listed key is a test key.
/// </remarks>
public static class TrustedSigningKeys
{
    /// <summary>The keys compiled into the build.</summary>
    public static IReadOnlyList<TrustedKey> Production { get; } =
    [
        new("lq-test-2026-10-08", "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZQFCag6GunZbHEglPWGxEUsQnDEWYmaZiS4YVxBViudLcwOB1Xt5ZZl0UCCOUsPeyOX7UX2RwhkgOukY/mRHGA=="),
    ];
}
