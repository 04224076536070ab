
/*
 * Declares expense claim persistence and exact-capability reauthorization. Claims are read singly,
 * listed per user or for accounting within a tenant, and saved with outcomes that include
 * ValidationFailed and AuthorizationDenied besides commit, replay, conflict and unavailability.
 */
namespace ProgressBoard.Application.DailyReports;

/// <summary>
/// Draft is 0, so an unset status is Draft.
/// </summary>
public enum ExpenseClaimStatus
{
    Draft = 0,
    Submitted = 1
}

public enum ExpenseClaimSaveOutcome
{
    Committed = 0,
    Replayed = 1,
    ValidationFailed = 2,
    Conflict = 3,
    Unavailable = 4,
    AuthorizationDenied = 5
}

public interface IExpenseClaimExactCapabilityAuthority
{
    /// <summary>
    /// Returns ValueTask, so an implementation can complete synchronously without allocating a
    /// Task.
    /// </summary>
    ValueTask<ExpenseClaimAuthorizationReceipt> ReauthorizeAsync(
        ExpenseClaimAuthorizationRequest request,
        CancellationToken cancellationToken);
}

public interface IExpenseClaimStore
{
    Task<ExpenseClaimSnapshot> ReadAsync(
        Guid tenantId,
        Guid expenseId,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ExpenseClaimSnapshot>> ListByUserAsync(
        Guid tenantId,
        int userId,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<ExpenseClaimSnapshot>> ListForAccountingAsync(
        Guid tenantId,
        CancellationToken cancellationToken);

    Task<ExpenseClaimSaveResult> SaveAsync(
        ExpenseClaimSaveRequest request,
        CancellationToken cancellationToken);
}
