/*
 * Authorizes dispatch of one claimed external-order outbox entry. It checks the request's shape
 * and the caller's capability, then loads the server-side authority bundle and checks each part of
 * it against the request and against the other parts. It then asks the store to record an
 * authorization that expires at the earliest of several deadlines, and checks the store's receipt
 * field by field. Fingerprints are uppercase hex SHA-256 digests of JSON-serialized anonymous
 * objects, compared in fixed time. Once the store call has started, every failure becomes
 * OutcomeUnknown rather than Cancelled, because the write may already have committed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed record AuthorizeExternalOrderDispatchCancelled(string Code) : AuthorizeExternalOrderDispatchResult;

/// <summary>
/// Returned when the store call throws, reports an unrecognized outcome, or returns a Committed or
/// Replayed receipt that fails ReceiptExact.
/// </summary>
public sealed record AuthorizeExternalOrderDispatchOutcomeUnknown(string Code) : AuthorizeExternalOrderDispatchResult;

// Server-only intent. Client version/operation values are CAS/idempotency inputs, never authority.
public sealed class AuthorizeExternalOrderDispatchService
{
    /// <summary>
    /// Each dependency is required, so a null argument throws here instead of failing partway
    /// through an authorization.
    /// </summary>
    public AuthorizeExternalOrderDispatchService(ICapabilityAuthorizer auth,
        IExternalOrderServerClock clock, IExternalOrderDispatchAuthorityReader reader,
        IExternalOrderDispatchStore store)
    {
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(store);
        this.auth = auth;
        this.clock = clock;
        this.reader = reader;
        this.store = store;
    }

    /// <summary>
    /// The steps run in a fixed order: request shape, capability, authority read, clock, authority
    /// checks, then the store write. Every step before the store call can end early without side
    /// effects.
    /// </summary>
    public async Task<AuthorizeExternalOrderDispatchResult> AuthorizeAsync(
        AuthorizeExternalOrderDispatchRequest q, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) { return Cancel(); }
        // A null request fails the property pattern and is blocked. So are a session whose tenant
        // differs from the scope's tenant, empty outbox or claim ids, and a lease epoch of zero or
        // less.
        if (q is not { Session.IsUsable: true } || !q.Scope.IsComplete ||
            q.Session.Tenant != q.Scope.Tenant || q.OutboxId == Guid.Empty || q.ClaimId == Guid.Empty ||
            q.LeaseEpoch <= 0 || !q.OperationId.IsValid || !q.ExpectedVersion.IsValid)
        { return Block("REQUEST"); }
        AuthorizationDecision d;
        // An exception from the authorizer is reported as unavailable rather than denied, so
        // infrastructure faults are kept apart from real refusals.
        try { d = auth.Authorize(q.Session, q.Scope, Cap); }
        catch { return Unavailable("AUTH"); }
        if (!d.Allowed) { return Block("DENIED"); }
        ExternalOrderDispatchAuthority a;
        // The explicit cancellation check after the read turns a late cancellation into Cancelled
        // before the clock is read or anything is written.
        try { a = await reader.ReadAsync(q.Session.Tenant, q.Scope.Project, q.OutboxId, ct); ct.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException) { return Cancel(); } catch { return Unavailable("AUTHORITY"); }
        // The clock is read once, and this single value is used for the expiry checks, sent to the
        // store, and required back as AuthorizedAtUtc in ReceiptExact.
        DateTimeOffset now; try { now = clock.UtcNow; } catch { return Unavailable("CLOCK"); }
        if (!AuthorityExact(a, q, now)) { return Block("AUTHORITY"); }
        // The expiry is the earliest of the lease, artifact and protection expiries and now plus
        // two minutes. For example, with now 10:00, lease 10:01, artifact 10:30 and protection
        // 10:05, the result is 10:01. If all three fall after 10:02, it is 10:02.
        DateTimeOffset expires = new[] { a.Claim.LeaseExpiresAtUtc, a.Artifact.ExpiresAtUtc, a.Protection.ExpiresAtUtc, now + AuthorizationLifetime }.Min();
        // The intent hash binds tenant, project, user, outbox, claim, epoch, operation, expected
        // version, authority fingerprint and expiry. Changing any one of them, or the property
        // order, changes the serialized bytes and so the hash.
        string intent = H(new { Contract = DispatchIntentContractName, Tenant = q.Session.Tenant.Value, Project = q.Scope.Project.Value,
            User = q.Session.User.Value, q.OutboxId, q.ClaimId, q.LeaseEpoch, OperationId = q.OperationId.Value, ExpectedVersion = q.ExpectedVersion.Value,
            a.AuthorityFingerprint, ExpiresAtUtc = expires.ToUniversalTime() });
        ExternalOrderDispatchStoreReceipt r;
        try {
            // From here on, exceptions of any kind, cancellation included, map to OutcomeUnknown,
            // since the store may have committed before failing.
            r = await store.AuthorizeAsync(new(q.Session.Tenant, q.Scope.Project, q.Session.User, q.OutboxId,
                q.OperationId, intent), a, q.ExpectedVersion, now, expires, ct);
        } catch (OperationCanceledException) { return Unknown(); } catch { return Unknown(); }
        // Committed and Replayed are handled the same way. Both count only if the returned receipt
        // matches this request exactly; otherwise the outcome is unknown.
        return r.Outcome switch
        {
            ExternalOrderDispatchStoreOutcome.Conflict => new AuthorizeExternalOrderDispatchConflict("EXT_DISPATCH_CONFLICT"),
            ExternalOrderDispatchStoreOutcome.ValidationFailed => Block("STORE"),
            ExternalOrderDispatchStoreOutcome.Unavailable => Unavailable("STORE"),
            ExternalOrderDispatchStoreOutcome.Committed or ExternalOrderDispatchStoreOutcome.Replayed => ReceiptExact(r, q, a, intent, now, expires) ? new AuthorizeExternalOrderDispatchReady(q.OutboxId, r.Authorization.CurrentVersion, r.Authorization.ExpiresAtUtc) : Unknown(),
            _ => Unknown()
        };
    }

    /// <summary>
    /// Prior operation ids are sorted ordinally before hashing, so the fingerprint does not depend
    /// on the order in which the reader returned them.
    /// </summary>
    public static string Fingerprint(ExternalOrderDispatchAuthority a) => H(new {
        Contract = ContractName, a.Entry, a.Claim, a.Artifact, a.Protection, a.Conformance, PriorOperationIds = a.PriorOperationIds
        .Select(static x => x.Value).Order(StringComparer.Ordinal) });

    /// <summary>
    /// Requires the entry and claim to be in the Claimed state and bound to the requested tenant,
    /// project, outbox, claim, epoch and version. The artifact and protection must match the
    /// entry's hashes and versions, and the conformance record must match the protection. The prior
    /// operation ids must be at least four, distinct and valid, must include each upstream
    /// operation, and must exclude the current one, so a reused operation id is blocked. Both
    /// stored fingerprints must also recompute exactly.
    /// </summary>
    private static bool AuthorityExact(ExternalOrderDispatchAuthority a, AuthorizeExternalOrderDispatchRequest q, DateTimeOffset now) =>
        a is not null && a.Entry.TenantId == q.Session.Tenant && a.Entry.ProjectId == q.Scope.Project &&
        a.Entry.OutboxId == q.OutboxId && a.Entry.State == ExternalOrderOutboxState.Claimed &&
        a.Claim.TenantId == q.Session.Tenant && a.Claim.ProjectId == q.Scope.Project && a.Claim.OutboxId == q.OutboxId &&
        a.Claim.ClaimId == q.ClaimId && a.Claim.LeaseEpoch == q.LeaseEpoch && a.Claim.OutboxVersion == q.ExpectedVersion &&
        a.Claim.State == ExternalOrderOutboxState.Claimed && a.Claim.LeaseExpiresAtUtc > now &&
        Hash64(a.Claim.AuthorityFingerprint) && Fixed(a.Claim.AuthorityFingerprint, ExternalOrderOutboxWorkerService.ClaimFingerprint(a.Claim)) &&
        a.Artifact.TenantId == a.Entry.TenantId && a.Artifact.ProjectId == a.Entry.ProjectId &&
        a.Artifact.EvidenceId == a.Entry.EvidenceId && Fixed(a.Artifact.ManifestFingerprint, a.Entry.ManifestFingerprint) &&
        Fixed(a.Artifact.BodyHash, a.Entry.BodyHash) && Fixed(a.Artifact.RecipientHash, a.Entry.RecipientHash) &&
        Fixed(a.Artifact.ReceiptFingerprint, a.Entry.ArtifactReceiptFingerprint) && a.Artifact.KeyVersion == a.Entry.KeyVersion &&
        a.Artifact.ProtectionPolicyVersion == a.Entry.PolicyVersion && a.Artifact.ExpiresAtUtc > now &&
        Hash64(a.Artifact.ReceiptFingerprint) && Fixed(a.Artifact.ReceiptFingerprint, ArtifactFingerprint(a.Artifact)) &&
        ExternalOrderPreviewProtectionAuthority.IsValid(a.Protection, q.Session, q.Scope, now) &&
        Fixed(a.Protection.ReceiptFingerprint, a.Entry.ProtectionReceiptFingerprint) &&
        a.Protection.KeyVersion == a.Entry.KeyVersion && a.Protection.PolicyVersion == a.Entry.PolicyVersion &&
        a.Conformance.SchemaVersion == ConformanceSchemaVersion &&
        a.Conformance.TenantId == q.Session.Tenant && a.Conformance.ProjectId == q.Scope.Project && a.Conformance.Scope == q.Scope &&
        a.Conformance.OperationId == a.Protection.ConformanceOperationId && a.Conformance.ProtectionVersion == a.Protection.ProtectionVersion &&
        a.Conformance.KeyVersion == a.Protection.KeyVersion && a.Conformance.PolicyVersion == a.Protection.PolicyVersion &&
        Fixed(a.Conformance.EvidenceFingerprint, a.Protection.EvidenceFingerprint) && a.Conformance.SurfaceCount == 5 &&
        a.Conformance.NonceCount > 1 && a.PriorOperationIds.Count >= 4 && a.PriorOperationIds.All(o => o.IsValid) &&
        a.PriorOperationIds.Distinct().Count() == a.PriorOperationIds.Count && a.PriorOperationIds.Contains(a.Entry.OperationId) &&
        a.PriorOperationIds.Contains(a.Claim.ClaimOperationId) && a.PriorOperationIds.Contains(a.Artifact.OperationId) &&
        a.PriorOperationIds.Contains(a.Protection.ConformanceOperationId) && !a.PriorOperationIds.Contains(q.OperationId) &&
        Hash64(a.AuthorityFingerprint) && Fixed(a.AuthorityFingerprint, Fingerprint(a));

    /// <summary>
    /// Accepts only a transition from Claimed to DispatchAuthorized that wrote exactly one
    /// authorization row, one event row and one audit row, and no mail rows. The version must rise
    /// by exactly one, for example from 7 to 8, and the receipt's own fingerprint must recompute.
    /// </summary>
    private static bool ReceiptExact(ExternalOrderDispatchStoreReceipt r, AuthorizeExternalOrderDispatchRequest q,
        ExternalOrderDispatchAuthority a, string intent, DateTimeOffset now, DateTimeOffset expires)
    {
        var x = r.Authorization;
        return x is not null && r.PreviousState == ExternalOrderOutboxState.Claimed && r.CurrentState == ExternalOrderOutboxState.DispatchAuthorized && r.AuthorizationRows == 1 && r.EventRows == 1 && r.AuditRows == 1 && r.MailRows == 0 &&
        x.TenantId == q.Session.Tenant && x.ProjectId == q.Scope.Project && x.OutboxId == q.OutboxId &&
        x.OrderId == a.Entry.OrderId && x.NotificationId == a.Entry.NotificationId && x.OrderId != Guid.Empty && x.NotificationId != Guid.Empty &&
        x.ClaimId == q.ClaimId && x.LeaseEpoch == q.LeaseEpoch && x.EvidenceId == a.Entry.EvidenceId &&
        Fixed(x.ManifestFingerprint, a.Entry.ManifestFingerprint) && Fixed(x.ArtifactReceiptFingerprint, a.Entry.ArtifactReceiptFingerprint) && Fixed(x.ProtectionReceiptFingerprint, a.Entry.ProtectionReceiptFingerprint) && Fixed(x.ConformanceEvidenceFingerprint, a.Conformance.EvidenceFingerprint) &&
        x.AuthorizedAtUtc == now && x.ExpiresAtUtc == expires && x.ExpiresAtUtc > now && x.PreviousVersion == q.ExpectedVersion &&
        x.CurrentVersion.Value == q.ExpectedVersion.Value + 1 && x.DispatchOperationId == q.OperationId &&
        x.IntentFingerprint == intent && Hash64(x.AuthorizationFingerprint) && Fixed(x.AuthorizationFingerprint, AuthorizationFingerprint(x));
    }

    /// <summary>
    /// Times are converted to UTC before hashing, so the same instant with a different offset
    /// produces the same fingerprint.
    /// </summary>
    public static string AuthorizationFingerprint(ExternalOrderDispatchAuthorizationReceipt x) => H(new {
        Schema = ReceiptSchemaVersion, TenantId = x.TenantId.Value, ProjectId = x.ProjectId.Value, x.OutboxId, x.OrderId, x.NotificationId, x.ClaimId, x.LeaseEpoch, x.EvidenceId,
        x.ManifestFingerprint, x.ArtifactReceiptFingerprint, x.ProtectionReceiptFingerprint, x.ConformanceEvidenceFingerprint, AuthorizedAtUtc = x.AuthorizedAtUtc.ToUniversalTime(), ExpiresAtUtc = x.ExpiresAtUtc.ToUniversalTime(),
        PreviousVersion = x.PreviousVersion.Value, CurrentVersion = x.CurrentVersion.Value, DispatchOperationId = x.DispatchOperationId.Value, x.IntentFingerprint });
    /// <summary>
    /// Covers every artifact field, including the protection flags and the plaintext-fallback flag,
    /// so a change to any of them invalidates the stored receipt fingerprint.
    /// </summary>
    private static string ArtifactFingerprint(ExternalOrderPreviewArtifactReceipt a) => H(new {
        a.SchemaVersion, TenantId = a.TenantId.Value, ProjectId = a.ProjectId.Value, OrderId = a.OrderId.Value, ActorUserId = a.ActorUserId.Value, ScopeTenant = a.Scope.Tenant.Value, ScopeProject = a.Scope.Project.Value, ScopeResource = a.Scope.Resource.Value,
        OperationId = a.OperationId.Value, a.EvidenceId, a.ManifestFingerprint, a.BodyHash, a.RecipientHash, a.ProtectionAlgorithm, a.KeyVersion, a.ProtectionPolicyVersion, a.CiphertextHash,
        StagedAtUtc = a.StagedAtUtc.ToUniversalTime(), ExpiresAtUtc = a.ExpiresAtUtc.ToUniversalTime(), a.IsEncrypted, a.IsAccessControlled, a.IsCustomerScoped, a.IsKeySeparated, a.PlaintextFallbackUsed });
    /// <summary>
    /// The output is always 64 uppercase hex characters, which is the form Hash64 accepts.
    /// </summary>
    private static string H(object x) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(x)));
    /// <summary>
    /// Null, lowercase, or any length other than 64 fails.
    /// </summary>
    private static bool Hash64(string? x) => x?.Length == 64 && x.All(static c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
    /// <summary>
    /// The length check comes first because FixedTimeEquals returns false for inputs of unequal
    /// length.
    /// </summary>
    private static bool Fixed(string a, string b) => a.Length == b.Length && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a), Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// For example, Block("DENIED") produces "EXT_DISPATCH_DENIED" and Unavailable("AUTH") produces
    /// "EXT_DISPATCH_AUTH_UNAVAILABLE".
    /// </summary>
    private static AuthorizeExternalOrderDispatchBlocked Block(string c) => new("EXT_DISPATCH_" + c);
    private static AuthorizeExternalOrderDispatchUnavailable Unavailable(string c) => new("EXT_DISPATCH_" + c + "_UNAVAILABLE");
    private static AuthorizeExternalOrderDispatchCancelled Cancel() => new("EXT_DISPATCH_CANCELLED");
    private static AuthorizeExternalOrderDispatchOutcomeUnknown Unknown() => new("EXT_DISPATCH_OUTCOME_UNKNOWN");

    /// <summary>
    /// The capability name passed to the authorizer for every request.
    /// </summary>
    private const string Cap = "ExternalOrder.Outbox.Dispatch";
    /// <summary>
    /// These contract names are included in the hashed payloads, so changing any of them changes
    /// every matching fingerprint and makes existing stored values fail their checks.
    /// </summary>
    private const string DispatchIntentContractName = "nws/external-order-dispatch/v1";
    private const string ContractName = "nws/external-order-dispatch-authority/v2";
    private const string ReceiptSchemaVersion = "nws/external-order-dispatch-receipt/v1";
    private const string ConformanceSchemaVersion = "nws/external-order-preview-protection-conformance/v1";

    private readonly ICapabilityAuthorizer auth;
    private readonly IExternalOrderServerClock clock;
    private readonly IExternalOrderDispatchAuthorityReader reader;
    private readonly IExternalOrderDispatchStore store;
    /// <summary>
    /// Upper bound on an authorization's lifetime, applied even when every other deadline is later.
    /// </summary>
    private static readonly TimeSpan AuthorizationLifetime = TimeSpan.FromMinutes(2);
}
