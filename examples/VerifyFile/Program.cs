/*
 * Verifies one file: VerifyFile <path> [policy], where policy names a RevocationPolicy member
 * (OnlineStrict when left out). Prints accepted or rejected; the library's log lines show the
 * stage. Exits 0 when the file is accepted and 1 when it is rejected.
 */
using Ellavan.AuthenticodeVerification;
using Microsoft.Extensions.Logging;
using SelnoLor.AuthenticodeVerifier;

if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: VerifyFile <path> [OnlineStrict|OnlineBestEffort|CacheOnlyStrict|CacheOnlyBestEffort]");
    return 2;
}

RevocationPolicy? policy = args.Length == 2 ? Enum.Parse<RevocationPolicy>(args[1]) : null;
bool accepted;
using (ILoggerFactory loggerFactory = LoggerFactory.Create(builder => builder.AddConsole()))
{
    var verifier = new AuthenticodeVerifier(loggerFactory.CreateLogger<AuthenticodeVerifier>());
    accepted = verifier.Verify(Path.GetFullPath(args[0]), out VerifiedFileLease? lease, policy);
    lease?.Dispose();
}

Console.WriteLine(accepted ? "accepted" : "rejected");
return accepted ? 0 : 1;
