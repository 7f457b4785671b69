/*
 * Checks at run time that the managed copies of the WinTrust and certificate-chain structures
 * marshal to the byte sizes expected for the current process bitness. NativeFileTime holds a time
 * value in two 32-bit halves, and its IsZero reports a time that was never set. Validate compares
 * each type's Marshal.SizeOf with a fixed 32-bit or 64-bit figure. It throws
 * PlatformNotSupportedException on the first mismatch, so layout drift stops verification before
 * any native call uses the structures.
 */
using System.Runtime.InteropServices;

namespace Ellavan.AuthenticodeVerification.Interop;

[StructLayout(LayoutKind.Sequential, Pack = NativeLayout.InteropStructurePack)]
internal struct NativeFileTime {
    public uint LowDateTime;
    public uint HighDateTime;

    public bool IsZero => LowDateTime == 0 && HighDateTime == 0;
}

internal static class NativeLayout {
    // Microsoft's WinTrust headers are default-packed, but the supported
    // Windows x86/x64/ARM64 ABIs align these 4/8-byte members to eight bytes.
    // The constructor validates the resulting layout before any trust call.
    internal const int InteropStructurePack = 8;

    /// <summary>
    /// Bitness comes from the process, not the OS, because marshalling layout follows the process:
    /// a 32-bit process on 64-bit Windows uses the 32-bit figures.
    /// </summary>
    public static void Validate() {
        bool is64Bit = Environment.Is64BitProcess;
        RequireSize<CertStrongSignParameters>(is64Bit, expected32BitSize: 12, expected64BitSize: 16);
        RequireSize<WinTrustSignatureSettings>(is64Bit, expected32BitSize: 24, expected64BitSize: 32);
        RequireSize<WinTrustFileInfo>(is64Bit, expected32BitSize: 16, expected64BitSize: 32);
        RequireSize<WinTrustData>(is64Bit, expected32BitSize: 52, expected64BitSize: 88);
        RequireSize<CryptProviderData>(is64Bit, expected32BitSize: 136, expected64BitSize: 240);
        RequireSize<CryptProviderSigner>(is64Bit, expected32BitSize: 44, expected64BitSize: 64);
        RequireSize<CryptProviderCertificate>(is64Bit, expected32BitSize: 60, expected64BitSize: 88);
        RequireSize<CertificateContext>(is64Bit, expected32BitSize: 20, expected64BitSize: 40);
        RequireSize<CertificateChainContext>(is64Bit, expected32BitSize: 56, expected64BitSize: 72);
        RequireSize<CertificateSimpleChain>(is64Bit, expected32BitSize: 32, expected64BitSize: 40);
        RequireSize<CertificateChainElement>(is64Bit, expected32BitSize: 32, expected64BitSize: 56);
    }

    private static void RequireSize<T>(
        bool is64Bit,
        int expected32BitSize,
        int expected64BitSize) where T : struct {
        int expectedSize = is64Bit ? expected64BitSize : expected32BitSize;
        int actualSize = Marshal.SizeOf<T>();
        if (actualSize != expectedSize) {
            throw new PlatformNotSupportedException(
                $"Native structure {typeof(T).Name} has size {actualSize}; expected {expectedSize}.");
        }
    }
}
