/*
 * Reads the provider state that WinVerifyTrust leaves open after a verify call and judges the
 * signature from it. Both public methods walk the same path: provider data, then the primary
 * signer at index 0, then its first counter-signer. Each native structure is read only after its
 * leading size field matches the managed size. The success path throws on any inconsistency and
 * copies the leaf certificate only when a timestamp counter-signer exists; the availability
 * classifier returns false instead. Both must run before the WinTrustOperation is disposed,
 * because its Dispose closes the state these pointers refer to.
 */
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace Ellavan.AuthenticodeVerification.Interop;

internal static class ProviderStateInspector {
    /// <summary>
    /// Bit tested in a signer's SignerType to require that the counter-signer is marked as a
    /// timestamp signer.
    /// </summary>
    private const uint TimestampSignerType = 0x0000_0010;
    // Chain trust-status bits that only report unknown or offline revocation.
    // Every other trust-status bit remains a failure.
    private const uint RevocationStatusUnknown = 0x0000_0040;
    private const uint OfflineRevocation = 0x0100_0000;
    /// <summary>
    /// Upper bound on every count read from native memory, so a corrupt count cannot drive a long
    /// loop or an oversized offset; 1,024 four-byte entries end at offset 4,092.
    /// </summary>
    private const uint MaximumProviderCollectionCount = 1_024;
    /// <summary>
    /// Largest encoded certificate that will be copied: 16 MiB, or 16,777,216 bytes, which also
    /// keeps the later int cast in range.
    /// </summary>
    private const uint MaximumEncodedCertificateSize = 16 * 1_024 * 1_024;
    private const uint PrimarySignerIndex = 0;
    /// <summary>
    /// Passed as the counter-signer flag to WTHelperGetProvSignerFromChain: 0 selects the signer
    /// itself and 1 selects one of its counter-signers.
    /// </summary>
    private const int SelectPrimarySigner = 0;
    private const int SelectCounterSigner = 1;
    private const uint FirstCounterSignerIndex = 0;
    private const uint LeafCertificateIndex = 0;
    private const uint PermittedRevocationAvailabilityBits =
        RevocationStatusUnknown | OfflineRevocation;

    /// <summary>
    /// Returns true with a managed copy of the primary signer's leaf certificate when verification
    /// succeeded and the primary signer carries a timestamp counter-signer. Returns false with null
    /// when there is no counter-signer, and throws for any other inconsistency. The checks run in
    /// this order: top-level status, provider errors and trust steps, signer count, primary signer,
    /// counter-signer, verification time, chain count, and leaf certificate bounds.
    /// </summary>
    public static bool TryCopySignerCertificateWithAcceptedTimestamp(
        WinTrustOperation operation,
        out X509Certificate2? certificate) {
        if (operation is null) {
            throw new ArgumentNullException(nameof(operation));
        }
        // Only status 0 counts as success; for any other status the provider state is not read
        // here.
        if (operation.Status != 0) {
            throw new InvalidOperationException(
                "A successful provider state cannot be inspected after WinVerifyTrust rejection.");
        }

        certificate = null;
        if (operation.StateData == IntPtr.Zero) {
            throw new InvalidOperationException("WinVerifyTrust reported success without returning provider state.");
        }
        IntPtr provider = NativeMethods.WTHelperProvDataFromStateData(operation.StateData);
        // ReadCheckedStructure also verifies the runtime cbStruct field, closing the
        // native-ABI mismatch gap beyond the compile-time pointer type boundary.
        CryptProviderData providerData = ReadCheckedStructure<CryptProviderData>(
            provider,
            "CRYPT_PROVIDER_DATA");
        if (providerData.OpenedFile != 0) {
            // Do not accept a name the provider reopened instead of the supplied handle.
            throw new InvalidOperationException(
                "The WinTrust provider reopened the candidate instead of using the supplied stable handle.");
        }
        // The provider's Error and FinalError must both be zero, even though the top-level status
        // was already zero.
        if (providerData.Error != 0 || providerData.FinalError != 0) {
            throw new InvalidOperationException("WinVerifyTrust reported success with a provider error.");
        }
        // Every individual trust step must also have succeeded before certificate extraction.
        ValidateTrustStepErrors(providerData);
        // A count of 0 or above 1,024 throws; for example, 1 passes and 1,025 throws.
        if (providerData.SignerCount is 0 or > MaximumProviderCollectionCount) {
            throw new InvalidOperationException(
                "WinVerifyTrust reported success without a structurally valid primary signer count.");
        }

        // The last argument is the counter-signer index, which is ignored when the primary signer
        // is selected.
        IntPtr primarySignerPointer = NativeMethods.WTHelperGetProvSignerFromChain(
            provider,
            PrimarySignerIndex,
            SelectPrimarySigner,
            0);
        CryptProviderSigner primarySigner = ReadCheckedStructure<CryptProviderSigner>(
            primarySignerPointer,
            "primary CRYPT_PROVIDER_SGNR");
        // The primary signer's chain context must be readable and hold 1 to 1,024 chains; its
        // elements are not walked here.
        ValidateSuccessfulSigner(primarySigner, requireTimestampSignerType: false);
        // A signature without any counter-signer is not accepted, but this is reported as false
        // rather than as an error.
        if (primarySigner.CounterSignerCount == 0) {
            return false;
        }
        if (primarySigner.CounterSignerCount > MaximumProviderCollectionCount) {
            throw new InvalidOperationException(
                "The primary signer returned an unreasonable timestamp signer count.");
        }

        IntPtr counterSignerPointer = NativeMethods.WTHelperGetProvSignerFromChain(
            provider,
            PrimarySignerIndex,
            SelectCounterSigner,
            FirstCounterSignerIndex);
        CryptProviderSigner counterSigner = ReadCheckedStructure<CryptProviderSigner>(
            counterSignerPointer,
            "timestamp CRYPT_PROVIDER_SGNR");
        ValidateSuccessfulSigner(counterSigner, requireTimestampSignerType: true);
        if (primarySigner.VerifyAsOf.IsZero) {
            throw new InvalidOperationException(
                "The accepted primary signer has no provider-selected verification time.");
        }
        if (primarySigner.CertificateChainCount is 0 or > MaximumProviderCollectionCount) {
            throw new InvalidOperationException(
                "The accepted primary signer has an invalid certificate-chain count.");
        }

        // The primary signer pointer is reused here, so the certificate comes from the signer that
        // the checks above accepted; index 0 is the leaf.
        IntPtr certificatePointer = NativeMethods.WTHelperGetProvCertFromChain(
            primarySignerPointer,
            LeafCertificateIndex);
        CryptProviderCertificate providerCertificate = ReadCheckedStructure<CryptProviderCertificate>(
            certificatePointer,
            "leaf CRYPT_PROVIDER_CERT");
        if (providerCertificate.Certificate == IntPtr.Zero) {
            throw new InvalidOperationException(
                "The accepted primary signer has no leaf certificate context.");
        }

        // The certificate context is read directly from the provider's pointer, and its
        // encoded-bytes pointer and length are checked before any copy.
        CertificateContext leaf = Marshal.PtrToStructure<CertificateContext>(
            providerCertificate.Certificate);
        // Copy only the original bounded encoded certificate.
        if (leaf.EncodedCertificate == IntPtr.Zero ||
            leaf.EncodedCertificateSize == 0 ||
            leaf.EncodedCertificateSize > MaximumEncodedCertificateSize) {
            throw new InvalidOperationException(
                "The evaluated leaf certificate has invalid encoded-certificate bounds.");
        }

        // The bytes are copied into managed memory so the returned certificate does not depend on
        // provider memory that is released when the operation's state is closed. The 16 MiB bound
        // keeps the checked cast from overflowing.
        var encoded = new byte[checked((int)leaf.EncodedCertificateSize)];
        Marshal.Copy(leaf.EncodedCertificate, encoded, startIndex: 0, encoded.Length);
        certificate = X509CertificateLoader.LoadCertificate(encoded);
        return true;
    }

    /// <summary>
    /// Determines whether WinTrust rejected only because a chain revocation
    /// status was unknown or offline.
    /// </summary>
    /// <remarks>
    /// This is a narrow availability classifier for
    /// <c>NoRevocationCheckOrNoMatchingRevocationDataFound</c> and
    /// <c>RevocationCheckOffline</c>. The primary signer and the timestamp
    /// signer may be checked on different chains, so each relevant chain may
    /// report its own availability failure. This method fails closed if
    /// WinTrust itself revoked, distrusted, or otherwise failed a chain or
    /// signature.
    /// </remarks>
    public static bool IsRevocationAvailabilityOnly(WinTrustOperation operation) {
        if (operation is null) {
            throw new ArgumentNullException(nameof(operation));
        }
        // Only the revocation-availability results are classifier input;
        // every other top-level WinTrust status rejects.
        if (!WinTrustStatusClassifier.IsRevocationAvailabilityStatus(operation.Status) ||
            operation.StateData == IntPtr.Zero) {
            return false;
        }
        IntPtr provider = NativeMethods.WTHelperProvDataFromStateData(operation.StateData);
        // A null pointer gives false, but a size mismatch still throws
        // PlatformNotSupportedException, because a mismatched layout cannot be read at all.
        if (!TryReadCheckedStructure(provider, out CryptProviderData providerData)) {
            return false;
        }
        // A reopened file throws here too instead of returning false, matching the success path.
        if (providerData.OpenedFile != 0) {
            throw new InvalidOperationException(
                "The WinTrust provider reopened the candidate instead of using the supplied stable handle.");
        }

        // The helpers set this flag whenever they see an availability code or bit. It is returned
        // at the end, so state whose inspected errors and statuses are all zero gives false even
        // though the top-level status named a revocation problem.
        bool observedAvailabilityFailure = false;
        // Error, FinalError and each trust-step error must be zero or a revocation-availability
        // status. Any other value, or a signer count outside 1 to 1,024, gives false.
        if (!IsPermittedAvailabilityError(providerData.Error, ref observedAvailabilityFailure) ||
            !IsPermittedAvailabilityError(providerData.FinalError, ref observedAvailabilityFailure) ||
            !AreTrustStepErrorsAvailabilityOnly(providerData, ref observedAvailabilityFailure) ||
            providerData.SignerCount is 0 or > MaximumProviderCollectionCount) {
            return false;
        }

        IntPtr primarySignerPointer = NativeMethods.WTHelperGetProvSignerFromChain(
            provider,
            PrimarySignerIndex,
            SelectPrimarySigner,
            0);
        // Unlike the success path, a missing counter-signer gives false here, and the primary
        // signer's chain is walked down to each element.
        if (!TryReadCheckedStructure(primarySignerPointer, out CryptProviderSigner primarySigner) ||
            !IsPermittedAvailabilityError(primarySigner.Error, ref observedAvailabilityFailure) ||
            primarySigner.CounterSignerCount is 0 or > MaximumProviderCollectionCount ||
            !IsChainAvailabilityOnly(primarySigner.ChainContext, ref observedAvailabilityFailure)) {
            return false;
        }

        IntPtr counterSignerPointer = NativeMethods.WTHelperGetProvSignerFromChain(
            provider,
            PrimarySignerIndex,
            SelectCounterSigner,
            FirstCounterSignerIndex);
        // The counter-signer must carry the timestamp type bit, and its error and chain must pass
        // the same availability-only tests as the primary signer's.
        if (!TryReadCheckedStructure(counterSignerPointer, out CryptProviderSigner counterSigner) ||
            (counterSigner.SignerType & TimestampSignerType) == 0 ||
            !IsPermittedAvailabilityError(counterSigner.Error, ref observedAvailabilityFailure) ||
            !IsChainAvailabilityOnly(counterSigner.ChainContext, ref observedAvailabilityFailure)) {
            return false;
        }

        return observedAvailabilityFailure;
    }

    /// <summary>
    /// Throws unless the signer's Error is zero, the timestamp bit is present when required, and
    /// the chain context is readable with 1 to 1,024 chains and a non-null chains array. Chain and
    /// element trust statuses are not read here.
    /// </summary>
    private static void ValidateSuccessfulSigner(
        CryptProviderSigner signer,
        bool requireTimestampSignerType) {
        if (signer.Error != 0) {
            throw new InvalidOperationException(
                "WinVerifyTrust reported success with a signer error.");
        }
        if (requireTimestampSignerType && (signer.SignerType & TimestampSignerType) == 0) {
            throw new InvalidOperationException(
                "The associated counter-signer is not marked as a timestamp signer.");
        }

        CertificateChainContext chainContext = ReadCheckedStructure<CertificateChainContext>(
            signer.ChainContext,
            "CERT_CHAIN_CONTEXT");
        if (chainContext.ChainCount is 0 or > MaximumProviderCollectionCount ||
            chainContext.Chains == IntPtr.Zero) {
            throw new InvalidOperationException(
                "The accepted signer has no structurally valid certificate chain.");
        }
    }

    /// <summary>
    /// Checks the count cap before touching the array, and allows a null array only when the count
    /// is 0. It then reads each entry as a 4-byte value; entry 3, for example, sits at offset 12.
    /// The first nonzero entry throws.
    /// </summary>
    private static void ValidateTrustStepErrors(CryptProviderData provider) {
        if (provider.TrustStepErrorCount > MaximumProviderCollectionCount) {
            throw new InvalidOperationException(
                "WinVerifyTrust returned an unreasonable trust-step error count.");
        }
        if (provider.TrustStepErrorCount == 0) {
            return;
        }
        if (provider.TrustStepErrors == IntPtr.Zero) {
            throw new InvalidOperationException(
                "WinVerifyTrust returned a trust-step count without an error array.");
        }
        for (uint index = 0; index < provider.TrustStepErrorCount; index++) {
            int error = Marshal.ReadInt32(
                provider.TrustStepErrors,
                checked((int)index * sizeof(int)));
            if (error != 0) {
                throw new InvalidOperationException(
                    "WinVerifyTrust reported success with a trust-step error.");
            }
        }
    }

    /// <summary>
    /// Same walk as ValidateTrustStepErrors, but it returns false instead of throwing. It accepts
    /// an entry that is zero or a revocation-availability status, and sets the flag for the latter.
    /// </summary>
    private static bool AreTrustStepErrorsAvailabilityOnly(
        CryptProviderData provider,
        ref bool observedAvailabilityFailure) {
        if (provider.TrustStepErrorCount > MaximumProviderCollectionCount) {
            return false;
        }
        if (provider.TrustStepErrorCount == 0) {
            return true;
        }
        if (provider.TrustStepErrors == IntPtr.Zero) {
            return false;
        }
        for (uint index = 0; index < provider.TrustStepErrorCount; index++) {
            var error = unchecked((uint)Marshal.ReadInt32(
                provider.TrustStepErrors,
                checked((int)index * sizeof(int))));
            if (!IsPermittedAvailabilityError(error, ref observedAvailabilityFailure)) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Walks three levels of trust status: the whole chain context, each simple chain, and each
    /// element of each chain. Chains and Elements are arrays of pointers read at pointer-size
    /// strides; in a 64-bit process, chain index 2 is at offset 16. Any null pointer, zero or
    /// over-cap count, or forbidden status bit gives false.
    /// </summary>
    private static bool IsChainAvailabilityOnly(
        IntPtr chainContextPointer,
        ref bool observedAvailabilityFailure) {
        if (!TryReadCheckedStructure(chainContextPointer, out CertificateChainContext chainContext) ||
            chainContext.ChainCount == 0 ||
            chainContext.ChainCount > MaximumProviderCollectionCount ||
            chainContext.Chains == IntPtr.Zero ||
            !IsPermittedTrustStatus(chainContext.TrustStatus.ErrorStatus, ref observedAvailabilityFailure)) {
            return false;
        }

        for (uint chainIndex = 0; chainIndex < chainContext.ChainCount; chainIndex++) {
            IntPtr chainPointer = Marshal.ReadIntPtr(
                chainContext.Chains,
                checked((int)chainIndex * IntPtr.Size));
            if (!TryReadCheckedStructure(chainPointer, out CertificateSimpleChain chain) ||
                chain.ElementCount == 0 ||
                chain.ElementCount > MaximumProviderCollectionCount ||
                chain.Elements == IntPtr.Zero ||
                !IsPermittedTrustStatus(chain.TrustStatus.ErrorStatus, ref observedAvailabilityFailure)) {
                return false;
            }

            for (uint elementIndex = 0; elementIndex < chain.ElementCount; elementIndex++) {
                IntPtr elementPointer = Marshal.ReadIntPtr(
                    chain.Elements,
                    checked((int)elementIndex * IntPtr.Size));
                if (!TryReadCheckedStructure(elementPointer, out CertificateChainElement element) ||
                    !IsPermittedTrustStatus(element.TrustStatus.ErrorStatus, ref observedAvailabilityFailure)) {
                    return false;
                }
            }
        }

        return true;
    }

    // Provider-local results may carry a nonzero status even when WinVerifyTrust returned
    // success overall. Accept only the same explicit revocation-availability vocabulary.
    private static bool IsPermittedAvailabilityError(
        uint error,
        ref bool observedAvailabilityFailure) {
        if (error == 0) {
            return true;
        }
        if (!WinTrustStatusClassifier.IsRevocationAvailabilityStatus(unchecked((int)error))) {
            return false;
        }
        observedAvailabilityFailure = true;
        return true;
    }

    /// <summary>
    /// Examples: 0x40 passes and sets the flag; 0x41 fails because its 0x1 bit falls in the
    /// forbidden mask; 0 passes and leaves the flag unchanged.
    /// </summary>
    private static bool IsPermittedTrustStatus(
        uint errorStatus,
        ref bool observedAvailabilityFailure) {
        const uint ForbiddenBits = ~PermittedRevocationAvailabilityBits;
        if ((errorStatus & ForbiddenBits) != 0) {
            return false;
        }
        if ((errorStatus & PermittedRevocationAvailabilityBits) != 0) {
            observedAvailabilityFailure = true;
        }
        return true;
    }

    /// <summary>
    /// Reads the first four bytes at the pointer as the structure's own size field and requires it
    /// to equal Marshal.SizeOf&lt;T&gt;, which NativeLayout.Validate checks against the ABI. A null
    /// pointer throws InvalidOperationException naming the structure; a size mismatch throws
    /// PlatformNotSupportedException.
    /// </summary>
    private static T ReadCheckedStructure<T>(IntPtr pointer, string structureName)
        where T : struct {
        if (pointer == IntPtr.Zero) {
            throw new InvalidOperationException($"WinTrust returned no {structureName}.");
        }
        int expectedSize = Marshal.SizeOf<T>();
        var actualSize = unchecked((uint)Marshal.ReadInt32(pointer));
        if (actualSize != (uint)expectedSize) {
            throw new PlatformNotSupportedException(
                $"WinTrust returned {structureName} size {actualSize}; expected {expectedSize}.");
        }
        return Marshal.PtrToStructure<T>(pointer);
    }

    /// <summary>
    /// Variant used by the classifier: a null pointer returns false with a default value, but a
    /// size mismatch still throws.
    /// </summary>
    private static bool TryReadCheckedStructure<T>(IntPtr pointer, out T value)
        where T : struct {
        if (pointer == IntPtr.Zero) {
            value = default;
            return false;
        }
        int expectedSize = Marshal.SizeOf<T>();
        var actualSize = unchecked((uint)Marshal.ReadInt32(pointer));
        if (actualSize != (uint)expectedSize) {
            throw new PlatformNotSupportedException(
                $"WinTrust returned {typeof(T).Name} size {actualSize}; expected {expectedSize}.");
        }
        value = Marshal.PtrToStructure<T>(pointer);
        return true;
    }
}
