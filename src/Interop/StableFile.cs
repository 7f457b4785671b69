/*
 * Opens one candidate file read-only, resolves its final path from that same open handle, and
 * keeps both together. While the handle is open, other openers may read the file but not write or
 * delete it. TakeStream hands the stream to a new owner, after which Dispose does nothing.
 */
using System.ComponentModel;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Ellavan.AuthenticodeVerification.Interop;

/// <summary>
/// Owns one normal, shared-readable file handle and its canonical final path.
/// Final-path resolution always uses this handle rather than reopening an
/// arbitrary name.
/// </summary>
internal sealed class StableFile : IDisposable {
    /// <summary>
    /// A buffer size of 1 turns off FileStream's internal buffering.
    /// </summary>
    private const int FileStreamBufferSize = 1;
    /// <summary>
    /// Initial character capacity; longer paths are handled by a second, exactly sized call.
    /// </summary>
    private const int InitialFinalPathCapacity = 512;

    private FileStream? stream;

    private StableFile(FileStream stream, string finalPath) {
        this.stream = stream;
        FinalPath = finalPath;
    }

    public string FinalPath { get; }

    /// <summary>
    /// Resolved paths for network files typically begin with \\?\UNC\, a prefix that IsUnc
    /// recognises.
    /// </summary>
    public bool IsFinalPathUnc => PathValidator.IsUnc(FinalPath);

    public SafeFileHandle Handle =>
        stream?.SafeFileHandle ?? throw new ObjectDisposedException(nameof(StableFile));

    /// <summary>
    /// If path resolution fails, the stream is disposed before the exception is rethrown, so a
    /// failed Open leaves no handle open.
    /// </summary>
    public static StableFile Open(string filePath) {
        var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            FileStreamBufferSize,
            FileOptions.None);
        try {
            string finalPath = ResolveFinalPath(stream);
            return new StableFile(stream, finalPath);
        } catch {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Clearing the field transfers ownership: the caller must dispose the returned stream, and a
    /// second call throws ObjectDisposedException.
    /// </summary>
    public FileStream TakeStream() {
        FileStream? transferred = stream;
        if (transferred is null) {
            throw new ObjectDisposedException(nameof(StableFile));
        }
        stream = null;
        return transferred;
    }

    public void Dispose() {
        stream?.Dispose();
        stream = null;
    }

    private static string ResolveFinalPath(FileStream stream) {
        // The same FileStream owns the open candidate handle through final-path
        // resolution. Do not normalize, case-fold, canonicalize, or reopen a
        // separate string. Preserve Windows' case-preserving canonical output.
        var builder = new StringBuilder(InitialFinalPathCapacity);
        uint length = NativeMethods.GetFinalPathNameByHandle(
            stream.SafeFileHandle,
            builder,
            (uint)builder.Capacity,
            0);
        // A zero return means failure; Win32Exception() builds its message from the last Win32
        // error.
        if (length == 0) {
            throw new Win32Exception();
        }
        // When the buffer is too small, the call returns the size needed including the terminating
        // null. A 600-character path returns 601, and the retry with capacity 601 returns 600.
        if (length >= builder.Capacity) {
            builder = new StringBuilder(checked((int)length));
            length = NativeMethods.GetFinalPathNameByHandle(
                stream.SafeFileHandle,
                builder,
                (uint)builder.Capacity,
                0);
            if (length == 0) {
                throw new Win32Exception();
            }
            // A strictly smaller second length is the normal success case.
            if (length >= builder.Capacity) {
                throw new IOException(
                    "The resolved candidate path changed length unexpectedly.");
            }
        }
        if (length == 0 || builder.Length == 0) {
            throw new IOException("Windows returned an empty resolved candidate path.");
        }
        return builder.ToString();
    }
}
