/*
 * Declares the kernel32 and wintrust entry points that the interop classes call. The library names
 * carry no extension, so Windows loads its own DLLs and other systems load the stand-ins of stubs/.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Ellavan.AuthenticodeVerification.Interop;

internal static class NativeMethods {
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode verification action.
    /// </summary>
    public static readonly Guid WinTrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("kernel32", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetFinalPathNameByHandle(
        SafeFileHandle file,
        StringBuilder filePath,
        uint filePathCapacity,
        uint flags);

    [DllImport("wintrust")]
    public static extern int WinVerifyTrust(IntPtr window, ref Guid actionId, IntPtr trustData);

    [DllImport("wintrust")]
    public static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust")]
    public static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData,
        uint signerIndex,
        int counterSigner,
        uint counterSignerIndex);

    [DllImport("wintrust")]
    public static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint certificateIndex);
}
