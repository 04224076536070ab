/*
 * Carries the tenant and role flags for the accounting expense list, granting read access only
 * when all three hold and write access only when there is also a complete actor session for the
 * same tenant.
 */
using ProgressBoard.Application.DailyReports;

namespace ProgressBoard.Views.Project;

public sealed class AccountingExpenseListViewModel
{
    public Guid TenantId { get; init; }
    public bool IsTenantAdmin { get; init; }
    public bool HasAccountingCapability { get; init; }
    public bool CanReadAccountingExpenses =>
        TenantId != Guid.Empty && IsTenantAdmin && HasAccountingCapability;
    public ExpenseClaimActorSession? ActorSession { get; init; }
    public bool CanWriteAccountingExpenses =>
        CanReadAccountingExpenses &&
        ActorSession is { IsComplete: true } actor &&
        actor.TenantId == TenantId;
}
