/*
 * Defines the records used in an expense claim save: the target to write, the stored claim
 * snapshot and the save outcome, which may carry that snapshot.
 */
namespace ProgressBoard.Application.DailyReports;

public sealed record ExpenseClaimSnapshot(
    Guid TenantId,
    Guid ExpenseId,
    Guid DailyReportId,
    Guid ProjectId,
    Guid TaskId,
    int UserId,
    long Version,
    string PaymentMethod,
    decimal Amount,
    string Purpose,
    ExpenseClaimStatus Status,
    string PayloadHash,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// Snapshot defaults to null, so an outcome can be built without one.
/// </summary>
public sealed record ExpenseClaimSaveResult(
    ExpenseClaimSaveOutcome Outcome,
    ExpenseClaimSnapshot? Snapshot = null);

public sealed record ExpenseClaimWriteTarget(
    Guid TenantId,
    Guid ExpenseId,
    Guid DailyReportId,
    Guid ProjectId,
    Guid TaskId,
    int TargetUserId)
{
    /// <summary>
    /// A TargetUserId of zero or below, or any empty Guid, makes the target incomplete.
    /// </summary>
    public bool IsComplete =>
        TenantId != Guid.Empty &&
        ExpenseId != Guid.Empty &&
        DailyReportId != Guid.Empty &&
        ProjectId != Guid.Empty &&
        TaskId != Guid.Empty &&
        TargetUserId > 0;
}
