using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using ProgressBoard.Application.DailyReports;

namespace ProgressBoard;

/// <summary>
/// The expense write authority of the signed-in session. Every save asks landeria.db again: the
/// request must carry this login's actor session, the session must still be allowed for project
/// management, and the user must be an administrator or hold PM.Expense.Write in the authorization
/// ledger (the rule of Permission). Anything else is a deny receipt.
/// </summary>
public sealed class BrokerExpenseClaimAuthority(ResolvedLogin login) : IExpenseClaimExactCapabilityAuthority
{
    private const string AppId = "brilevio.progressboard";

    /// <summary>The expense editor's actor session, made from the central session; null without one.</summary>
    public ExpenseClaimActorSession? Session() => login.CentralSession is { } central
        ? new(central.TenantId, central.UserId, login.Session.UserId, central.DeviceId, central.SessionGeneration,
            central.DeviceGeneration, AppId, "PM", central.ExpiresAtUtc)
        : null;

    public ValueTask<ExpenseClaimAuthorizationReceipt> ReauthorizeAsync(
        ExpenseClaimAuthorizationRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (request.Session != Session())
            return ValueTask.FromResult(ExpenseClaimAuthorizationReceipt.Deny(request, "SESSION_MISMATCH"));
        var check = login.Authority.Reauthorize(new ReauthorizeRequest(login.Session.Handle, login.Session.UserId, login.Session.Generation, AppId));
        if (!check.Allowed || check.User is null)
            return ValueTask.FromResult(ExpenseClaimAuthorizationReceipt.Deny(request, check.Reason));
        if (check.User.Role != UserRole.Admin
            && !login.Authority.GrantedPermissionCodes(check.User.Id, AppId).Contains(Permission.ExpenseWritePermission))
            return ValueTask.FromResult(ExpenseClaimAuthorizationReceipt.Deny(request, "EXPENSE_WRITE_NOT_GRANTED"));
        return ValueTask.FromResult(ExpenseClaimAuthorizationReceipt.Allow(request, DateTimeOffset.UtcNow));
    }
}
