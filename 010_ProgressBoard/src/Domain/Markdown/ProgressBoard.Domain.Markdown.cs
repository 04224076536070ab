using System;

namespace ProgressBoard.Domain.Markdown;

/// <summary>
/// Positional record whose primary-constructor parameters are re-declared as init properties so
/// each can carry its own summary; with-expressions and value equality still cover every field, so
/// two rows are equal only when all sixteen values match, hashes included. Note that every property
/// is init-only, so a row is never altered after construction; a changed copy made by a
/// with-expression is a distinct row and its hashes are not recomputed by this type.
/// </summary>
internal sealed record AppendCommittedApprovalEventRow(
    string ApprovalEventId,
    ulong ApprovalEventVersion,
    string TenantId,
    string TargetKind,
    string TargetId,
    string ApprovalScopeTargetHash,
    string ApprovalRequestHash,
    string ApprovalReceiptHash,
    string OperationId,
    string RequesterUserId,
    string ApproverUserId,
    DateTimeOffset ApprovedAtUtc,
    DateTimeOffset ReceiptExpiresAtUtc,
    ulong AppendCommitSequence,
    string CommittedEventRowHash,
    string AppendCommitReceiptHash)
{
    ///<summary>
    /// Stable approval event identity that remains constant across status transitions.
    ///</summary>
    public string ApprovalEventId { get; init; } = ApprovalEventId;

    ///<summary>
    /// Exact authenticated store version returned by the approval receipt refusal, or exact target version at positive approval time.
    ///</summary>
    public ulong ApprovalEventVersion { get; init; } = ApprovalEventVersion;

    ///<summary>
    /// Exact tenant bound to this authenticated approval store query.
    ///</summary>
    public string TenantId { get; init; } = TenantId;

    ///<summary>
    /// Exact target kind bound to this authenticated approval store query.
    ///</summary>
    public string TargetKind { get; init; } = TargetKind;

    ///<summary>
    /// Exact target identity bound to this authenticated approval store query.
    ///</summary>
    public string TargetId { get; init; } = TargetId;

    ///<summary>
    /// Lowercase SHA-256 pending, receipt, or positive approval target hash.
    ///</summary>
    public string ApprovalScopeTargetHash { get; init; } = ApprovalScopeTargetHash;

    ///<summary>
    /// Lowercase SHA-256 request identity.
    ///</summary>
    public string ApprovalRequestHash { get; init; } = ApprovalRequestHash;

    ///<summary>
    /// Lowercase SHA-256 receipt identity.
    ///</summary>
    public string ApprovalReceiptHash { get; init; } = ApprovalReceiptHash;

    ///<summary>
    /// Approval operation identifier.
    ///</summary>
    public string OperationId { get; init; } = OperationId;

    ///<summary>
    /// Requester principal identity.
    ///</summary>
    public string RequesterUserId { get; init; } = RequesterUserId;

    ///<summary>
    /// Approver principal identity.
    ///</summary>
    public string ApproverUserId { get; init; } = ApproverUserId;

    ///<summary>
    /// Timestamp when the target was approved.
    ///</summary>
    public DateTimeOffset ApprovedAtUtc { get; init; } = ApprovedAtUtc;

    ///<summary>
    /// Timestamp when the approval receipt expires.
    ///</summary>
    public DateTimeOffset ReceiptExpiresAtUtc { get; init; } = ReceiptExpiresAtUtc;

    ///<summary>
    /// Monotonic append-only sequence for this committed approval row.
    ///</summary>
    public ulong AppendCommitSequence { get; init; } = AppendCommitSequence;

    ///<summary>
    /// Lowercase SHA-256 of the immutable committed event row body.
    ///</summary>
    public string CommittedEventRowHash { get; init; } = CommittedEventRowHash;

    ///<summary>
    /// Lowercase SHA-256 of the immutable atomic append and commit receipt.
    ///</summary>
    public string AppendCommitReceiptHash { get; init; } = AppendCommitReceiptHash;
}

/// <summary>
/// Snapshot of one approver's reauthenticated session within one tenant. Nothing here checks that
/// ReauthenticatedAtUtc precedes SessionExpiresAtUtc or that the strings are non-empty, so any
/// validation of ordering, expiry or tenant match must happen wherever the snapshot is consumed.
/// Equality is by value across all seven fields, so a new reauthentication event yields an unequal
/// snapshot even for the same session hash.
/// </summary>
internal sealed record ActiveReauthenticatedSessionSnapshot(
    string TenantId,
    string ApproverUserId,
    string SessionIdHash,
    string ReauthEventId,
    DateTimeOffset ReauthenticatedAtUtc,
    DateTimeOffset SessionExpiresAtUtc,
    string AuthenticationEvidenceHash)
{
    ///<summary>
    /// Exact tenant bound to this active reauthenticated session.
    ///</summary>
    public string TenantId { get; init; } = TenantId;

    ///<summary>
    /// Exact approver principal bound to this active reauthenticated session.
    ///</summary>
    public string ApproverUserId { get; init; } = ApproverUserId;

    ///<summary>
    /// Session identifier hash.
    ///</summary>
    public string SessionIdHash { get; init; } = SessionIdHash;

    ///<summary>
    /// Independent reauthentication event identifier.
    ///</summary>
    public string ReauthEventId { get; init; } = ReauthEventId;

    ///<summary>
    /// Timestamp when reauthentication completed.
    ///</summary>
    public DateTimeOffset ReauthenticatedAtUtc { get; init; } = ReauthenticatedAtUtc;

    ///<summary>
    /// Timestamp when this session expires.
    ///</summary>
    public DateTimeOffset SessionExpiresAtUtc { get; init; } = SessionExpiresAtUtc;

    ///<summary>
    /// Hash of resolved independent authentication evidence.
    ///</summary>
    public string AuthenticationEvidenceHash { get; init; } = AuthenticationEvidenceHash;
}

/// <summary>
/// Snapshot of a verified approval capability tied to one tenant, one approver and one scope target
/// hash. The record itself enforces no expiry; per the ExpiresAtUtc summary, callers must fail
/// closed once that boundary passes. ApprovalScopeTargetHash shares its name with the committed
/// event row's field, which lets a check compare the two directly; such a comparison is exact and
/// case-sensitive under ordinary string equality.
/// </summary>
internal sealed record VerifiedApprovalCapabilitySnapshot(
    string TenantId,
    string ApproverUserId,
    string CapabilityId,
    string ApprovalScopeTargetHash,
    DateTimeOffset CapturedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string CapabilitySnapshotHash)
{
    ///<summary>
    /// Exact tenant bound to this verified approval capability.
    ///</summary>
    public string TenantId { get; init; } = TenantId;

    ///<summary>
    /// Exact approver principal bound to this verified approval capability.
    ///</summary>
    public string ApproverUserId { get; init; } = ApproverUserId;

    ///<summary>
    /// Capability identifier.
    ///</summary>
    public string CapabilityId { get; init; } = CapabilityId;

    ///<summary>
    /// Immutable approval target scope hash.
    ///</summary>
    public string ApprovalScopeTargetHash { get; init; } = ApprovalScopeTargetHash;

    ///<summary>
    /// Timestamp when capability evidence was captured.
    ///</summary>
    public DateTimeOffset CapturedAtUtc { get; init; } = CapturedAtUtc;

    ///<summary>
    /// Timestamp boundary after which validation must fail closed.
    ///</summary>
    public DateTimeOffset ExpiresAtUtc { get; init; } = ExpiresAtUtc;

    ///<summary>
    /// Hash of non-secret capability claim evidence.
    ///</summary>
    public string CapabilitySnapshotHash { get; init; } = CapabilitySnapshotHash;
}
