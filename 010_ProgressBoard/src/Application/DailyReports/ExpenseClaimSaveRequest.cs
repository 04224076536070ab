/*
 * Holds the fields for saving an expense claim, including the expected version and operation id
 * used for concurrency and retries.
 */
namespace ProgressBoard.Application.DailyReports;
/// <summary>
/// The second constructor copies identity fields from a write target, taking UserId from its
/// TargetUserId.
/// </summary>
public sealed record ExpenseClaimSaveRequest(Guid TenantId, Guid ExpenseId, Guid DailyReportId, Guid ProjectId, Guid TaskId, int UserId, long ExpectedVersion, Guid OperationId, string PaymentMethod, decimal Amount, string Purpose, ExpenseClaimStatus Status)
{ public ExpenseClaimSaveRequest(ExpenseClaimWriteTarget target, long expectedVersion, Guid operationId, string paymentMethod, decimal amount, string purpose, ExpenseClaimStatus status) : this(target.TenantId, target.ExpenseId, target.DailyReportId, target.ProjectId, target.TaskId, target.TargetUserId, expectedVersion, operationId, paymentMethod, amount, purpose, status) { } }
