/*
 * The rules that Verify rests on: path forms, status classes, the key pin's comparison and the
 * lease's disposal.
 */
using System.Runtime.InteropServices;
using Ellavan.AuthenticodeVerification.Cryptography;
using Ellavan.AuthenticodeVerification.Interop;
using Xunit;

namespace Ellavan.AuthenticodeVerification.Tests;

public sealed class RuleTests {
    [Theory]
    [InlineData(@"\\server\share\a", true)]
    [InlineData(@"\\?\UNC\server\share\a", true)]
    [InlineData(@"\\.\unc\server\share\a", true)]
    [InlineData(@"\\?\C:\a", false)]
    [InlineData(@"\\.\pipe\x", false)]
    [InlineData(@"C:\a", false)]
    public void NetworkPathsAreUnc(string path, bool unc) {
        Assert.Equal(unc, PathValidator.IsUnc(path));
    }

    /// <summary>
    /// Each status is checked against both classes. In these cases every revocation-availability
    /// status is also a validation rejection, and status 0 is in neither.
    /// </summary>
    [Theory]
    [InlineData(0x8009_2012u, true, true)]
    [InlineData(0x8009_2013u, true, true)]
    [InlineData(0x800B_010Eu, true, true)]
    [InlineData(0x8009_2010u, false, true)]
    [InlineData(0x8009_2014u, false, false)]
    [InlineData(0x800B_0100u, false, true)]
    [InlineData(0x800B_0114u, false, true)]
    [InlineData(0x800B_0115u, false, false)]
    [InlineData(0x8009_3202u, false, true)]
    [InlineData(0u, false, false)]
    public void StatusesAreClassified(uint status, bool revocationAvailability, bool validationRejection) {
        Assert.Equal(revocationAvailability, WinTrustStatusClassifier.IsRevocationAvailabilityStatus(unchecked((int)status)));
        Assert.Equal(validationRejection, WinTrustStatusClassifier.IsValidationRejection(unchecked((int)status)));
    }

    /// <summary>
    /// Statuses outside both classes become exceptions, and the status picks the exception type.
    /// </summary>
    [Theory]
    [InlineData(14u, typeof(OutOfMemoryException))]
    [InlineData(0x8007_0057u, typeof(InvalidOperationException))]
    [InlineData(0x8000_4005u, typeof(ExternalException))]
    public void UnexpectedStatusesBecomeExceptions(uint status, Type exceptionType) {
        Assert.IsType(exceptionType, WinTrustStatusClassifier.CreateUnexpectedException(unchecked((int)status), "Test"));
    }

    [Fact]
    public void SpkiHashMustMatchAPinOfFullLength() {
        // The hash holds bytes 0 to 31. The full-length clone matches by content even with the
        // 20-byte prefix pin listed too. A 32-byte pin of other bytes fails, and a 20-byte hash
        // fails even against an equal pin.
        byte[] hash = Enumerable.Range(0, 32).Select(value => (byte)value).ToArray();
        Assert.True(ApprovedSigningKeyVerifier.MatchesSpkiHash(hash, [hash[..20], (byte[])hash.Clone()]));
        Assert.False(ApprovedSigningKeyVerifier.MatchesSpkiHash(hash, [new byte[32]]));
        Assert.False(ApprovedSigningKeyVerifier.MatchesSpkiHash(hash[..20], [hash[..20]]));
    }

    [Fact]
    public void LeaseClosesItsStreamOnceWhenDisposedTwice() {
        string path = Path.GetTempFileName();
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        var lease = new VerifiedFileLease(stream);
        lease.Dispose();
        lease.Dispose();
        Assert.False(stream.CanRead);
        File.Delete(path);
    }
}
