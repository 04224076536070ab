/*
 * Decides whether a committed approval event may back a verified receipt by reading the event row,
 * the reauthenticated session for the operation and a capability snapshot, then checking each
 * against the others. IssueAsync runs its checks in a fixed order and returns on the first
 * failure, so the reported code names the earliest failing check. The readers are called in
 * sequence, and the capability reader receives the row and session that have already passed their
 * checks. Evidence is built only after every check passes, from the row, the session's
 * authentication hash and the capability snapshot hash.
 */
namespace ProgressBoard.Domain.Markdown;

// Issues approval receipt evidence from committed approval events, reauthenticated sessions and capability snapshots.
internal sealed class MarkdownApprovalEvidenceIssuer : IMarkdownApprovalEvidenceIssuer
{
    private const string RequiredCapability = "MarkdownPackageApprove";
    private readonly ICommittedApprovalEventReader _eventReader;
    private readonly IActiveReauthenticatedSessionReader _sessionReader;
    private readonly IVerifiedApprovalCapabilitySnapshotReader _capabilityReader;

    internal MarkdownApprovalEvidenceIssuer(
        ICommittedApprovalEventReader eventReader,
        IActiveReauthenticatedSessionReader sessionReader,
        IVerifiedApprovalCapabilitySnapshotReader capabilityReader)
    {
        _eventReader = eventReader ?? throw new ArgumentNullException(nameof(eventReader));
        _sessionReader = sessionReader ?? throw new ArgumentNullException(nameof(sessionReader));
        _capabilityReader = capabilityReader ?? throw new ArgumentNullException(nameof(capabilityReader));
    }

    public async ValueTask<ApprovalEvidenceIssueResult> IssueAsync(ApprovalEvidenceIssueRequest request, CancellationToken cancellationToken)
    {
        // A zero expected version, a request hash that is not 64 uppercase hex characters, or a
        // blank id is rejected before any reader is called.
        if (request is null || string.IsNullOrWhiteSpace(request.ApprovalEventId) || request.ExpectedEventVersion == 0UL || !IsUpperSha256(request.ExpectedApprovalRequestHash) || string.IsNullOrWhiteSpace(request.OperationId))
        {
            return Fail(ApprovalEvidenceIssueCode.EventUnavailable);
        }
        var rows = await _eventReader.ReadAsync(request.ApprovalEventId, cancellationToken).ConfigureAwait(false);
        // Exactly one row must come back; none or several both count as unavailable.
        if (rows is null || rows.Count != 1)
        {
            return Fail(ApprovalEvidenceIssueCode.EventUnavailable);
        }
        var row = rows[0];
        // The stored row and receipt hashes are recomputed from the row's own fields. A sequence
        // of zero, an operation mismatch or either hash mismatch means the append is not taken as
        // committed.
        if (row.AppendCommitSequence == 0UL || row.OperationId != request.OperationId
            || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(row.CommittedEventRowHash, MarkdownApprovalEvidenceCanonicalizer.HashCommittedEventRow(row))
            || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(row.AppendCommitReceiptHash, MarkdownApprovalEvidenceCanonicalizer.HashAppendCommitReceipt(row)))
        {
            return Fail(ApprovalEvidenceIssueCode.AppendNotCommitted);
        }
        if (row.ApprovalEventId != request.ApprovalEventId || row.ApprovalEventVersion != request.ExpectedEventVersion)
        {
            return Fail(ApprovalEvidenceIssueCode.EventVersionMismatch);
        }
        // Ordinal string equality with the expected hash; the row's request and receipt hashes
        // must also be well formed.
        if (row.ApprovalRequestHash != request.ExpectedApprovalRequestHash || !IsUpperSha256(row.ApprovalRequestHash) || !IsUpperSha256(row.ApprovalReceiptHash))
        {
            return Fail(ApprovalEvidenceIssueCode.RequestHashMismatch);
        }
        if (string.IsNullOrWhiteSpace(row.RequesterUserId) || string.IsNullOrWhiteSpace(row.ApproverUserId))
        {
            return Fail(ApprovalEvidenceIssueCode.ActorMismatch);
        }
        // The requester may not approve their own request.
        if (row.RequesterUserId == row.ApproverUserId)
        {
            return Fail(ApprovalEvidenceIssueCode.SelfApproval);
        }
        // Approval must fall strictly before receipt expiry; equal instants fail.
        if (row.ApprovedAtUtc >= row.ReceiptExpiresAtUtc)
        {
            return Fail(ApprovalEvidenceIssueCode.ReceiptExpired);
        }
        // Recomputed from the row's tenant and target. An empty result, from an unknown kind or a
        // blank id, is denied just like a mismatch with the stored scope hash.
        var expectedScopeHash = MarkdownApprovalEvidenceCanonicalizer.HashScopeTarget(row.TenantId, row.TargetKind, row.TargetId);
        if (string.IsNullOrEmpty(expectedScopeHash) || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(row.ApprovalScopeTargetHash, expectedScopeHash))
        {
            return Fail(ApprovalEvidenceIssueCode.CapabilityDenied);
        }
        var session = await _sessionReader.ReadAsync(request.OperationId, cancellationToken).ConfigureAwait(false);
        if (session is null || session.TenantId != row.TenantId || session.ApproverUserId != row.ApproverUserId
            || !IsUpperSha256(session.SessionIdHash))
        {
            return Fail(ApprovalEvidenceIssueCode.SessionInvalid);
        }
        // Reauthentication must happen at or before the approval instant, and the session must
        // expire strictly after it. For an approval at 10:00, a reauth at 10:00 with expiry at
        // 10:01 passes, while an expiry at 10:00 fails.
        if (string.IsNullOrWhiteSpace(session.ReauthEventId) || !IsUpperSha256(session.AuthenticationEvidenceHash)
            || session.ReauthenticatedAtUtc > row.ApprovedAtUtc || session.SessionExpiresAtUtc <= row.ApprovedAtUtc)
        {
            return Fail(ApprovalEvidenceIssueCode.ReauthInvalid);
        }
        var capability = await _capabilityReader.ReadAsync(row, session, request.OperationId, cancellationToken)
            .ConfigureAwait(false);
        // The snapshot must belong to the same tenant and approver as the row.
        if (capability is null || capability.TenantId != row.TenantId || capability.ApproverUserId != row.ApproverUserId)
        {
            return Fail(ApprovalEvidenceIssueCode.ActorMismatch);
        }
        // The capability must cover the same scope hash computed above and be valid at the
        // approval instant, captured no later than it and expiring strictly after it.
        if (capability.CapabilityId != RequiredCapability
            || !MarkdownApprovalEvidenceCanonicalizer.HashEquals(capability.ApprovalScopeTargetHash, expectedScopeHash)
            || !IsUpperSha256(capability.CapabilitySnapshotHash)
            || capability.CapturedAtUtc > row.ApprovedAtUtc
            || capability.ExpiresAtUtc <= row.ApprovedAtUtc)
        {
            return Fail(ApprovalEvidenceIssueCode.CapabilityDenied);
        }

        var evidence = VerifiedApprovalReceiptEvidence.FromValidatedEvent(row, session, capability);
        return new ApprovalEvidenceIssueResult(true, evidence, null, ApprovalEvidenceIssueCode.Issued);
    }

    /// <summary>
    /// Every failure reports ReceiptInvalid as the package code, and the evidence code carries the
    /// detail.
    /// </summary>
    private static ApprovalEvidenceIssueResult Fail(ApprovalEvidenceIssueCode code)
        => new(false, null, PackageFailureCode.ReceiptInvalid, code);

    private static bool IsUpperSha256(string? value)
        => NwsMarkdownCanonicalizer.IsUpperSha256(value);
}

/// <summary>
/// On success the result carries evidence and the Issued code with no package failure code; every
/// failure carries no evidence and ReceiptInvalid.
/// </summary>
internal sealed record ApprovalEvidenceIssueResult(
    bool Success,
    VerifiedApprovalReceiptEvidence? Evidence,
    PackageFailureCode? FailureCode,
    ApprovalEvidenceIssueCode EvidenceCode);

// Contained-consumer package-approval receipt evidence.
public sealed class VerifiedApprovalReceiptEvidence
{
    /// <summary>
    /// Private constructor, so instances come only from FromValidatedEvent.
    /// </summary>
    VerifiedApprovalReceiptEvidence(
        string ApprovalEventId, ulong ApprovalEventVersion, string TenantId, string TargetKind, string TargetId, string ApprovalScopeTargetHash,
        string ApprovalRequestHash, string ApprovalReceiptHash, string ApproverUserId, DateTimeOffset ApprovedAtUtc,
        DateTimeOffset ReceiptExpiresAtUtc, string AuthenticationEvidenceHash, string CapabilitySnapshotHash, string CommittedEventRowHash)
    {
        this.ApprovalEventId = ApprovalEventId;
        this.ApprovalEventVersion = ApprovalEventVersion;
        this.TenantId = TenantId;
        this.TargetKind = TargetKind;
        this.TargetId = TargetId;
        this.ApprovalScopeTargetHash = ApprovalScopeTargetHash;
        this.ApprovalRequestHash = ApprovalRequestHash;
        this.ApprovalReceiptHash = ApprovalReceiptHash;
        this.ApproverUserId = ApproverUserId;
        this.ApprovedAtUtc = ApprovedAtUtc;
        this.ReceiptExpiresAtUtc = ReceiptExpiresAtUtc;
        this.AuthenticationEvidenceHash = AuthenticationEvidenceHash;
        this.CapabilitySnapshotHash = CapabilitySnapshotHash;
        this.CommittedEventRowHash = CommittedEventRowHash;
    }

    public string ApprovalEventId { get; }
    public ulong ApprovalEventVersion { get; }
    public string TenantId { get; }
    public string TargetKind { get; }
    public string TargetId { get; }
    public string ApprovalScopeTargetHash { get; }
    public string ApprovalRequestHash { get; }
    public string ApprovalReceiptHash { get; }
    public string ApproverUserId { get; }
    public DateTimeOffset ApprovedAtUtc { get; }
    public DateTimeOffset ReceiptExpiresAtUtc { get; }
    public string AuthenticationEvidenceHash { get; }
    public string CapabilitySnapshotHash { get; }
    public string CommittedEventRowHash { get; }

    /// <summary>
    /// Copies the values without checking them itself; in IssueAsync it is reached only after every
    /// check has passed. The requester id and operation id are not carried into the evidence.
    /// </summary>
    internal static VerifiedApprovalReceiptEvidence FromValidatedEvent(
        AppendCommittedApprovalEventRow committedRow,
        ActiveReauthenticatedSessionSnapshot activeSession,
        VerifiedApprovalCapabilitySnapshot capabilitySnapshot)
        => new(
            committedRow.ApprovalEventId, committedRow.ApprovalEventVersion, committedRow.TenantId, committedRow.TargetKind,
            committedRow.TargetId, committedRow.ApprovalScopeTargetHash, committedRow.ApprovalRequestHash,
            committedRow.ApprovalReceiptHash, committedRow.ApproverUserId, committedRow.ApprovedAtUtc,
            committedRow.ReceiptExpiresAtUtc, activeSession.AuthenticationEvidenceHash,
            capabilitySnapshot.CapabilitySnapshotHash, committedRow.CommittedEventRowHash);
}
