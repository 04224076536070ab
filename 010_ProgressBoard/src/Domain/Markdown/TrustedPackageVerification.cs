/*
 * Package input limits, a trust verifier over a candidate, approval evidence, trust snapshots and
 * policy, and the failure, target and activation outcome codes.
 */
namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Public consts are copied into compiled callers, so changing a value requires rebuilding them.
/// </summary>
public static class PackageInputLimitsV1
{
    /// <summary>
    /// 256 × 1024 = 262,144 bytes; the approval request and receipt caps are 65,536 bytes.
    /// </summary>
    public const int MaxContentManifestCanonicalBytes = 256 * 1024;
    public const int MaxApprovalRequestCanonicalBytes = 64 * 1024;
    public const int MaxApprovalReceiptCanonicalBytes = 64 * 1024;
    public const int MaxPublishedEnvelopeCanonicalBytes = 256 * 1024;
    public const int MaxPayloadCount = 256;
    public const int MaxSinglePayloadBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864. At 256 payloads of 8,388,608 bytes, the count and size caps
    /// alone would allow 2,147,483,648 bytes, so this total is the tighter bound.
    /// </summary>
    public const ulong MaxTotalPayloadBytes = 64UL * 1024UL * 1024UL;
    /// <summary>
    /// 67,108,864 + 524,288 = 67,633,152, which is 512 KiB over the payload total.
    /// </summary>
    public const ulong MaxPackageBytes = 64UL * 1024UL * 1024UL + 512UL * 1024UL;
    public const int MaxDirectDependencyCount = 64;
    public const int MaxDependencyClosureDepth = 8;
    public const int MaxDependencyClosureNodes = 256;
    public const int MaxCanonicalPathUtf8Bytes = 512;
}

public interface IPackageTrustVerifier
{
    PackageTrustVerificationResult Verify(PackageCandidate candidate,
        VerifiedApprovalReceiptEvidence approvalEvidence, VerifiedTrustSnapshots trustSnapshots,
        PackageAcceptancePolicy policy);
}

/// <summary>
/// Twenty-five codes, with SignatureInvalid at 0.
/// </summary>
public enum PackageFailureCode
{
    SignatureInvalid, HashMismatch, PackageExpired, SchemaInvalid, ContentInvalid, LimitExceeded,
    KeyRevoked, PackageRevoked, ReceiptInvalid, DependencyInvalid, ReplayDetected, SnapshotReplayDetected,
    DowngradeRejected, CompatibilityFailed, ActivationConflict, TrustSnapshotUnavailable,
    RevocationSnapshotStale, LkgUnavailable, OutcomeUnknown, ReconciliationRequired, RingOrTenantDenied,
    PackageInputInvalid, PathInvalid, AttachmentReferenceInvalid, LkgExpired
}

public enum PackageTargetKind { Ring, Tenant }
/// <summary>
/// Success and failure activation outcomes are separate enums.
/// </summary>
public enum PackageActivationSuccessOutcome { Applied, Idempotent }
public enum PackageActivationFailureOutcome { Conflict, OutcomeUnknown, ReconciliationRequired }
