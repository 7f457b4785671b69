/*
 * Decides whether a certificate is approved by hashing its DER-encoded SubjectPublicKeyInfo with
 * SHA-256 and comparing the 32-byte digest, in fixed time, against a pinned list. IsApproved
 * derives the digest and MatchesSpkiHash does the comparison, so any certificate that carries the
 * same public key matches, whatever its other fields.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ellavan.AuthenticodeVerification.Cryptography;

/// <summary>
/// Verifies that a signer certificate uses one of the library's approved signing keys.
/// </summary>
internal static class ApprovedSigningKeyVerifier
{
    private const int Sha256DigestSizeInBytes = 32;

    /// <summary>
    /// The approved SubjectPublicKeyInfo SHA-256 hashes for SelnoLor's signing certificates.
    /// </summary>
    private static readonly byte[][] ApprovedSpkiSha256Hashes =
    [
        Convert.FromHexString("C0CBAB8B2C41EAC332DA9B192A1E5B20E3D84E9E6E79EB2F835626303208046D")
    ];

    /// <summary>
    /// Determines whether a certificate's public key matches an approved pin.
    /// </summary>
    public static bool IsApproved(X509Certificate2 certificate)
    {
        if (certificate is null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }

        // Hashing the exported SubjectPublicKeyInfo covers the key algorithm identifier as well as
        // the key bytes.
        byte[] candidateHash = SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo());
        return MatchesSpkiHash(candidateHash, ApprovedSpkiSha256Hashes);
    }

    /// <summary>
    /// Performs fixed-time pin comparison without exposing a general approved-key abstraction.
    /// </summary>
    internal static bool MatchesSpkiHash(byte[] candidateHash, IReadOnlyList<byte[]> approvedHashes)
    {
        // Malformed input yields false rather than an exception; for example, a 20-byte digest
        // never matches.
        if (candidateHash is null || candidateHash.Length != Sha256DigestSizeInBytes || approvedHashes is null)
        {
            return false;
        }

        foreach (byte[] approvedHash in approvedHashes)
        {
            // Pins of the wrong length are skipped, and an empty list returns false.
            if (approvedHash.Length == Sha256DigestSizeInBytes &&
                CryptographicOperations.FixedTimeEquals(candidateHash, approvedHash))
            {
                return true;
            }
        }

        return false;
    }
}
