/*
 * Decides whether an executable at a local path is acceptably signed, and returns a lease on the
 * opened file only when it is accepted. Verify rejects a UNC path both as supplied and after
 * opening, then EvaluateStableFile runs a Windows trust check on the open handle. A zero status
 * leads to EvaluateSuccessfulOperation, which requires an accepted timestamp and a pinned signing
 * key. Under a best-effort policy, a failure limited to revocation availability triggers a second
 * pass with revocation checking disabled, and success on that pass is marked degraded. Unexpected
 * native statuses throw instead of returning false, and each rejection is logged with its stage.
 */
using Microsoft.Extensions.Logging;
using Ellavan.AuthenticodeVerification;
using Ellavan.AuthenticodeVerification.Cryptography;
using Ellavan.AuthenticodeVerification.Interop;
using System.Security.Cryptography.X509Certificates;

namespace SelnoLor.AuthenticodeVerifier;

/// <summary>
/// Orchestrates Authenticode verification and exposes a SelnoLor-specific trust API.
/// </summary>
public sealed class AuthenticodeVerifier
{
    /// <summary>
    /// Both rejection messages share event 1002, so a filter on that ID sees native and non-native
    /// rejections alike.
    /// </summary>
    private static readonly EventId VerificationStartedEvent = new(1000, "VerificationStarted");
    private static readonly EventId VerificationSucceededEvent = new(1001, "VerificationSucceeded");
    private static readonly EventId VerificationRejectedEvent = new(1002, "VerificationRejected");
    private static readonly EventId VerificationSucceededWithUnknownRevocationEvent = new(1003, "VerificationSucceededWithUnknownRevocation");

    private static readonly Action<ILogger, RevocationPolicy, Exception?> LogVerificationStarted =
        LoggerMessage.Define<RevocationPolicy>(LogLevel.Debug, VerificationStartedEvent, "Authenticode verification started with revocation policy {RevocationPolicy}.");

    private static readonly Action<ILogger, RevocationPolicy, string, Exception?> LogVerificationRejected =
        LoggerMessage.Define<RevocationPolicy, string>(LogLevel.Information, VerificationRejectedEvent, "Authenticode verification rejected the candidate under policy {RevocationPolicy} at stage {RejectionStage}.");

    private static readonly Action<ILogger, RevocationPolicy, string, string, Exception?> LogNativeVerificationRejected =
        LoggerMessage.Define<RevocationPolicy, string, string>(LogLevel.Information, VerificationRejectedEvent, "Authenticode verification rejected the candidate under policy {RevocationPolicy} at stage {RejectionStage} with native status {NativeStatus}.");

    private static readonly Action<ILogger, RevocationPolicy, Exception?> LogVerificationSucceeded =
        LoggerMessage.Define<RevocationPolicy>(LogLevel.Information, VerificationSucceededEvent, "Authenticode verification succeeded under revocation policy {RevocationPolicy}.");

    /// <summary>
    /// Degraded acceptances log at Warning, which separates them from full successes logged at
    /// Information.
    /// </summary>
    private static readonly Action<ILogger, RevocationPolicy, Exception?> LogVerificationSucceededWithUnknownRevocation =
        LoggerMessage.Define<RevocationPolicy>(LogLevel.Warning, VerificationSucceededWithUnknownRevocationEvent, "Authenticode verification succeeded under best-effort policy {RevocationPolicy}, but revocation status was not established.");

    private readonly ILogger<AuthenticodeVerifier> logger;

    /// <summary>
    /// Creates a new verifier.
    /// </summary>
    public AuthenticodeVerifier(ILogger<AuthenticodeVerifier> logger)
    {
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Validates the executable's signed tree and chain, applies the requested revocation behavior, and accepts only SelnoLor's approved signing key.
    /// </summary>
    public bool Verify(
        string filePath,
        out VerifiedFileLease? verificationLease,
        RevocationPolicy? revocationPolicy = null)
    {
        // Set first, so every false return and every exception leaves the out value null.
        verificationLease = null;
        // A null policy means OnlineStrict; an undefined cast value such as (RevocationPolicy)7
        // throws instead of reaching any branch.
        RevocationPolicy effectivePolicy = revocationPolicy ?? RevocationPolicy.OnlineStrict;
        if (!Enum.IsDefined(typeof(RevocationPolicy), effectivePolicy))
        {
            throw new ArgumentOutOfRangeException(nameof(revocationPolicy));
        }

        // The supplied path is checked before the file is opened, and the start is logged only
        // after ValidateAndIsUnc returns.
        bool initialPathIsUnc = PathValidator.ValidateAndIsUnc(filePath);
        LogVerificationStarted(this.logger, effectivePolicy, null);
        if (initialPathIsUnc)
        {
            LogVerificationRejected(this.logger, effectivePolicy, "SuppliedUncPath", null);
            return false;
        }

        using StableFile stableFile = StableFile.Open(filePath);
        // Checked again on the final path of the opened file, since a supplied local path can
        // resolve to a network location.
        if (stableFile.IsFinalPathUnc)
        {
            LogVerificationRejected(this.logger, effectivePolicy, "ResolvedUncPath", null);
            return false;
        }

        // Every trust pass reads the same open handle, so the file judged is the one the lease
        // will hold.
        VerificationDecision decision = EvaluateStableFile(stableFile, effectivePolicy);
        if (!decision.Accepted)
        {
            // Only trust-API rejections carry a native status; stages such as ApprovedSigningKey
            // are logged without one.
            if (decision.NativeStatus is int nativeStatus)
            {
                LogNativeVerificationRejected(this.logger, effectivePolicy, decision.Stage, WinTrustStatusClassifier.Format(nativeStatus), null);
            }
            else
            {
                LogVerificationRejected(this.logger, effectivePolicy, decision.Stage, null);
            }

            return false;
        }

        // The stream moves from stableFile into the lease, which the caller receives and must
        // dispose.
        var lease = new VerifiedFileLease(stableFile.TakeStream());
        try
        {
            if (decision.Degraded)
            {
                LogVerificationSucceededWithUnknownRevocation(this.logger, effectivePolicy, null);
            }
            else
            {
                LogVerificationSucceeded(this.logger, effectivePolicy, null);
            }

            verificationLease = lease;
            return true;
        }
        catch
        {
            // If logging throws, the lease is disposed before rethrowing, so its stream is not
            // left open and the out value stays null.
            lease.Dispose();
            throw;
        }
    }

    private static VerificationDecision EvaluateStableFile(StableFile stableFile, RevocationPolicy effectivePolicy)
    {
        WinTrustOperation? operation = null;
        Exception? finalizationException = null;

        try
        {
            operation = WinTrustOperation.Verify(
                stableFile.Handle,
                stableFile.FinalPath,
                effectivePolicy,
                checkRevocation: true);

            // Zero means Windows accepted the signature, which is necessary but not enough: the
            // timestamp and key pin are still checked.
            if (operation.Status == 0)
            {
                return EvaluateSuccessfulOperation(operation, degraded: false);
            }

            // Statuses outside the validation-rejection set throw, so the caller can tell a file
            // that failed from a check that could not run.
            if (!WinTrustStatusClassifier.IsValidationRejection(operation.Status))
            {
                throw WinTrustStatusClassifier.CreateUnexpectedException(operation.Status, "WinVerifyTrust failed");
            }

            // All three conditions must hold. For example, an OnlineBestEffort run whose only
            // failure is unavailable revocation data gets a confirmation pass, while the same
            // status under OnlineStrict is rejected below.
            if (IsBestEffort(effectivePolicy) &&
                WinTrustStatusClassifier.IsRevocationAvailabilityStatus(operation.Status) &&
                ProviderStateInspector.IsRevocationAvailabilityOnly(operation))
            {
                return EvaluateBestEffortConfirmation(stableFile, effectivePolicy);
            }

            return VerificationDecision.Rejected("WindowsAuthenticodePolicy", operation.Status);
        }
        catch (Exception exception)
        {
            // The exception is recorded so that disposal in finally suppresses its own errors and
            // the original exception surfaces; on normal returns, disposal errors still propagate.
            finalizationException = exception;
            throw;
        }
        finally
        {
            operation?.Dispose(suppressCloseFailure: finalizationException is not null);
        }
    }

    private static VerificationDecision EvaluateBestEffortConfirmation(StableFile stableFile, RevocationPolicy effectivePolicy)
    {
        WinTrustOperation? confirmation = null;
        Exception? finalizationException = null;

        try
        {
            // The confirmation pass disables revocation checking, so acceptance now needs status zero
            // and any validation rejection is final.
            confirmation = WinTrustOperation.Verify(
                stableFile.Handle,
                stableFile.FinalPath,
                effectivePolicy,
                checkRevocation: false);

            if (confirmation.Status != 0)
            {
                if (!WinTrustStatusClassifier.IsValidationRejection(confirmation.Status))
                {
                    throw WinTrustStatusClassifier.CreateUnexpectedException(
                        confirmation.Status,
                        "The best-effort WinVerifyTrust confirmation pass failed");
                }

                return VerificationDecision.Rejected("BestEffortConfirmationPolicy", confirmation.Status);
            }

            return EvaluateSuccessfulOperation(confirmation, degraded: true);
        }
        catch (Exception exception)
        {
            finalizationException = exception;
            throw;
        }
        finally
        {
            confirmation?.Dispose(suppressCloseFailure: finalizationException is not null);
        }
    }

    private static VerificationDecision EvaluateSuccessfulOperation(WinTrustOperation operation, bool degraded)
    {
        // False means no signer with an accepted timestamp was found. True must come with a copied
        // certificate, so a null one is treated as an inconsistent state and throws.
        if (!ProviderStateInspector.TryCopySignerCertificateWithAcceptedTimestamp(operation, out X509Certificate2? signerCertificate))
        {
            return VerificationDecision.Rejected("AcceptedTimestamp");
        }

        if (signerCertificate is null)
        {
            throw new InvalidOperationException("Provider-state inspection succeeded without copying a signer certificate.");
        }

        // The copied certificate is disposed here; the native operation it came from is disposed
        // in the caller's finally block.
        using (signerCertificate)
        {
            if (!ApprovedSigningKeyVerifier.IsApproved(signerCertificate))
            {
                return VerificationDecision.Rejected("ApprovedSigningKey");
            }
        }

        return VerificationDecision.Success(degraded);
    }

    /// <summary>
    /// Decides whether a revocation-availability failure may lead to a confirmation pass.
    /// </summary>
    private static bool IsBestEffort(RevocationPolicy policy) =>
        policy is RevocationPolicy.OnlineBestEffort or RevocationPolicy.CacheOnlyBestEffort;

    /// <summary>
    /// Success carries an empty stage and no status, and Rejected is never degraded, so Degraded
    /// matters only when Accepted is true.
    /// </summary>
    private readonly struct VerificationDecision
    {
        private VerificationDecision(bool accepted, bool degraded, string stage, int? nativeStatus)
        {
            Accepted = accepted;
            Degraded = degraded;
            Stage = stage;
            NativeStatus = nativeStatus;
        }

        public bool Accepted { get; }

        public bool Degraded { get; }

        public string Stage { get; }

        public int? NativeStatus { get; }

        public static VerificationDecision Success(bool degraded) =>
            new(accepted: true, degraded, stage: string.Empty, nativeStatus: null);

        public static VerificationDecision Rejected(string stage, int? nativeStatus = null) =>
            new(accepted: false, degraded: false, stage, nativeStatus);
    }
}
