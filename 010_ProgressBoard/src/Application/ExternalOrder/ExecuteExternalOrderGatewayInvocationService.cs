/*
 * Runs one external-order gateway invocation as a checked pipeline: it validates the request,
 * authorizes it, loads the invocation authority, records a begin in the store, calls the gateway
 * and then records the completion. After each stage, the code checks that stage's output field by
 * field against the request and the earlier stages. Stored SHA-256 fingerprints of JSON snapshots
 * are recomputed and compared in constant time. Failures before the begin map to Blocked,
 * Unavailable or Cancelled. Apart from a Conflict or Unavailable begin outcome, every failure or
 * mismatch from the begin call onward maps to OutcomeUnknown, because the begin may already be
 * recorded.
 */
namespace ProgressBoard.Application.ExternalOrder;

using ProgressBoard.Core.Session;
using ProgressBoard.Domain.ExternalOrder;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Returned once the store begin call has been attempted and any later step fails or disagrees. The
/// invocation may then be partly or fully carried out, so the caller cannot treat it as not
/// started.
/// </summary>
public sealed record ExecuteExternalOrderGatewayInvocationOutcomeUnknown(
    string Code
)
    : ExecuteExternalOrderGatewayInvocationResult;

public sealed class ExecuteExternalOrderGatewayInvocationService
{
    private readonly ICapabilityAuthorizer auth;
    private readonly IExternalOrderServerClock clock;
    private readonly IExternalOrderGatewayInvocationReader reader;
    private readonly IExternalOrderGatewayExecutionStore store;
    private readonly IExternalOrderTransactionalGateway gateway;

    /// <summary>
    /// Each dependency is null-checked, so a missing one throws at construction instead of at the
    /// first call.
    /// </summary>
    public ExecuteExternalOrderGatewayInvocationService(
        ICapabilityAuthorizer auth,
        IExternalOrderServerClock clock,
        IExternalOrderGatewayInvocationReader reader,
        IExternalOrderGatewayExecutionStore store,
        IExternalOrderTransactionalGateway gateway
    )
    {
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(gateway);

        this.auth = auth;
        this.clock = clock;
        this.reader = reader;
        this.store = store;
        this.gateway = gateway;
    }

    public async Task<ExecuteExternalOrderGatewayInvocationResult> ExecuteAsync(
        ExecuteExternalOrderGatewayInvocationRequest q,
        CancellationToken ct
    )
    {
        // A token that is already cancelled returns before any dependency is called.
        if (ct.IsCancellationRequested)
            return Cancel();

        // Malformed input of any kind gives the same code, "EXT_GATEWAY_EXEC_REQUEST". The
        // session's tenant must equal the scope's tenant, and the ids, operation id and expected
        // version must all be valid.
        if (q is null
            || q.Session is null
            || !q.Session.IsUsable
            || !q.Scope.IsComplete
            || q.Session.Tenant != q.Scope.Tenant
            || q.OutboxId == Guid.Empty
            || q.InvocationId == Guid.Empty
            || !q.OperationId.IsValid
            || !q.ExpectedVersion.IsValid)
        {
            return Block("REQUEST");
        }

        AuthorizationDecision d;
        try
        {
            // If the authorizer throws, the result is Unavailable
            // ("EXT_GATEWAY_EXEC_AUTH_UNAVAILABLE"). If it answers with a denial, the result is
            // Blocked ("EXT_GATEWAY_EXEC_DENIED").
            d = auth.Authorize(
                q.Session,
                q.Scope,
                "ExternalOrder.Gateway.Execute"
            );
        }
        catch
        {
            return Unavailable("AUTH");
        }

        if (!d.Allowed)
            return Block("DENIED");

        ExternalOrderGatewayInvocationAuthority? a;
        try
        {
            a = await reader.ReadAsync(
                q.Session.Tenant,
                q.Scope.Project,
                q.OutboxId,
                q.InvocationId,
                ct
            );

            // This check turns a cancellation that arrives during the read into Cancelled, instead
            // of letting the pipeline continue.
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            return Cancel();
        }
        catch
        {
            return Unavailable("AUTHORITY");
        }

        DateTimeOffset now;
        try
        {
            // A single timestamp serves the expiry check, the begin record and the grant window.
            // BeginExact requires the stored BeganAtUtc to equal this exact value.
            now = clock.UtcNow;
        }
        catch
        {
            return Unavailable("CLOCK");
        }

        if (!AuthorityExact(a, q, now))
            return Block("AUTHORITY");

        // The intent hash binds the actor, ids, execute operation, expected version and authority
        // fingerprint. The store records it, and BeginExact requires the stored IntentFingerprint
        // to match it exactly.
        string intent = Hash(new
        {
            version = "nws/external-order-gateway-execute/v1",
            tenant = q.Session.Tenant.Value,
            project = q.Scope.Project.Value,
            actor = q.Session.User.Value,
            outbox = q.OutboxId,
            invocation = q.InvocationId,
            operation = q.OperationId.Value,
            expected = q.ExpectedVersion.Value,
            authority = a!.AuthorityFingerprint
        });

        ExternalOrderGatewayBeginReceipt begin;
        try
        {
            // From here on, a thrown exception, including cancellation, gives OutcomeUnknown,
            // because the store may have recorded the begin before failing.
            begin = await store.BeginAsync(
                q.Session.Tenant,
                q.Scope.Project,
                q.Session.User,
                q.OutboxId,
                q.InvocationId,
                q.OperationId,
                q.ExpectedVersion,
                intent,
                now,
                ct
            );
        }
        catch
        {
            return Unknown();
        }

        if (begin.Outcome == ExternalOrderGatewayBeginOutcome.Conflict)
        {
            return new ExecuteExternalOrderGatewayInvocationConflict(
                "EXT_GATEWAY_EXEC_CONFLICT"
            );
        }

        if (begin.Outcome == ExternalOrderGatewayBeginOutcome.Unavailable)
            return Unavailable("STORE");

        // Only StartedNow continues to the gateway. Any other outcome, or a receipt that fails
        // verification, gives OutcomeUnknown.
        if (begin.Outcome != ExternalOrderGatewayBeginOutcome.StartedNow
            || !BeginExact(begin, q, a, intent, now))
        {
            return Unknown();
        }

        ExternalOrderGatewaySafeResult result;
        try
        {
            // The grant comes from the verified begin receipt, and the key comes from the
            // authority ledger. BeginExact and GrantExact have already required both to carry the
            // same idempotency key.
            result = await gateway.InvokeAsync(
                begin.Grant!,
                a.Ledger.GatewayIdempotencyKey,
                ct
            );
        }
        catch
        {
            return Unknown();
        }

        DateTimeOffset completed;
        try
        {
            // A second clock read marks completion. GatewayResultExact requires the gateway's
            // observed time to lie between the begin time and this value.
            completed = clock.UtcNow;
        }
        catch
        {
            return Unknown();
        }

        if (!GatewayResultExact(result, a, begin, completed))
            return Unknown();

        ExternalOrderGatewayCompleteReceipt r;
        try
        {
            // The completion is recorded against the begin id that the store issued, together with
            // the verified gateway result.
            r = await store.CompleteAsync(
                q.Session.Tenant,
                q.Scope.Project,
                q.OutboxId,
                q.InvocationId,
                begin.Ledger.BeginId,
                result,
                completed,
                ct
            );
        }
        catch
        {
            return Unknown();
        }

        // The state and version come from the completion ledger, not from the request.
        return CompleteExact(r, q, begin, result)
            ? new ExecuteExternalOrderGatewayInvocationReady(
                q.InvocationId,
                r.Ledger.State,
                r.Ledger.CurrentVersion
            )
            : Unknown();
    }

    /// <summary>
    /// The authority is accepted only if it is in GatewayReady state, matches the request's tenant,
    /// project, outbox, invocation and expected version, and has not yet expired. Its preparation
    /// operation id must differ from this execute operation id. Both fingerprints must also be
    /// 64-character hex strings equal to their recomputed values.
    /// </summary>
    private static bool AuthorityExact(
        ExternalOrderGatewayInvocationAuthority? a,
        ExecuteExternalOrderGatewayInvocationRequest q,
        DateTimeOffset now
    )
    {
        if (a is null)
            return false;

        ExternalOrderGatewayInvocationLedger l = a.Ledger;

        return a.State == ExternalOrderOutboxState.GatewayReady
            && l.InvocationId == q.InvocationId
            && l.TenantId == q.Session.Tenant
            && l.ProjectId == q.Scope.Project
            && l.OutboxId == q.OutboxId
            && l.CurrentVersion == q.ExpectedVersion
            && l.ExpiresAtUtc > now
            && l.PreparationOperationId != q.OperationId
            && Hash64(l.InvocationFingerprint)
            && Fixed(
                l.InvocationFingerprint,
                PrepareExternalOrderGatewayInvocationService
                    .InvocationFingerprint(l)
            )
            && Hash64(a.AuthorityFingerprint)
            && Fixed(
                a.AuthorityFingerprint,
                AuthorityFingerprint(a)
            );
    }

    /// <summary>
    /// Verifies that the begin receipt wrote exactly one begin row, one event row and one audit
    /// row, and no mail row. The version must advance by exactly one: for example, expected 7
    /// requires a current version of 8. The grant must match the begin ledger and the authority.
    /// </summary>
    private static bool BeginExact(
        ExternalOrderGatewayBeginReceipt r,
        ExecuteExternalOrderGatewayInvocationRequest q,
        ExternalOrderGatewayInvocationAuthority a,
        string intent,
        DateTimeOffset now
    )
    {
        ExternalOrderGatewayBeginLedger? b = r.Ledger;

        ExternalOrderSealedDispatchGrantReceipt? g;
        try
        {
            // Reading the grant's receipt is guarded, so that a throwing grant counts as a failed
            // check.
            g = r.Grant?.Receipt;
        }
        catch
        {
            return false;
        }

        return b is not null
            && g is not null
            && r.BeginRows == 1
            && r.EventRows == 1
            && r.AuditRows == 1
            && r.MailRows == 0
            && b.BeginId != Guid.Empty
            && b.TenantId == q.Session.Tenant
            && b.ProjectId == q.Scope.Project
            && b.OutboxId == q.OutboxId
            && b.InvocationId == q.InvocationId
            && b.ExecuteOperationId == q.OperationId
            && b.BeganAtUtc == now
            && b.PreviousVersion == q.ExpectedVersion
            && b.CurrentVersion.Value == q.ExpectedVersion.Value + 1
            && Fixed(b.InvocationFingerprint, a.Ledger.InvocationFingerprint)
            && b.IntentFingerprint == intent
            && g.GrantId == b.GrantId
            && Fixed(g.ReceiptFingerprint, b.GrantFingerprint)
            && Fixed(g.GatewayIdempotencyKey, b.GatewayIdempotencyKey)
            && Hash64(b.BeginFingerprint)
            && Fixed(b.BeginFingerprint, BeginFingerprint(b))
            && GrantExact(g, a.Ledger, now);
    }

    /// <summary>
    /// The grant must carry the same ids, artifact fingerprints and idempotency key as the
    /// authority ledger. It must also be valid now: issued at or before now and expiring after now.
    /// Its expiry cannot outlast the ledger's: with the ledger expiring at 12:00 and now at 11:50,
    /// a grant expiring at 11:55 passes and one expiring at 12:05 fails.
    /// </summary>
    private static bool GrantExact(
        ExternalOrderSealedDispatchGrantReceipt g,
        ExternalOrderGatewayInvocationLedger a,
        DateTimeOffset now
    )
    {
        return g.GrantId != Guid.Empty
            && g.TenantId == a.TenantId
            && g.ProjectId == a.ProjectId
            && g.OutboxId == a.OutboxId
            && g.OrderId == a.OrderId
            && g.NotificationId == a.NotificationId
            && g.InvocationId == a.InvocationId
            && g.AttemptId == a.AttemptId
            && g.EvidenceId == a.EvidenceId
            && Fixed(g.ManifestFingerprint, a.ManifestFingerprint)
            && Fixed(g.ArtifactReceiptFingerprint, a.ArtifactReceiptFingerprint)
            && Fixed(g.ProtectionReceiptFingerprint, a.ProtectionReceiptFingerprint)
            && Fixed(g.ConformanceEvidenceFingerprint, a.ConformanceEvidenceFingerprint)
            && Hash64(g.BodyHash)
            && Hash64(g.RecipientHash)
            && Fixed(g.GatewayIdempotencyKey, a.GatewayIdempotencyKey)
            && g.IssuedAtUtc <= now
            && g.ExpiresAtUtc > now
            && g.ExpiresAtUtc <= a.ExpiresAtUtc
            && Hash64(g.ReceiptFingerprint)
            && Fixed(g.ReceiptFingerprint, GrantFingerprint(g));
    }

    /// <summary>
    /// The gateway result must name this invocation and this begin, and use a defined outcome
    /// value. Its response fingerprint must match one recomputed from its own fields.
    /// </summary>
    private static bool GatewayResultExact(
        ExternalOrderGatewaySafeResult? r,
        ExternalOrderGatewayInvocationAuthority a,
        ExternalOrderGatewayBeginReceipt b,
        DateTimeOffset now
    )
    {
        return r is not null
            && r.InvocationId == a.Ledger.InvocationId
            && r.BeginId == b.Ledger.BeginId
            && Fixed(r.GatewayIdempotencyKey, a.Ledger.GatewayIdempotencyKey)
            && Enum.IsDefined(r.Outcome)
            && Hash64(r.ProviderReferenceHash)
            && r.ObservedAtUtc >= b.Ledger.BeganAtUtc
            && r.ObservedAtUtc <= now
            && Hash64(r.ResponseFingerprint)
            && Fixed(
                r.ResponseFingerprint,
                GatewayResponseFingerprint(r)
            );
    }

    /// <summary>
    /// Checks that the completion wrote one result row, one event row and one audit row, and no
    /// mail. The result must chain on from the begin: begin version 8 requires previous 8 and
    /// current 9. The state must follow from the gateway outcome.
    /// </summary>
    private static bool CompleteExact(
        ExternalOrderGatewayCompleteReceipt r,
        ExecuteExternalOrderGatewayInvocationRequest q,
        ExternalOrderGatewayBeginReceipt b,
        ExternalOrderGatewaySafeResult result
    )
    {
        ExternalOrderGatewayResultLedger? l = r.Ledger;

        // Accepted maps to Submitted and Rejected maps to Failed. Any other outcome value maps to
        // OutcomeUnknown.
        ExternalOrderOutboxState expected =
            result.Outcome == ExternalOrderGatewayOutcome.Accepted
                ? ExternalOrderOutboxState.Submitted
                : result.Outcome == ExternalOrderGatewayOutcome.Rejected
                    ? ExternalOrderOutboxState.Failed
                    : ExternalOrderOutboxState.OutcomeUnknown;

        // Replayed is accepted as well as Committed, so a repeated completion for the same
        // begin passes when every field still matches.
        return (r.Outcome == ExternalOrderGatewayCompleteOutcome.Committed
                || r.Outcome
                == ExternalOrderGatewayCompleteOutcome.Replayed)
            && l is not null
            && r.ResultRows == 1
            && r.EventRows == 1
            && r.AuditRows == 1
            && r.MailRows == 0
            && l.ResultId != Guid.Empty
            && l.TenantId == q.Session.Tenant
            && l.ProjectId == q.Scope.Project
            && l.OutboxId == q.OutboxId
            && l.InvocationId == q.InvocationId
            && l.BeginId == b.Ledger.BeginId
            && Fixed(l.GatewayIdempotencyKey, result.GatewayIdempotencyKey)
            && Fixed(l.GatewayResponseFingerprint, result.ResponseFingerprint)
            && l.GatewayOutcome == result.Outcome.ToString()
            && Fixed(l.ProviderReferenceHash, result.ProviderReferenceHash)
            && l.RecordedAtUtc == result.ObservedAtUtc
            && l.PreviousVersion == b.Ledger.CurrentVersion
            && l.CurrentVersion.Value == l.PreviousVersion.Value + 1
            && l.State == expected
            && Fixed(l.BeginFingerprint, b.Ledger.BeginFingerprint)
            && Hash64(l.ResultFingerprint)
            && Fixed(
                l.ResultFingerprint,
                ResultFingerprint(l)
            );
    }

    /// <summary>
    /// Serializes the whole ledger record, so any change to its properties changes this
    /// fingerprint. Each fingerprint function hashes an object that begins with a fixed version
    /// label. System.Text.Json writes properties in declaration order, so reordering fields changes
    /// every hash.
    /// </summary>
    public static string AuthorityFingerprint(
        ExternalOrderGatewayInvocationAuthority a
    ) => Hash(new
    {
        version = "nws/external-order-gateway-execution-authority/v1",
        ledger = a.Ledger,
        state = a.State.ToString()
    });

    /// <summary>
    /// Calling ToUniversalTime puts timestamps at offset zero. The same instant therefore hashes
    /// the same whatever offset it was stored with.
    /// </summary>
    public static string GrantFingerprint(
        ExternalOrderSealedDispatchGrantReceipt x
    ) => Hash(new
    {
        version = "nws/external-order-sealed-dispatch-grant/v2",
        grant = x.GrantId,
        tenant = x.TenantId.Value,
        project = x.ProjectId.Value,
        outbox = x.OutboxId,
        order = x.OrderId,
        notification = x.NotificationId,
        invocation = x.InvocationId,
        attempt = x.AttemptId,
        evidence = x.EvidenceId,
        manifest = x.ManifestFingerprint,
        artifact = x.ArtifactReceiptFingerprint,
        protection = x.ProtectionReceiptFingerprint,
        conformance = x.ConformanceEvidenceFingerprint,
        body = x.BodyHash,
        recipient = x.RecipientHash,
        idempotency = x.GatewayIdempotencyKey,
        issued = x.IssuedAtUtc.ToUniversalTime(),
        expires = x.ExpiresAtUtc.ToUniversalTime()
    });

    public static string GatewayResponseFingerprint(
        ExternalOrderGatewaySafeResult x
    ) => Hash(new
    {
        version = "nws/external-order-gateway-response/v1",
        invocation = x.InvocationId,
        begin = x.BeginId,
        idempotency = x.GatewayIdempotencyKey,
        outcome = x.Outcome.ToString(),
        provider = x.ProviderReferenceHash,
        observed = x.ObservedAtUtc.ToUniversalTime()
    });

    public static string BeginFingerprint(
        ExternalOrderGatewayBeginLedger x
    ) => Hash(new
    {
        version = "nws/external-order-gateway-begin/v2",
        begin = x.BeginId,
        tenant = x.TenantId.Value,
        project = x.ProjectId.Value,
        outbox = x.OutboxId,
        invocation = x.InvocationId,
        grant = x.GrantId,
        grantFingerprint = x.GrantFingerprint,
        idempotency = x.GatewayIdempotencyKey,
        operation = x.ExecuteOperationId.Value,
        began = x.BeganAtUtc.ToUniversalTime(),
        previous = x.PreviousVersion.Value,
        current = x.CurrentVersion.Value,
        invocationFingerprint = x.InvocationFingerprint,
        intent = x.IntentFingerprint
    });

    public static string ResultFingerprint(
        ExternalOrderGatewayResultLedger x
    ) => Hash(new
    {
        version = "nws/external-order-gateway-result/v2",
        result = x.ResultId,
        tenant = x.TenantId.Value,
        project = x.ProjectId.Value,
        outbox = x.OutboxId,
        invocation = x.InvocationId,
        begin = x.BeginId,
        idempotency = x.GatewayIdempotencyKey,
        response = x.GatewayResponseFingerprint,
        outcome = x.GatewayOutcome,
        provider = x.ProviderReferenceHash,
        recorded = x.RecordedAtUtc.ToUniversalTime(),
        previous = x.PreviousVersion.Value,
        current = x.CurrentVersion.Value,
        state = x.State.ToString(),
        beginFingerprint = x.BeginFingerprint
    });

    /// <summary>
    /// The output is uppercase hex of a SHA-256 digest, always 64 characters, which is exactly the
    /// form Hash64 accepts.
    /// </summary>
    private static string Hash(object x)
        => Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(x))
        );

    /// <summary>
    /// Lowercase hex is rejected, so only strings in the form Hash produces pass.
    /// </summary>
    private static bool Hash64(string x)
        => x is not null
            && x.Length == 64
            && x.All(static c =>
                (c >= '0' && c <= '9')
                || (c >= 'A' && c <= 'F')
            );

    /// <summary>
    /// A null on either side, or a length mismatch, fails before the constant-time byte comparison.
    /// </summary>
    private static bool Fixed(string? a, string b)
        => a is not null
            && b is not null
            && a.Length == b.Length
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(a),
                Encoding.ASCII.GetBytes(b)
            );

    /// <summary>
    /// For example, Block("DENIED") gives "EXT_GATEWAY_EXEC_DENIED", and Unavailable("AUTH") gives
    /// "EXT_GATEWAY_EXEC_AUTH_UNAVAILABLE".
    /// </summary>
    private static ExecuteExternalOrderGatewayInvocationBlocked Block(string c)
        => new("EXT_GATEWAY_EXEC_" + c);

    private static ExecuteExternalOrderGatewayInvocationUnavailable Unavailable(
        string c
    ) => new("EXT_GATEWAY_EXEC_" + c + "_UNAVAILABLE");

    private static ExecuteExternalOrderGatewayInvocationCancelled Cancel()
        => new("EXT_GATEWAY_EXEC_CANCELLED");

    private static ExecuteExternalOrderGatewayInvocationOutcomeUnknown Unknown()
        => new("EXT_GATEWAY_EXEC_OUTCOME_UNKNOWN");
}
