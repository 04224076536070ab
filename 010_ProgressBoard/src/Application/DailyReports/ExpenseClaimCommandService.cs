/*
 * Gates expense-claim saves behind an exact capability check. SaveAsync builds a write target from
 * the save request, and ReauthorizeAsync first checks the session locally and then asks the
 * authority for a receipt. IsExact accepts that receipt only if it matches every session and
 * target field, the operation id and the write capability, within its validity window. The store
 * is called only after that check passes; otherwise an AuthorizationDenied result with no payload
 * comes back. ExpenseClaimAuthorizations holds static defaults, an authority that denies
 * everything and a session provider returning null, which are replaced at startup.
 */
using Guid=System.Guid;

using System;
using System.Threading;
using System.Threading.Tasks;
namespace ProgressBoard.Application.DailyReports
{
    /// <summary>
    /// Construct request from exact actor session + canonical target snapshot. Keep session, target,
    /// capability, and operation identifier together so rotation or target drift is a deny.
    /// </summary>
    public sealed record ExpenseClaimAuthorizationRequest(
        ExpenseClaimActorSession Session,
        ExpenseClaimWriteTarget Target,
        string Capability,
        Guid OperationId);

    /// <summary>Allow receipt must mirror every authority field. Mismatch/expiry/revocation is refused.</summary>
    public sealed record ExpenseClaimAuthorizationReceipt(
        Guid TenantId,
        Guid ActorId,
        int CommonUserId,
        Guid DeviceId,
        long SessionGeneration,
        long DeviceGeneration,
        string AppId,
        string Entitlement,
        string Capability,
        Guid ExpenseId,
        Guid DailyReportId,
        Guid ProjectId,
        Guid TaskId,
        int TargetUserId,
        Guid OperationId,
        bool Allowed,
        bool Revoked,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        string DecisionCode)
    {
        /// <summary>
        /// Copies every authority field from the request's session and target, so a receipt built
        /// this way passes IsExact for that same request while it is unexpired. Its expiry is the
        /// session's expiry, not a separate receipt lifetime.
        /// </summary>
        public static ExpenseClaimAuthorizationReceipt Allow(
            ExpenseClaimAuthorizationRequest request,
            DateTimeOffset issuedAtUtc) =>
            new(
                request.Session.TenantId,
                request.Session.ActorId,
                request.Session.CommonUserId,
                request.Session.DeviceId,
                request.Session.SessionGeneration,
                request.Session.DeviceGeneration,
                request.Session.AppId,
                request.Session.Entitlement,
                request.Capability,
                request.Target.ExpenseId,
                request.Target.DailyReportId,
                request.Target.ProjectId,
                request.Target.TaskId,
                request.Target.TargetUserId,
                request.OperationId,
                true,
                false,
                issuedAtUtc,
                request.Session.ExpiresAtUtc,
                "OK");

        /// <summary>
        /// Reuses Allow so all identity fields still mirror the request, then flips Allowed and
        /// sets the code; Revoked stays false, and IsExact rejects it on Allowed alone.
        /// </summary>
        public static ExpenseClaimAuthorizationReceipt Deny(
            ExpenseClaimAuthorizationRequest request,
            string code) =>
            Allow(request, DateTimeOffset.UtcNow) with { Allowed = false, DecisionCode = code };
    }

    public sealed class ExpenseClaimCommandService
    {
        /// <summary>Expense write fails closed without this exact server-issued capability.</summary>
        public const string WriteCapability = "Expense.Write";
        private readonly IExpenseClaimStore store;
        private readonly IExpenseClaimExactCapabilityAuthority authority;
        private readonly Func<DateTimeOffset> now;

        public ExpenseClaimCommandService(
            IExpenseClaimStore store,
            IExpenseClaimExactCapabilityAuthority authority,
            Func<DateTimeOffset>? clock = null)
        {
            this.store = store;
            this.authority = authority;
            // The injectable clock supplies every time comparison in this class, so tests can pin
            // expiry checks.
            now = clock ?? (() => DateTimeOffset.UtcNow);
        }

        public async Task<bool> ReauthorizeAsync(
            ExpenseClaimActorSession session,
            ExpenseClaimWriteTarget target,
            Guid operationId,
            CancellationToken cancellationToken)
        {
            // Cheap local refusals come before any authority call: a missing or incomplete session
            // or target, an already expired session, a tenant mismatch between session and target,
            // or an empty operation id.
            if (session is null || target is null || !session.IsComplete || !target.IsComplete
                || session.ExpiresAtUtc <= now() || session.TenantId != target.TenantId
                || operationId == Guid.Empty)
            {
                return false;
            }
            var request = new ExpenseClaimAuthorizationRequest(session, target, WriteCapability, operationId);
            // The clock is read again after the await, so the receipt is judged against the time
            // the reply arrived. For example, a session expiring at 10:00:05 passes the check at
            // 10:00:00, but a reply at 10:00:06 fails IsExact. Any exception from the authority,
            // including cancellation, becomes false instead of propagating.
            try { return IsExact(await authority.ReauthorizeAsync(request, cancellationToken), request, now()); }
            catch { return false; }
        }

        public async Task<ExpenseClaimSaveResult> SaveAsync(
            ExpenseClaimActorSession session,
            ExpenseClaimSaveRequest save,
            CancellationToken cancellationToken)
        {
            if (session is null || save is null) return Denied();
            // The target is built only from fields of the save request, so the authority rules on
            // the exact rows being written, not on values supplied separately.
            var target = new ExpenseClaimWriteTarget(save.TenantId, save.ExpenseId, save.DailyReportId,
                save.ProjectId, save.TaskId, save.UserId);
            // The store is reached only after a true result; every refusal path returns the same
            // Denied result.
            if (!await ReauthorizeAsync(session, target, save.OperationId, cancellationToken)) return Denied();
            return await store.SaveAsync(save, cancellationToken);
        }

        /// <summary>
        /// Compares the capability to the WriteCapability constant rather than to
        /// request.Capability. The issued time must not be later than trustedNow, and the expiry is
        /// exclusive: a receipt expiring exactly at trustedNow is refused.
        /// </summary>
        public static bool IsExact(
            ExpenseClaimAuthorizationReceipt? receipt,
            ExpenseClaimAuthorizationRequest request,
            DateTimeOffset trustedNow) =>
            receipt is not null
            && receipt.Allowed && !receipt.Revoked && receipt.DecisionCode == "OK"
            && receipt.IssuedAtUtc <= trustedNow && trustedNow < receipt.ExpiresAtUtc
            && receipt.TenantId == request.Session.TenantId
            && receipt.ActorId == request.Session.ActorId
            && receipt.CommonUserId == request.Session.CommonUserId
            && receipt.DeviceId == request.Session.DeviceId
            && receipt.SessionGeneration == request.Session.SessionGeneration
            && receipt.DeviceGeneration == request.Session.DeviceGeneration
            && receipt.AppId == request.Session.AppId
            && receipt.Entitlement == request.Session.Entitlement
            && receipt.Capability == WriteCapability
            && receipt.ExpenseId == request.Target.ExpenseId
            && receipt.DailyReportId == request.Target.DailyReportId
            && receipt.ProjectId == request.Target.ProjectId
            && receipt.TaskId == request.Target.TaskId
            && receipt.TargetUserId == request.Target.TargetUserId
            && receipt.OperationId == request.OperationId;

        /// <summary>
        /// A null second argument carries no saved data on denial.
        /// </summary>
        private static ExpenseClaimSaveResult Denied() =>
            new(ExpenseClaimSaveOutcome.AuthorizationDenied, null);
    }

    /// <summary>
    /// Deny-all default. Production must install a non-null exact capability authority at startup.
    /// </summary>
    public static class ExpenseClaimAuthorizations
    {
        /// <summary>
        /// Settable and static, so it is shared by every caller in the process; until it is
        /// replaced, all reauthorization ends in denial.
        /// </summary>
        public static IExpenseClaimExactCapabilityAuthority Current { get; set; } = new DenyAll();

        /// <summary>
        /// The signed-in actor session the expense editor writes with, set at startup with Current;
        /// until then there is none and the editor cannot submit.
        /// </summary>
        public static Func<ExpenseClaimActorSession?> CurrentSession { get; set; } = () => null;

        private sealed class DenyAll : IExpenseClaimExactCapabilityAuthority
        {
            public ValueTask<ExpenseClaimAuthorizationReceipt> ReauthorizeAsync(
                ExpenseClaimAuthorizationRequest request,
                CancellationToken cancellationToken) =>
                ValueTask.FromResult(ExpenseClaimAuthorizationReceipt.Deny(request, "EXACT_CAPABILITY_NOT_CONFIGURED"));
        }
    }
}
