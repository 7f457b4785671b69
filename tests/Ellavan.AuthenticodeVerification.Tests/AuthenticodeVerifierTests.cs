/*
 * One test a job of AuthenticodeVerifier.Verify, run through the wintrust stand-in of stubs/ with
 * files that make-fixtures.sh signs at test time.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using SelnoLor.AuthenticodeVerifier;
using Xunit;

namespace Ellavan.AuthenticodeVerification.Tests;

/// <summary>
/// Signs copies of the library's own DLL and points the wintrust stand-in at the trust store.
/// </summary>
public sealed class SignedFiles : IDisposable {
    /// <summary>
    /// Runs make-fixtures.sh on the library DLL and Folder, then builds tampered.dll. Folder is
    /// already set because property initializers run before the constructor body. A nonzero exit
    /// throws, which fails every test that uses this fixture.
    /// </summary>
    public SignedFiles() {
        var start = new ProcessStartInfo("bash", ["make-fixtures.sh", UnsignedFile, Folder]) {
            WorkingDirectory = AppContext.BaseDirectory,
        };
        using Process process = Process.Start(start)!;
        process.WaitForExit();
        if (process.ExitCode != 0) {
            throw new InvalidOperationException($"make-fixtures.sh exited with {process.ExitCode}.");
        }
        // Inverting every bit of the byte at offset 1024 changes timestamped.dll after signing.
        // The file must be longer than 1024 bytes or the index throws.
        byte[] tampered = File.ReadAllBytes(Path.Combine(Folder, "timestamped.dll"));
        tampered[1024] ^= 0xFF;
        File.WriteAllBytes(Path.Combine(Folder, "tampered.dll"), tampered);
        // The stand-in reads the variable from the native environment, which
        // Environment.SetEnvironmentVariable does not change off Windows.
        setenv("WINTRUST_STUB_STORE", Path.Combine(Folder, "store.pem"), 1);
    }

    /// <summary>
    /// The unsigned input: one test checks it directly, and the script signs copies of it.
    /// </summary>
    public static string UnsignedFile => typeof(AuthenticodeVerifier).Assembly.Location;

    /// <summary>
    /// A new name per fixture instance, with the Guid in N form (32 hex digits, no hyphens), so
    /// separate runs never share files.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "authenticode-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Removes the folder along with everything the script and the constructor wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, recursive: true);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

public sealed class AuthenticodeVerifierTests(SignedFiles files) : IClassFixture<SignedFiles> {
    [Fact]
    public void UnsignedFileIsRejectedByWindowsPolicy() {
        // Reject hands this absolute path to Path.Combine, which then returns it unchanged. So the
        // library's own DLL is checked, not a file in Folder.
        Assert.EndsWith("stage WindowsAuthenticodePolicy with native status 0x800B0100.", Reject(SignedFiles.UnsignedFile));
    }

    /// <summary>
    /// Each broken file stops at the Windows policy stage, and only the native status in the
    /// message tells them apart.
    /// </summary>
    [Theory]
    [InlineData("tampered.dll", "0x80096010")]
    [InlineData("untrusted.dll", "0x800B0109")]
    [InlineData("revoked.dll", "0x80092010")]
    public void BrokenSignatureIsRejectedByWindowsPolicy(string file, string status) {
        Assert.EndsWith($"stage WindowsAuthenticodePolicy with native status {status}.", Reject(file));
    }

    /// <summary>
    /// Strict policies reject nocrl.dll at the policy stage. Best-effort ones let it pass to the
    /// key pin, where it fails as timestamped.dll does.
    /// </summary>
    [Theory]
    [InlineData(RevocationPolicy.OnlineStrict, "stage WindowsAuthenticodePolicy with native status 0x80092013.")]
    [InlineData(RevocationPolicy.CacheOnlyStrict, "stage WindowsAuthenticodePolicy with native status 0x80092013.")]
    [InlineData(RevocationPolicy.OnlineBestEffort, "stage ApprovedSigningKey.")]
    [InlineData(RevocationPolicy.CacheOnlyBestEffort, "stage ApprovedSigningKey.")]
    public void MissingRevocationDataIsRejectedOnlyByStrictPolicies(RevocationPolicy policy, string rejection) {
        Assert.EndsWith(rejection, Reject("nocrl.dll", policy));
    }

    [Fact]
    public void SignatureWithoutTimestampIsRejected() {
        Assert.EndsWith("stage AcceptedTimestamp.", Reject("untimestamped.dll"));
    }

    [Fact]
    public void TimestampedSignatureByAnotherKeyIsRejectedAtThePin() {
        // timestamped.dll gets past the policy and timestamp stages and is stopped only at the key
        // pin.
        Assert.EndsWith("stage ApprovedSigningKey.", Reject("timestamped.dll"));
    }

    [Fact]
    public void InvalidArgumentsThrow() {
        // Null, empty, whitespace and relative paths each throw ArgumentException or a subclass
        // such as ArgumentNullException. The last check uses a real file, so the path is not what
        // throws.
        var verifier = new AuthenticodeVerifier(new RecordingLogger());
        foreach (string? path in new[] { null, "", "  ", "relative/file.dll" }) {
            Assert.ThrowsAny<ArgumentException>(() => verifier.Verify(path!, out _));
        }
        Assert.Throws<ArgumentOutOfRangeException>(() => verifier.Verify(SignedFiles.UnsignedFile, out _, (RevocationPolicy)7));
    }

    /// <summary>
    /// Asserts rejection and a null lease, then returns the last logged message. Callers compare
    /// only its ending, so the wording before the stage can change.
    /// </summary>
    private string Reject(string file, RevocationPolicy? policy = null) {
        var logger = new RecordingLogger();
        bool accepted = new AuthenticodeVerifier(logger).Verify(Path.Combine(files.Folder, file), out VerifiedFileLease? lease, policy);
        Assert.False(accepted);
        Assert.Null(lease);
        return logger.Messages[^1];
    }

    /// <summary>
    /// Keeps each formatted message in order; IsEnabled returns true, so every level is recorded.
    /// </summary>
    private sealed class RecordingLogger : ILogger<AuthenticodeVerifier> {
        public List<string> Messages { get; } = [];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Messages.Add(formatter(state, exception));
    }
}
