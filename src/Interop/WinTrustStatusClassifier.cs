/*
 * Sorts native WinTrust and crypto status codes into validation rejections,
 * revocation-availability statuses and unexpected failures, and turns the unexpected ones into
 * exceptions. Codes are written as unsigned hex and converted to int, because the statuses here
 * are int and codes with the high bit set are negative as int.
 */
using System.Runtime.InteropServices;

namespace Ellavan.AuthenticodeVerification.Interop;

/// <summary>
/// WinTrust result classifier. Known signature, certificate, trust and ASN.1
/// failures are validation rejections. Any other nonzero status is an
/// unexpected failure and stays distinct from an untrusted result.
/// Unknown or offline revocation statuses are classified separately so the
/// caller can apply its revocation policy.
/// </summary>
internal static class WinTrustStatusClassifier {
    /// <summary>
    /// Values are stored as uint so that hex literals above 0x7FFFFFFF compile without casts.
    /// </summary>
    private enum ValidationStatus : uint {
        NteBadSignature = 0x8009_0006,
        NteBadAlgorithmId = 0x8009_0008,
        CryptEHashValue = 0x8009_1007,
        CryptEBadEncode = 0x8009_2002,
        CryptEBadMessage = 0x8009_200D,
        CryptENoSigner = 0x8009_200E,
        CryptERevoked = 0x8009_2010,
        CryptESecuritySettings = 0x8009_2026,
        TrustENoSignerCertificate = 0x8009_6002,
        TrustECounterSigner = 0x8009_6003,
        TrustECertificateSignature = 0x8009_6004,
        TrustETimeStamp = 0x8009_6005,
        TrustEBadDigest = 0x8009_6010,
        TrustEBasicConstraints = 0x8009_6019,
        TrustEFinancialCriteria = 0x8009_601E,
        TrustEProviderUnknown = 0x800B_0001,
        TrustEActionUnknown = 0x800B_0002,
        TrustESubjectFormUnknown = 0x800B_0003,
        TrustESubjectNotTrusted = 0x800B_0004,
        DigitalSignatureEEncode = 0x800B_0005,
        DigitalSignatureEDecode = 0x800B_0006,
    }

    // Inclusive CERT_E and ASN.1 status ranges.
    private const uint CertificateAndTrustStatusRangeStart = 0x800B_0100;
    private const uint CertificateAndTrustStatusRangeEnd = 0x800B_0114;
    private const uint Asn1StatusRangeStart = 0x8009_3100;
    private const uint Asn1StatusRangeEnd = 0x8009_3202;

    // Revocation-availability statuses.
    private const uint CryptENoRevocationCheck = 0x8009_2012;
    private const uint CryptERevocationOffline = 0x8009_2013;
    private const uint CertERevocationFailure = 0x800B_010E;

    // Out-of-memory statuses, as Win32 codes and as HRESULT.
    private const uint EOutOfMemory = 0x8007_000E;
    private const uint ErrorNotEnoughMemory = 8;
    private const uint ErrorOutOfMemory = 14;

    // Argument failures mean the fixed request was malformed; they are
    // not an untrusted result.
    private const uint EInvalidArgument = 0x8007_0057;
    private const uint ErrorInvalidParameter = 87;

    /// <summary>
    /// The set also holds the two CRYPT_E revocation-availability codes, so IsValidationRejection
    /// is true for them. CertERevocationFailure, 0x800B010E, is not in the set but lies within the
    /// CERT_E range, so it is a rejection too.
    /// </summary>
    private static readonly HashSet<int> ValidationStatuses = new() {
        Status(ValidationStatus.NteBadSignature),
        Status(ValidationStatus.NteBadAlgorithmId),
        Status(ValidationStatus.CryptEHashValue),
        Status(ValidationStatus.CryptEBadEncode),
        Status(ValidationStatus.CryptEBadMessage),
        Status(ValidationStatus.CryptENoSigner),
        Status(ValidationStatus.CryptERevoked),
        Status(CryptENoRevocationCheck),
        Status(CryptERevocationOffline),
        Status(ValidationStatus.CryptESecuritySettings),
        Status(ValidationStatus.TrustENoSignerCertificate),
        Status(ValidationStatus.TrustECounterSigner),
        Status(ValidationStatus.TrustECertificateSignature),
        Status(ValidationStatus.TrustETimeStamp),
        Status(ValidationStatus.TrustEBadDigest),
        Status(ValidationStatus.TrustEBasicConstraints),
        Status(ValidationStatus.TrustEFinancialCriteria),
        Status(ValidationStatus.TrustEProviderUnknown),
        Status(ValidationStatus.TrustEActionUnknown),
        Status(ValidationStatus.TrustESubjectFormUnknown),
        Status(ValidationStatus.TrustESubjectNotTrusted),
        Status(ValidationStatus.DigitalSignatureEEncode),
        Status(ValidationStatus.DigitalSignatureEDecode),
    };

    /// <summary>
    /// Zero is never a rejection. Otherwise a status counts if it is in the set or within either
    /// inclusive range; for example, 0x800B0109 falls in the CERT_E range and 0x80093100 is the
    /// first ASN.1 value.
    /// </summary>
    public static bool IsValidationRejection(int status) =>
        status != 0 &&
        (ValidationStatuses.Contains(status) ||
         unchecked((uint)status) is >= CertificateAndTrustStatusRangeStart and
         <= CertificateAndTrustStatusRangeEnd ||
         (unchecked((uint)status) is >= Asn1StatusRangeStart and
          <= Asn1StatusRangeEnd));

    /// <summary>
    /// The subtraction wraps as uint, so one comparison covers both CRYPT_E codes. 0x80092013 minus
    /// 0x80092012 is 1 and passes, while 0x80092011 minus it wraps to 0xFFFFFFFF and fails.
    /// </summary>
    public static bool IsRevocationAvailabilityStatus(int status) {
        var unsigned = unchecked((uint)status);
        return unsigned - CryptENoRevocationCheck <= 1 ||
            unsigned == CertERevocationFailure;
    }

    /// <summary>
    /// Maps out-of-memory codes, in both Win32 and HRESULT form, to OutOfMemoryException, and
    /// invalid-argument codes to InvalidOperationException. Anything else becomes an
    /// ExternalException carrying the original status as its error code. The message shows the
    /// status as eight hex digits.
    /// </summary>
    public static Exception CreateUnexpectedException(int status, string operation) {
        var unsigned = unchecked((uint)status);
        string message = $"{operation} with native status 0x{unsigned:X8}.";
        if (unsigned is ErrorNotEnoughMemory or ErrorOutOfMemory or EOutOfMemory) {
            // Resource exhaustion surfaces as OutOfMemoryException, not as a
            // verification result.
            return new OutOfMemoryException(message);
        }
        // These values mean the fixed request was wrong.
        if (unsigned is ErrorInvalidParameter or EInvalidArgument) {
            return new InvalidOperationException(message);
        }
        return new ExternalException(message, status);
    }

    /// <summary>
    /// Uses the same eight-digit unsigned form as the exception messages; for example, -2146762748
    /// formats as 0x800B0004.
    /// </summary>
    public static string Format(int status) => $"0x{unchecked((uint)status):X8}";

    /// <summary>
    /// Reinterprets the bits without overflow checks, so 0x80070057 becomes a negative int.
    /// </summary>
    private static int Status(uint value) => unchecked((int)value);

    /// <summary>
    /// The enum overload goes through uint first, so its value is reinterpreted the same way.
    /// </summary>
    private static int Status(ValidationStatus value) => (int)(uint)value;
}
