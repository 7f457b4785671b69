/*
 * Holds an opened FileStream and closes it on disposal; Dispose is the only member apart from the
 * internal constructor.
 */
namespace Ellavan.AuthenticodeVerification;

/// <summary>
/// Keeps a verified file handle alive until the caller has finished
/// using it for its short, caller-controlled access window.
///
/// Disposing the lease closes that handle. Callers should complete hashing or
/// other file operations inside a bounded using block; they must not convert
/// the lease into an indefinite lock that can starve update replacement or
/// machine shutdown.
/// </summary>
public sealed class VerifiedFileLease : IDisposable {
    private FileStream? stream;

    internal VerifiedFileLease(FileStream stream) {
        this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    public void Dispose() {
        // Interlocked.Exchange sets the field to null and disposes whatever it held, so repeated
        // or racing Dispose calls close the stream at most once.
        Interlocked.Exchange(ref stream, null)?.Dispose();
    }
}
