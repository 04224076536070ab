/*
 * Moves one blocked external-order outbox entry back to pending in a single store call, after
 * passing several checks. RequeueAsync validates the request, asks the authorizer, reads a requeue
 * authorization receipt for the exact claim and lease epoch, and checks that receipt against the
 * request and the server clock. It then hashes the request and authority into an intent
 * fingerprint. That fingerprint goes with the store key and must come back unchanged in the store
 * receipt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

/// <summary>Atomic blocked-to-requeue transition without dispatch or side effects.</summary>
public sealed class RequeueExternalOrderOutboxService
{
    private readonly ICapabilityAuthorizer authorizer;
    private readonly IExternalOrderServerClock clock;
    private readonly IExternalOrderRequeueAuthorizationReader reader;
    private readonly IExternalOrderRequeueStore store;

    public RequeueExternalOrderOutboxService(
        ICapabilityAuthorizer authorizer,
        IExternalOrderServerClock clock,
        IExternalOrderRequeueAuthorizationReader reader,
        IExternalOrderRequeueStore store)
    {
        this.authorizer = authorizer ?? throw new ArgumentNullException(nameof(authorizer));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
        this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Authorizes before authority reads, revalidates exact reconcile/reason evidence, and commits one atomic store transition.</summary>
    public async Task<RequeueExternalOrderOutboxResult> RequeueAsync(
        RequeueExternalOrderOutboxRequest q,
        CancellationToken ct)
    {
        // An already-cancelled token returns before any dependency is called.
        if (ct.IsCancellationRequested)
        {
            return Cancel();
        }

        // The session must be usable and in the same tenant as the scope. Empty GUIDs, a lease
        // epoch of zero or less, and invalid operation or version values are refused with
        // EXT_REQUEUE_REQUEST before authorization runs.
        if (q is null || q.Session is not { IsUsable: true } || !q.Scope.IsComplete ||
            q.Session.Tenant != q.Scope.Tenant || q.OutboxId == Guid.Empty || q.ClaimId == Guid.Empty ||
            q.LeaseEpoch <= 0 || !q.OperationId.IsValid || !q.ExpectedVersion.IsValid ||
            q.Reason != default)
        {
            return Block("REQUEST");
        }

        AuthorizationDecision decision;
        // An exception from the authorizer is reported as unavailable, not denied.
        try { decision = authorizer.Authorize(q.Session, q.Scope, "ExternalOrder.Outbox.Requeue"); }
        catch { return Unavailable("AUTHORITY"); }
        if (!decision.Allowed)
        {
            return Block("DENIED");
        }

        ExternalOrderRequeueAuthorizationReceipt? authority;
        try
        {
            authority = await reader.ReadAsync(
                q.Session.Tenant,
                q.Scope.Project,
                q.OutboxId,
                q.ClaimId,
                q.LeaseEpoch,
                ct);
            // Cancellation that arrives as the read completes still counts as cancelled, since
            // nothing has been written yet.
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) { return Cancel(); }
        catch { return Unavailable("AUTHORITY"); }
        DateTimeOffset now;
        // The clock is read once, and that value is used both for the expiry check and as the time
        // passed to the store.
        try { now = clock.UtcNow; } catch { return Unavailable("CLOCK"); }
        if (!Exact(authority, q, now))
        {
            return Block("AUTHORITY");
        }

        // Property names and their order shape the JSON, so renaming or reordering them changes
        // the digest, and ReceiptExact would then reject the store's echoed fingerprint. The
        // authority is non-null here because Exact returned true.
        string intent = Hash(new {
            protocol = "nws/external-order-requeue/v1",
            tenant = q.Session.Tenant.Value,
            project = q.Scope.Project.Value,
            actor = q.Session.User.Value,
            outbox = q.OutboxId,
            claim = q.ClaimId,
            epoch = q.LeaseEpoch,
            operation = q.OperationId.Value,
            expected = q.ExpectedVersion.Value,
            reason = q.Reason.ToString(),
            authority = authority!.AuthorityFingerprint
        });
        ExternalOrderRequeueStoreReceipt receipt;
        try
        {
            // Once this call starts, the write may already have happened. For that reason
            // cancellation and any other exception both yield an unknown outcome.
            receipt = await store.RequeueAsync(new ExternalOrderRequeueStoreKey(
                q.Session.Tenant, q.Scope.Project, q.Session.User, q.OutboxId, q.OperationId,
                "ExternalOrder.Outbox.Requeue", intent), q.ClaimId, q.LeaseEpoch,
                q.ExpectedVersion, authority, q.Reason, now, ct);
        }
        catch (OperationCanceledException) { return Unknown(); }
        catch { return Unknown(); }

        // A committed or replayed receipt becomes Ready only if every echoed field matches.
        // Otherwise, as for any unlisted outcome, the result is unknown.
        return receipt.Outcome switch
        {
            ExternalOrderRequeueStoreOutcome.Conflict => new RequeueExternalOrderOutboxConflict("EXT_REQUEUE_CONFLICT"),
            ExternalOrderRequeueStoreOutcome.ValidationFailed => Block("STORE"),
            ExternalOrderRequeueStoreOutcome.Unavailable => Unavailable("STORE"),
            ExternalOrderRequeueStoreOutcome.Committed or ExternalOrderRequeueStoreOutcome.Replayed =>
                ReceiptExact(receipt, q, authority, intent)
                    ? new RequeueExternalOrderOutboxReady(q.OutboxId, receipt.CurrentVersion, receipt.NewRequeueCount)
                    : Unknown(),
            _ => Unknown()
        };
    }

    /// <summary>
    /// The receipt must match the request's tenant, project, outbox, claim and epoch. It must be
    /// issued no later than now and expire after now, at most five minutes after issue. Its
    /// authority version must equal ExpectedVersion. Both fingerprints must be 64 uppercase hex
    /// characters, and the authority fingerprint must equal the one RequeueFingerprint recomputes
    /// from the receipt.
    /// </summary>
    private static bool Exact(ExternalOrderRequeueAuthorizationReceipt? a, RequeueExternalOrderOutboxRequest q, DateTimeOffset now) => a is not null &&
        a.TenantId == q.Session.Tenant && a.ProjectId == q.Scope.Project && a.OutboxId == q.OutboxId &&
        a.ClaimId == q.ClaimId && a.LeaseEpoch == q.LeaseEpoch && Hash64(a.ProviderStatusFingerprint) &&
        a.ReconcileOperationId.IsValid &&
        a.IssuedAtUtc <= now && a.ExpiresAtUtc > now && a.ExpiresAtUtc > a.IssuedAtUtc &&
        a.ExpiresAtUtc - a.IssuedAtUtc <= TimeSpan.FromMinutes(5) && a.AuthorityVersion == q.ExpectedVersion &&
        Hash64(a.AuthorityFingerprint) &&
        Fixed(a.AuthorityFingerprint, ExternalOrderOutboxWorkerService.RequeueFingerprint(a));

    /// <summary>
    /// Requires a RequeueAuthorized-to-Pending move for this claim and epoch, with version and
    /// requeue count each up by one, for example version 7 to 8 and count 2 to 3. The store must
    /// also report exactly one outbox, event and audit row and no mail row.
    /// </summary>
    private static bool ReceiptExact(ExternalOrderRequeueStoreReceipt r, RequeueExternalOrderOutboxRequest q,
        ExternalOrderRequeueAuthorizationReceipt a, string intent) => r.TenantId == q.Session.Tenant &&
        r.ProjectId == q.Scope.Project && r.OutboxId == q.OutboxId && r.TombstonedClaimId == q.ClaimId &&
        r.TombstonedLeaseEpoch == q.LeaseEpoch &&
        r.PreviousState == ExternalOrderOutboxState.RequeueAuthorized &&
        r.CurrentState == ExternalOrderOutboxState.Pending && r.PreviousVersion == q.ExpectedVersion &&
        r.CurrentVersion.Value == q.ExpectedVersion.Value + 1 && r.AppliedOperationId == q.OperationId &&
        Fixed(r.AuthorizationFingerprint, a.AuthorityFingerprint) && r.IntentFingerprint == intent &&
        r.PreviousRequeueCount >= 0 && r.NewRequeueCount == r.PreviousRequeueCount + 1 &&
        r.OutboxRows == 1 && r.EventRows == 1 && r.AuditRows == 1 && r.MailRows == 0;

    /// <summary>
    /// SHA-256 yields 32 bytes, which Convert.ToHexString renders as 64 uppercase hex characters,
    /// the form Hash64 accepts.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    private static bool Hash64(string x) => x is { Length: 64 } && x.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// Lengths are compared first, and then the byte comparison takes the same time wherever the
    /// strings differ.
    /// </summary>
    private static bool Fixed(string a, string b) => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(
        System.Text.Encoding.ASCII.GetBytes(a), System.Text.Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// Codes are built by suffixing, for example Block("DENIED") gives EXT_REQUEUE_DENIED and
    /// Unavailable("STORE") gives EXT_REQUEUE_STORE_UNAVAILABLE.
    /// </summary>
    private static RequeueExternalOrderOutboxBlocked Block(string c) => new("EXT_REQUEUE_" + c);
    private static RequeueExternalOrderOutboxUnavailable Unavailable(string c) => new("EXT_REQUEUE_" + c + "_UNAVAILABLE");
    private static RequeueExternalOrderOutboxCancelled Cancel() => new("EXT_REQUEUE_CANCELLED");
    private static RequeueExternalOrderOutboxOutcomeUnknown Unknown() =>
        new("EXT_REQUEUE_OUTCOME_UNKNOWN");
}
