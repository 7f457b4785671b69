/*
 * Runs one WinVerifyTrust verify call for a file identified by both its resolved path and its open
 * handle, and keeps the resulting provider state open until disposal. The constructor validates
 * structure layouts, takes a reference on the handle, and builds the request in unmanaged memory.
 * It then calls WinVerifyTrust and records Status and StateData for inspection. Dispose sends the
 * matching close action through the same request, frees every allocation in reverse order and
 * releases the handle reference. Any constructor failure runs the same cleanup with close errors
 * suppressed.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Ellavan.AuthenticodeVerification.Interop;

/// <summary>
/// Owns the unmanaged WinTrust data for one already-opened file. The caller's
/// SafeFileHandle remains the authority for file selection. Disposing this
/// operation releases WinTrust's provider state and its reference on the
/// file handle.
/// </summary>
internal sealed class WinTrustOperation : IDisposable {
    private const uint CertStrongSignOidInfoChoice = 2;
    private const uint WinTrustUiNone = 2;
    private const uint WinTrustRevokeNone = 0;
    private const uint WinTrustRevokeWholeChain = 1;
    private const uint WinTrustChoiceFile = 1;
    private const uint WinTrustStateActionVerify = 1;
    private const uint WinTrustStateActionClose = 2;
    private const uint WinTrustRevocationCheckNone = 0x10;
    private const uint WinTrustRevocationCheckChainExcludeRoot = 0x80;
    private const uint WinTrustCacheOnlyUrlRetrieval = 0x1000;
    private const uint WinTrustSignatureVerifySpecific = 1;
    private const uint PrimarySignatureIndex = 0;
    private const uint WinTrustUiContextExecute = 0;
    // Windows strong-signature policy object identifier.
    private const string StrongSignaturePolicyOid = "1.3.6.1.4.1.311.72.1.1";

    /// <summary>
    /// A window value of -1 tells WinVerifyTrust there is no interactive user, so it shows no UI.
    /// </summary>
    private static readonly IntPtr NoInteractiveUserWindow = new(-1);
    private readonly SafeFileHandle fileHandle;
    /// <summary>
    /// Every unmanaged block the request uses; these are freed only in Dispose, because the close
    /// call reads the request again.
    /// </summary>
    private readonly List<IntPtr> allocations = [];
    private bool handleReferenceAdded;
    /// <summary>
    /// Set only after the verify call returns, so Dispose sends the close action only when there is
    /// state to close.
    /// </summary>
    private bool verifyCallReturned;
    private bool disposed;
    private IntPtr trustDataPointer;

    private WinTrustOperation(
        SafeFileHandle fileHandle,
        string finalPath,
        RevocationPolicy policy,
        bool checkRevocation) {
        // The null check sits outside the try because nothing needs releasing yet.
        this.fileHandle = fileHandle ?? throw new ArgumentNullException(nameof(fileHandle));
        try {
            // Layout is validated before any allocation or native call, so a size mismatch fails
            // before any native memory exists.
            NativeLayout.Validate();
            if (fileHandle.IsClosed || fileHandle.IsInvalid) {
                throw new ObjectDisposedException(nameof(fileHandle));
            }
            bool handleAdded = false;
            // DangerousAddRef keeps the handle from being closed while its raw value sits in the
            // request; Dispose pairs it with DangerousRelease.
            fileHandle.DangerousAddRef(ref handleAdded);
            handleReferenceAdded = handleAdded;
            if (!handleReferenceAdded) {
                throw new IOException("The stable candidate handle could not be retained.");
            }
            BuildRequest(finalPath, policy, checkRevocation);
            Guid actionGuid = NativeMethods.WinTrustActionGenericVerifyV2;
            Status = NativeMethods.WinVerifyTrust(
                NoInteractiveUserWindow,
                ref actionGuid,
                trustDataPointer);
            verifyCallReturned = true;
            // WinVerifyTrust writes the state handle back into the unmanaged request, so it is
            // read from there rather than from the managed copy.
            WinTrustData returned = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
            StateData = returned.StateData;
        } catch {
            Dispose(suppressCloseFailure: true);
            throw;
        }
    }

    public int Status { get; }

    public IntPtr StateData { get; }

    public static WinTrustOperation Verify(
        SafeFileHandle fileHandle,
        string finalPath,
        RevocationPolicy policy,
        bool checkRevocation = true) =>
        new(fileHandle, finalPath, policy, checkRevocation);

    public void Dispose() => Dispose(suppressCloseFailure: false);

    /// <summary>
    /// Idempotent: disposed is set first, so a second call returns at once. A close failure is held
    /// until the finally block has freed memory and released the handle, and is then thrown. With
    /// suppressCloseFailure true, a close failure is neither created nor thrown.
    /// </summary>
    public void Dispose(bool suppressCloseFailure) {
        if (disposed) {
            return;
        }
        disposed = true;
        Exception? closeFailure = null;
        try {
            if (verifyCallReturned) {
                WinTrustData data = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
                // The close action reuses the same request with only StateAction changed, so the
                // state handle written by the verify call is passed back.
                data.StateAction = WinTrustStateActionClose;
                Marshal.StructureToPtr(data, trustDataPointer, fDeleteOld: false);
                Guid actionGuid = NativeMethods.WinTrustActionGenericVerifyV2;
                int closeStatus = NativeMethods.WinVerifyTrust(
                    NoInteractiveUserWindow,
                    ref actionGuid,
                    trustDataPointer);
                if (closeStatus != 0 && !suppressCloseFailure) {
                    closeFailure = WinTrustStatusClassifier.CreateUnexpectedException(
                        closeStatus,
                        "WinVerifyTrust state closure failed");
                }
            }
        } catch (Exception) when (suppressCloseFailure) {
            // A close failure must not conceal the verification exception
            // already propagating from the constructor.
        } finally {
            // Blocks are freed newest first, after the close call that still reads them.
            for (int index = allocations.Count - 1; index >= 0; index--) {
                Marshal.FreeHGlobal(allocations[index]);
            }
            allocations.Clear();
            trustDataPointer = IntPtr.Zero;
            if (handleReferenceAdded) {
                fileHandle.DangerousRelease();
                handleReferenceAdded = false;
            }
        }
        if (closeFailure is not null) {
            throw closeFailure;
        }
    }

    private void BuildRequest(
        string finalPath,
        RevocationPolicy policy,
        bool checkRevocation) {
        // Every allocation stays alive until the operation is disposed.
        IntPtr oidPointer = AllocateStringAnsi(StrongSignaturePolicyOid);
        IntPtr cryptoPolicyPointer = AllocateStructure(new CertStrongSignParameters {
            Size = checked((uint)Marshal.SizeOf<CertStrongSignParameters>()),
            InformationChoice = CertStrongSignOidInfoChoice,
            Information = oidPointer,
        });
        IntPtr signatureSettingsPointer = AllocateStructure(new WinTrustSignatureSettings {
            Size = checked((uint)Marshal.SizeOf<WinTrustSignatureSettings>()),
            Index = PrimarySignatureIndex,
            Flags = WinTrustSignatureVerifySpecific,
            CryptoPolicy = cryptoPolicyPointer,
        });

        IntPtr finalPathPointer = AllocateStringUnicode(finalPath);
        IntPtr fileInfoPointer = AllocateStructure(new WinTrustFileInfo {
            Size = checked((uint)Marshal.SizeOf<WinTrustFileInfo>()),
            FilePath = finalPathPointer,
            FileHandle = fileHandle.DangerousGetHandle(),
            KnownSubject = IntPtr.Zero,
        });

        // Revocation checking covers the whole chain except the root; otherwise
        // it is disabled.
        uint providerFlags = checkRevocation
            ? WinTrustRevocationCheckChainExcludeRoot
            : WinTrustRevocationCheckNone;
        if (policy is RevocationPolicy.CacheOnlyStrict or RevocationPolicy.CacheOnlyBestEffort) {
            // These policies must not fetch revocation data over the network,
            // so the provider is restricted to cached URL retrieval.
            providerFlags |= WinTrustCacheOnlyUrlRetrieval;
        }
        // Example: checkRevocation true with CacheOnlyStrict gives ProviderFlags 0x80 | 0x1000 =
        // 0x1080. False with the same policy gives 0x10 | 0x1000 = 0x1010, since the cache-only
        // bit is added whatever checkRevocation is.
        trustDataPointer = AllocateStructure(new WinTrustData {
            Size = checked((uint)Marshal.SizeOf<WinTrustData>()),
            UiChoice = WinTrustUiNone,
            RevocationChecks = checkRevocation ? WinTrustRevokeWholeChain : WinTrustRevokeNone,
            UnionChoice = WinTrustChoiceFile,
            FileInfo = fileInfoPointer,
            StateAction = WinTrustStateActionVerify,
            ProviderFlags = providerFlags,
            UiContext = WinTrustUiContextExecute,
            SignatureSettings = signatureSettingsPointer,
        });
    }

    private IntPtr AllocateStringAnsi(string value) {
        IntPtr pointer = Marshal.StringToHGlobalAnsi(value);
        allocations.Add(pointer);
        return pointer;
    }

    private IntPtr AllocateStringUnicode(string value) {
        IntPtr pointer = Marshal.StringToHGlobalUni(value);
        allocations.Add(pointer);
        return pointer;
    }

    /// <summary>
    /// The pointer is recorded before StructureToPtr runs, so Dispose frees the block even if the
    /// copy throws. fDeleteOld is false because the memory is newly allocated.
    /// </summary>
    private IntPtr AllocateStructure<T>(T value) where T : struct {
        int size = Marshal.SizeOf<T>();
        IntPtr pointer = Marshal.AllocHGlobal(size);
        allocations.Add(pointer);
        Marshal.StructureToPtr(value, pointer, fDeleteOld: false);
        return pointer;
    }
}
