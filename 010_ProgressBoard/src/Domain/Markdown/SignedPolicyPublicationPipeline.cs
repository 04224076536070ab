/*
 * Contracts visible only inside this assembly for issuing approval evidence: readers for committed
 * events, reauthenticated sessions and capability snapshots, a package input loader, a trust floor
 * repository, and issue codes.
 */
namespace ProgressBoard.Domain.Markdown;

internal interface IMarkdownApprovalEvidenceIssuer
{
    ValueTask<ApprovalEvidenceIssueResult> IssueAsync(ApprovalEvidenceIssueRequest request, CancellationToken cancellationToken);
}

internal interface ICommittedApprovalEventReader
{
    /// <summary>
    /// Returns a list for one approval event id, so a caller must handle zero rows or several.
    /// </summary>
    ValueTask<IReadOnlyList<AppendCommittedApprovalEventRow>> ReadAsync(string approvalEventId, CancellationToken cancellationToken);
}

internal interface IActiveReauthenticatedSessionReader
{
    ValueTask<ActiveReauthenticatedSessionSnapshot> ReadAsync(string operationId, CancellationToken cancellationToken);
}

internal interface IVerifiedApprovalCapabilitySnapshotReader
{
    /// <summary>
    /// Takes a committed row and an active session snapshot, the types the two readers above
    /// return.
    /// </summary>
    ValueTask<VerifiedApprovalCapabilitySnapshot> ReadAsync(AppendCommittedApprovalEventRow committedRow, ActiveReauthenticatedSessionSnapshot activeSession, string operationId, CancellationToken cancellationToken);
}

internal interface ITrustedPackageInputLoader
{
    ValueTask<RawPackageInputLoadResult> LoadAsync(PackageInputLoadRequest request, CancellationToken cancellationToken);
}

internal interface ITrustSnapshotFloorRepository
{
    /// <summary>
    /// ReadAsync may yield null, while CompareAndAppendAsync takes one command and returns a
    /// compare result.
    /// </summary>
    ValueTask<PersistedTrustSnapshotFloorReceiptRow?> ReadAsync(string tenantId, PackageTarget target, CancellationToken cancellationToken);

    ValueTask<TrustFloorCompareAppendResult> CompareAndAppendAsync(TrustFloorCompareAppendCommand command, CancellationToken cancellationToken);
}

/// <summary>
/// Issued is value 0, the default, and ten other codes follow it.
/// </summary>
internal enum ApprovalEvidenceIssueCode
{
    Issued, EventUnavailable, AppendNotCommitted, EventVersionMismatch, RequestHashMismatch,
    SessionInvalid, ReauthInvalid, CapabilityDenied, ActorMismatch, SelfApproval, ReceiptExpired
}
