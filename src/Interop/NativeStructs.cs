/*
 * Declares managed mirrors of native Windows trust-verification and certificate-chain structures.
 * Some are inputs that describe the file and signature to verify; the others (provider state,
 * signer, certificate and chain) are read back through native pointers. Sequential layout with
 * Pack = 8 must reproduce the native field offsets, so field order and types cannot change.
 * Pointer fields are plain nint values: the structs free nothing, and the memory they point to
 * belongs to the native side.
 */
using System.Runtime.InteropServices;

namespace Ellavan.AuthenticodeVerification.Interop;

/// <summary>
/// Describes the strong signature policy parameters passed to the trust provider.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CertStrongSignParameters
{
    /// <summary>
    /// Holds the struct's byte size, which the native API reads to tell which fields are present.
    /// </summary>
    public uint Size;

    public uint InformationChoice;

    public nint Information;
}

/// <summary>
/// Describes a certificate chain returned by the verification trust provider.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CertificateChainContext
{
    public uint Size;

    public CertificateTrustStatus TrustStatus;

    public uint ChainCount;

    /// <summary>
    /// Points to an array of ChainCount pointers, each to a CertificateSimpleChain.
    /// </summary>
    public nint Chains;

    public uint LowerQualityChainCount;

    public nint LowerQualityChains;

    /// <summary>
    /// Indicates whether the following revocation time value is populated.
    /// </summary>
    public int HasRevocationFreshnessTime;

    public uint RevocationFreshnessTime;

    public uint CreateFlags;

    public Guid ChainId;
}

/// <summary>
/// Describes one certificate within a verification chain.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CertificateChainElement
{
    public uint Size;

    public nint Certificate;

    /// <summary>
    /// Per-element status; its ErrorStatus bits show which certificate in the chain failed, for
    /// example with an unknown revocation state.
    /// </summary>
    public CertificateTrustStatus TrustStatus;

    public nint RevocationInfo;

    public nint IssuanceUsage;

    public nint ApplicationUsage;

    public nint ExtendedErrorInfo;
}

/// <summary>
/// Describes a certificate owned by the Windows certificate store.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CertificateContext
{
    public uint EncodingType;

    /// <summary>
    /// Points to EncodedCertificateSize bytes of DER certificate data; copying these bytes yields a
    /// certificate that does not depend on the native context's lifetime.
    /// </summary>
    public nint EncodedCertificate;

    public uint EncodedCertificateSize;

    public nint CertificateInfo;

    public nint CertificateStore;
}

/// <summary>
/// Describes one simple chain within a certificate chain context.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CertificateSimpleChain
{
    public uint Size;

    public CertificateTrustStatus TrustStatus;

    public uint ElementCount;

    /// <summary>
    /// Points to an array of ElementCount pointers to CertificateChainElement, ordered from the end
    /// certificate towards the root.
    /// </summary>
    public nint Elements;

    public nint TrustListInfo;

    /// <summary>
    /// Indicates whether the following revocation time value is populated.
    /// </summary>
    public int HasRevocationFreshnessTime;

    public uint RevocationFreshnessTime;
}

/// <summary>
/// Carries certificate and chain-building error and information status flags.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CertificateTrustStatus
{
    public uint ErrorStatus;

    public uint InformationStatus;
}

/// <summary>
/// Describes a certificate collected by the trust provider internal signer state.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CryptProviderCertificate
{
    public uint Size;

    public nint Certificate;

    /// <summary>
    /// Win32 BOOL fields are declared as int because BOOL is four bytes; a one-byte bool would
    /// shift every later offset.
    /// </summary>
    public int Commercial;

    public int TrustedRoot;

    public int SelfSigned;

    public int TestCertificate;

    public uint RevokedReason;

    public uint Confidence;

    public uint Error;

    public nint TrustListContext;

    public int TrustListSignerCertificate;

    public nint CtlContext;

    public uint CtlError;

    public int IsCyclic;

    public nint ChainElement;
}

/// <summary>
/// Provides a partial managed view of the native trust provider internal state.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CryptProviderData
{
    /// <summary>
    /// Fields follow native order up to SignatureSettings; each later offset depends on all earlier
    /// fields, so none may be removed even if unused.
    /// </summary>
    public uint Size;

    public nint WinTrustData;

    public int OpenedFile;

    public nint ParentWindow;

    public nint ActionId;

    public nint CryptographicProvider;

    public uint Error;

    public uint RegistrySecuritySettings;

    public uint RegistryPolicySettings;

    public nint ProviderFunctions;

    public uint TrustStepErrorCount;

    public nint TrustStepErrors;

    public uint StoreCount;

    public nint Stores;

    public uint Encoding;

    public nint Message;

    public uint SignerCount;

    /// <summary>
    /// Points to an array of SignerCount CryptProviderSigner structures, not to an array of
    /// pointers.
    /// </summary>
    public nint Signers;

    public uint PrivateDataCount;

    public nint PrivateData;

    public uint SubjectChoice;

    public nint SubjectData;

    public nint UsageOid;

    public int RecallWithState;

    public NativeFileTime SystemTime;

    public nint CtlSignerUsageOid;

    public uint ProviderFlags;

    public uint FinalError;

    public nint RequestUsage;

    public uint TrustPublicationSettings;

    public uint UiStateFlags;

    public nint SignatureState;

    public nint SignatureSettings;
}

/// <summary>
/// Represents one signer observed by the trust provider.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct CryptProviderSigner
{
    public uint Size;

    public NativeFileTime VerifyAsOf;

    public uint CertificateChainCount;

    public nint CertificateChain;

    public uint SignerType;

    public nint SignerInfo;

    public uint Error;

    public uint CounterSignerCount;

    /// <summary>
    /// Points to CounterSignerCount nested CryptProviderSigner structures, such as timestamp
    /// countersigners.
    /// </summary>
    public nint CounterSigners;

    public nint ChainContext;
}

/// <summary>
/// Describes the inputs and behavior of the Windows file trust action.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct WinTrustData
{
    public uint Size;

    public nint PolicyCallbackData;

    public nint SipClientData;

    public uint UiChoice;

    public uint RevocationChecks;

    /// <summary>
    /// Tells the API which kind of subject the following pointer describes; FileInfo is used for a
    /// WinTrustFileInfo.
    /// </summary>
    public uint UnionChoice;

    public nint FileInfo;

    /// <summary>
    /// StateAction and StateData let a verify call keep provider state open for inspection until a
    /// later close call releases it.
    /// </summary>
    public uint StateAction;

    public nint StateData;

    public nint UrlReference;

    public uint ProviderFlags;

    public uint UiContext;

    public nint SignatureSettings;
}

/// <summary>
/// Identifies the already-open file handle whose trust policy is evaluated.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct WinTrustFileInfo
{
    public uint Size;

    public nint FilePath;

    /// <summary>
    /// Handle to the already-open file; FilePath still points to a null-terminated UTF-16 path
    /// string.
    /// </summary>
    public nint FileHandle;

    public nint KnownSubject;
}

/// <summary>
/// Selects which Authenticode signature of a file is verified.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct WinTrustSignatureSettings
{
    public uint Size;

    /// <summary>
    /// Index of the signature to verify; with a secondary-signature flag, the API also reports
    /// SecondarySignatureCount.
    /// </summary>
    public uint Index;

    public uint Flags;

    public uint SecondarySignatureCount;

    public uint VerifiedSignatureIndex;

    /// <summary>
    /// Points to CertStrongSignParameters when a strong signature policy is requested.
    /// </summary>
    public nint CryptoPolicy;
}
