/*
 * Validates caller-supplied candidate paths and classifies a path as a network share by its
 * leading prefix.
 */
namespace Ellavan.AuthenticodeVerification.Interop;

internal static class PathValidator {
    /// <summary>
    /// Throws for null, blank or relative input, including drive-relative forms such as C:file. It
    /// then lets Path.GetFullPath throw on malformed text, and only after that reports whether the
    /// unmodified input is a UNC path.
    /// </summary>
    public static bool ValidateAndIsUnc(string filePath) {
        if (filePath is null) {
            throw new ArgumentNullException(nameof(filePath));
        }
        // Reject ambiguous caller input rather than normalizing it into a
        // potentially different filesystem location.
        if (string.IsNullOrWhiteSpace(filePath) || !IsFullyQualified(filePath)) {
            throw new ArgumentException(
                "The candidate path must be fully qualified and absolute.",
                nameof(filePath));
        }

        // GetFullPath rejects malformed paths; its result is not used.
        Path.GetFullPath(filePath);
        return IsUnc(filePath);
    }

    /// <summary>
    /// Examples: \\server\share\a and \\?\UNC\server\share\a are UNC, while \\?\C:\a, \\.\pipe\x
    /// and C:\a are not. Only the two UNC device prefixes are matched case-insensitively.
    /// </summary>
    public static bool IsUnc(string path) {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith(@"\\.\UNC\", StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        // Any other leading double backslash is a UNC share unless it starts
        // the extended-length or local device namespace.
        return path.StartsWith(@"\\", StringComparison.Ordinal) &&
            !path.StartsWith(@"\\?\", StringComparison.Ordinal) &&
            !path.StartsWith(@"\\.\", StringComparison.Ordinal);
    }

    private static bool IsFullyQualified(string path) => Path.IsPathFullyQualified(path);
}
