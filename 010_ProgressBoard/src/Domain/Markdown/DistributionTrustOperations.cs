/*
 * Defines the data shapes used in trust checks: a revocation content object before its signature
 * is checked, a signing key taken from a verified trust payload, and the outcome of root trust
 * verification. That outcome is built only through its two factories. A successful result carries
 * snapshots and the Verified evidence code, and a failed one carries a failure code with evidence
 * chosen by the caller.
 */
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Domain.Markdown;

/// <summary>Represents a raw revocation `content` object prior to signature verification.</summary>
internal sealed record ParsedRevocationContent(
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset IssuedAtUtc,
    ImmutableArray<string> RevokedKeyIds,
    ImmutableArray<string> RevokedPackageIds,
    string RootKeyId,
    uint TrustRootVersion,
    ulong Version);

/// <summary>Represents a verifying key entry taken from a signature-verified Trust Container payload.</summary>
public sealed record VerifiedTrustedSigningKey(
    string AlgorithmId,
    string KeyId,
    ulong KeyVersion,
    string PublicKeySpkiBase64Url,
    DateTimeOffset? RevokedAtUtc,
    string SpkiHash,
    DateTimeOffset ValidFromUtc,
    DateTimeOffset ValidUntilUtc);

public sealed class RootTrustVerificationResult
{
    /// <summary>
    /// Private so that only the factories set the fields, which keeps Success consistent with which
    /// optional values are present.
    /// </summary>
    private RootTrustVerificationResult(
        bool success,
        VerifiedTrustSnapshots? snapshots,
        PackageFailureCode? failureCode,
        RootTrustEvidenceCode evidenceCode)
    {
        Success = success;
        Snapshots = snapshots;
        FailureCode = failureCode;
        EvidenceCode = evidenceCode;
    }

    public bool Success { get; }
    public VerifiedTrustSnapshots? Snapshots { get; }
    public PackageFailureCode? FailureCode { get; }
    public RootTrustEvidenceCode EvidenceCode { get; }

    internal static RootTrustVerificationResult Succeed(VerifiedTrustSnapshots snapshots)
        => new(true, snapshots, null, RootTrustEvidenceCode.Verified);

    /// <summary>
    /// Snapshots stays null on failure, so callers must check Success before reading them.
    /// </summary>
    internal static RootTrustVerificationResult Fail(PackageFailureCode failureCode, RootTrustEvidenceCode evidenceCode)
        => new(false, null, failureCode, evidenceCode);
}
