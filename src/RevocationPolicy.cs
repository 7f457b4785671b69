namespace Ellavan.AuthenticodeVerification;

/// <summary>
/// Selects the certificate revocation behavior used during Authenticode verification.
/// </summary>
public enum RevocationPolicy
{
    /// <summary>
    /// Checks revocation online and rejects when the relevant approved certificate chain cannot be checked.
    /// </summary>
    OnlineStrict = 0,

    /// <summary>
    /// Checks revocation online but accepts unknown revocation status after requesting full signer-chain and timestamp revocation scope.
    /// </summary>
    OnlineBestEffort = 1,

    /// <summary>
    /// Uses cached revocation data only and rejects unexpected revocation states.
    /// </summary>
    CacheOnlyStrict = 2,

    /// <summary>
    /// Uses cached revocation data and accepts unknown revocation status.
    /// </summary>
    CacheOnlyBestEffort = 3
}
