/*
 * Moves an external-order notification from preview to queued. The service validates the request,
 * checks that the caller may perform ExternalOrder.Send, reads the order's queue authority and the
 * server clock, and confirms that the snapshot, manifest, artifact and protection receipts all
 * agree. Only then does it ask the store to queue the notification, after which it re-checks the
 * store's receipt against the same authority and a SHA-256 intent fingerprint. Each failure is
 * returned as a typed result with a code rather than thrown. Once the store call has begun, any
 * failure or unexpected receipt becomes an outcome-unknown result, since the write may already
 * have landed.
 */
using System.Security.Cryptography;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;

namespace ProgressBoard.Application.ExternalOrder;

public sealed class QueueExternalOrderNotificationService
    : IQueueExternalOrderNotification
{
    private readonly ICapabilityAuthorizer auth;
    private readonly IExternalOrderQueueAuthoritySource source;
    private readonly IExternalOrderNotificationQueueStore store;
    private readonly IExternalOrderServerClock clock;
    /// <summary>
    /// Every dependency is required, and a null one throws at construction, so QueueAsync never has
    /// to check them.
    /// </summary>
    public QueueExternalOrderNotificationService(
        ICapabilityAuthorizer auth,
        IExternalOrderQueueAuthoritySource source,
        IExternalOrderNotificationQueueStore store,
        IExternalOrderServerClock clock)
    {
        this.auth = auth ?? throw new ArgumentNullException(nameof(auth));
        this.source = source ?? throw new ArgumentNullException(nameof(source));
        this.store = store ?? throw new ArgumentNullException(nameof(store));
        this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }
    public async Task<QueueExternalOrderNotificationResult> QueueAsync(
        QueueExternalOrderNotificationRequest q,
        CancellationToken ct)
    {
        // Cancellation before any work starts is reported as cancelled, not as a failure.
        if (ct.IsCancellationRequested) return Cancel();
        // An unusable session, an incomplete scope, a scope whose tenant differs from the
        // session's, an empty order or notification ID, or an invalid operation ID or expected
        // version all yield EXT_QUEUE_REQUEST.
        if (q is null || q.Session is null || !q.Session.IsUsable ||
            !q.Scope.IsComplete || q.Session.Tenant != q.Scope.Tenant ||
            q.OrderId.Value == Guid.Empty ||
            q.NotificationId.Value == Guid.Empty || !q.OperationId.IsValid ||
            !q.ExpectedVersion.IsValid) return Block("REQUEST");
        AuthorizationDecision d;
        // An authorizer that throws is reported as unavailable, which keeps it distinct from an
        // explicit denial on the next line.
        try { d = auth.Authorize(q.Session, q.Scope, "ExternalOrder.Send"); }
        catch { return Unavailable("AUTHORITY"); }
        if (!d.Allowed) return Block("DENIED");
        ExternalOrderQueueAuthority? a;
        // The cancellation check after the read turns a cancel that arrived during the read into a
        // cancelled result; any other exception maps to EXT_QUEUE_AUTHORITY_UNAVAILABLE.
        try { a = await source.ReadAsync(q.Session.Tenant, q.Scope.Project, q.OrderId, ct); ct.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException) { return Cancel(); }
        catch { return Unavailable("AUTHORITY"); }
        DateTimeOffset now;
        // Exact judges the artifact's staging and expiry window against this time; a clock that
        // throws yields EXT_QUEUE_CLOCK_UNAVAILABLE.
        try { now = clock.UtcNow; } catch { return Unavailable("CLOCK"); }
        // A missing authority also ends here, because Exact returns false for null, so the a! uses
        // below never see null.
        if (!Exact(q, a, now)) return Block("STALE");
        // The intent is built from snapshot fields, and Exact has already tied those fields to the
        // manifest, artifact and protection receipts through MetadataExact.
        string intent = Intent(q, a!);
        ExternalOrderQueueStoreReceipt r;
        try
        {
            // This is the last point where cancellation gives a clean cancelled result. From the
            // store call on, every exception, including cancellation, becomes outcome-unknown
            // because the queue write may already have committed, and the caller is told to check
            // again with the same operation ID.
            ct.ThrowIfCancellationRequested();
            // The first record says who acts on which order under which operation and intent; the
            // second carries the expected version plus the evidence ID, fingerprints, template,
            // key and policy versions that the stored rows must match.
            r = await store.QueueAsync(new(
                q.Session.Tenant, q.Scope.Project, q.Session.User, q.OrderId,
                q.OperationId, "ExternalOrder.Notification.Queue", intent), new(
                    q.ExpectedVersion, q.NotificationId,
                    a!.Artifact.EvidenceId, a.Manifest.ManifestFingerprint,
                    a.Artifact.ReceiptFingerprint, a.Protection.ReceiptFingerprint,
                    a.Manifest.BodyHash, a.Manifest.RecipientHash,
                    a.Manifest.SourceFingerprint, a.Manifest.TemplateId,
                    a.Manifest.TemplateVersion, a.Artifact.KeyVersion,
                    a.Artifact.ProtectionPolicyVersion), ct);
        }
        catch (OperationCanceledException) { return Unknown(); }
        catch { return Unknown(); }
        // Committed and Replayed are accepted only after ReceiptExact confirms the stored rows; a
        // receipt that fails that check, or any unlisted outcome, is reported as unknown rather
        // than ready.
        return r.Outcome switch
        {
            ExternalOrderQueueStoreOutcome.Conflict => new QueueExternalOrderNotificationConflict("EXT_QUEUE_CONFLICT","別の変更が先に保存されました。"),
            ExternalOrderQueueStoreOutcome.ValidationFailed => Block("STORE_VALIDATION"),
            ExternalOrderQueueStoreOutcome.Unavailable => Unavailable("STORE"),
            ExternalOrderQueueStoreOutcome.Committed or ExternalOrderQueueStoreOutcome.Replayed => ReceiptExact(q,r,intent,a!) ? new QueueExternalOrderNotificationReady(r.Snapshot!,r.Outbox!.OutboxId) : Unknown(),
            _ => Unknown()
        };
    }

    /// <summary>
    /// Two snapshot states are accepted so that a repeated request can still pass: with
    /// ExpectedVersion 4, either version 4 in PreviewReady or version 5 in Queued succeeds. The
    /// manifest and artifact must match the snapshot's tenant and project and the request's order,
    /// actor and scope, carry trimmed identifiers and 64-character hex hashes, and hold
    /// fingerprints equal to a recomputation over their own fields.
    /// </summary>
    private static bool Exact(QueueExternalOrderNotificationRequest q, ExternalOrderQueueAuthority? a,
        DateTimeOffset now)
    {
        if (a is null) return false;
        var s = a.Snapshot; var m = a.Manifest; var art = a.Artifact; var p = a.Protection;
        // The artifact must be encrypted, access-controlled, customer-scoped and key-separated,
        // with no plaintext fallback, and its window must contain now and span at most 15 minutes.
        // For example, staged 10:00 and expiring 10:15 passes at 10:05, while expiring 10:16 fails
        // whatever now is.
        return s.TenantId == q.Session.Tenant && s.ProjectId == q.Scope.Project &&
            s.OrderId == q.OrderId.Value && s.NotificationId == q.NotificationId.Value &&
            (((s.Version == q.ExpectedVersion) && s.State == ExternalOrderQueueState.PreviewReady) ||
                (s.Version.Value == q.ExpectedVersion.Value + 1 &&
                    s.State == ExternalOrderQueueState.Queued)) &&
            m.TenantId == s.TenantId && m.ProjectId == s.ProjectId &&
            m.OrderId == q.OrderId && m.ActorUserId == q.Session.User &&
            m.Scope == q.Scope && Canonical(m.Supplier.Authority) &&
            Canonical(m.Supplier.PartnerId) && Canonical(m.Supplier.BranchId) &&
            Canonical(m.Supplier.ContactId) && Canonical(m.Supplier.Version) &&
            Canonical(m.TemplateId) && Canonical(m.TemplateVersion) &&
            Hash(m.SupplierFingerprint) && Hash(m.SourceFingerprint) &&
            Hash(m.BodyHash) && Hash(m.RecipientHash) &&
            Hash(m.ManifestFingerprint) && Fixed(m.ManifestFingerprint, ManifestHash(m)) &&
            art.TenantId == s.TenantId && art.ProjectId == s.ProjectId &&
            art.OrderId == q.OrderId && art.ActorUserId == q.Session.User &&
            art.Scope == q.Scope && art.OperationId == m.OperationId &&
            Fixed(art.ManifestFingerprint, m.ManifestFingerprint) &&
            Fixed(art.BodyHash, m.BodyHash) && Fixed(art.RecipientHash, m.RecipientHash) &&
            art.EvidenceId != Guid.Empty && art.IsEncrypted && art.IsAccessControlled &&
            art.IsCustomerScoped && art.IsKeySeparated &&
            !art.PlaintextFallbackUsed && art.StagedAtUtc <= now &&
            art.ExpiresAtUtc > now &&
            art.ExpiresAtUtc - art.StagedAtUtc <= TimeSpan.FromMinutes(15) &&
            Hash(art.ReceiptFingerprint) && Fixed(art.ReceiptFingerprint, ArtifactHash(art)) &&
            ExternalOrderPreviewProtectionAuthority.IsValid(p,q.Session,q.Scope,now) &&
            MetadataExact(s,a);
    }

    /// <summary>
    /// The snapshot must be Queued at exactly ExpectedVersion + 1, and the outbox entry must be
    /// Pending for the same order, notification and operation. Both must carry the authority's
    /// metadata, the intent must equal the one sent, and the store must report exactly one order
    /// mutation, outbox row, audit row and event row.
    /// </summary>
    private static bool ReceiptExact(QueueExternalOrderNotificationRequest q,
        ExternalOrderQueueStoreReceipt r, string intent,
        ExternalOrderQueueAuthority a)
    {
        var s = r.Snapshot; var o = r.Outbox;
        return s is not null && o is not null && r.IntentFingerprint == intent &&
            s.TenantId == q.Session.Tenant && s.ProjectId == q.Scope.Project &&
            s.OrderId == q.OrderId.Value && s.NotificationId == q.NotificationId.Value &&
            s.State == ExternalOrderQueueState.Queued && s.Version.Value ==
            q.ExpectedVersion.Value + 1 && o.TenantId == s.TenantId &&
            o.ProjectId == s.ProjectId && o.OrderId == s.OrderId &&
            o.NotificationId == s.NotificationId &&
            o.State == ExternalOrderOutboxState.Pending &&
            o.OperationId == q.OperationId && o.OutboxId != Guid.Empty &&
            MetadataExact(s,a) && MetadataExact(o,a) && r.OrderMutationCount==1 &&
            r.OutboxRows==1 && r.AuditRows==1 && r.EventRows==1;
    }
    /// <summary>
    /// The fingerprint is SHA-256 over a JSON object of request identifiers and snapshot metadata,
    /// written as uppercase hex. Because the properties serialize in declaration order, renaming,
    /// adding or reordering them changes every fingerprint.
    /// </summary>
    private static string Intent(QueueExternalOrderNotificationRequest q,
        ExternalOrderQueueAuthority a)
    {
        var s = a.Snapshot;
        return Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer
            .SerializeToUtf8Bytes(new { Tenant=q.Session.Tenant.Value,Project=q.Scope.Project.Value,
            User=q.Session.User.Value,OrderId=q.OrderId.Value,NotificationId=q.NotificationId.Value,
            OperationId=q.OperationId.Value,ExpectedVersion=q.ExpectedVersion.Value,
            Manifest=s.ManifestFingerprint,Artifact=s.ArtifactReceiptFingerprint,
            Protection=s.ProtectionReceiptFingerprint,Template=s.TemplateVersion,
            Key=s.KeyVersion,Policy=s.PolicyVersion })));
    }
    /// <summary>
    /// Recomputes the artifact receipt fingerprint from the artifact's own fields. Timestamps are
    /// converted to UTC first, so the same instant written with a different offset hashes the same.
    /// </summary>
    private static string ArtifactHash(ExternalOrderPreviewArtifactReceipt a) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer
            .SerializeToUtf8Bytes(new { a.SchemaVersion,TenantId=a.TenantId.Value,ProjectId=a.ProjectId.Value,
                OrderId=a.OrderId.Value,ActorUserId=a.ActorUserId.Value,ScopeTenant=a.Scope.Tenant.Value,
                ScopeProject=a.Scope.Project.Value,ScopeResource=a.Scope.Resource.Value,OperationId=a.OperationId.Value,
                a.EvidenceId,a.ManifestFingerprint,a.BodyHash,a.RecipientHash,
                a.ProtectionAlgorithm,a.KeyVersion,a.ProtectionPolicyVersion,
                a.CiphertextHash,StagedAtUtc=a.StagedAtUtc.ToUniversalTime(),
                ExpiresAtUtc=a.ExpiresAtUtc.ToUniversalTime(),a.IsEncrypted,
                a.IsAccessControlled,a.IsCustomerScoped,a.IsKeySeparated,
                a.PlaintextFallbackUsed })));
    /// <summary>
    /// Exact requires the manifest's stored fingerprint to equal this value.
    /// </summary>
    private static string ManifestHash(ExternalOrderPreviewManifestReceipt m) =>
        ExternalOrderPreviewManifestHash.Compute(m);
    /// <summary>
    /// The snapshot and the outbox entry each hold the queued metadata, and both overloads compare
    /// it field by field against the authority's artifact, manifest and protection receipts.
    /// </summary>
    private static bool MetadataExact(ExternalOrderNotificationQueueSnapshot x,
        ExternalOrderQueueAuthority a) => x.EvidenceId == a.Artifact.EvidenceId &&
        Fixed(x.ManifestFingerprint,a.Manifest.ManifestFingerprint) &&
        Fixed(x.ArtifactReceiptFingerprint,a.Artifact.ReceiptFingerprint) &&
        Fixed(x.ProtectionReceiptFingerprint,a.Protection.ReceiptFingerprint) &&
        Fixed(x.BodyHash,a.Manifest.BodyHash) &&
        Fixed(x.RecipientHash,a.Manifest.RecipientHash) &&
        Fixed(x.SourceFingerprint,a.Manifest.SourceFingerprint) &&
        x.TemplateId==a.Manifest.TemplateId && x.TemplateVersion==a.Manifest.TemplateVersion &&
        x.KeyVersion==a.Artifact.KeyVersion && x.PolicyVersion==a.Artifact.ProtectionPolicyVersion;
    private static bool MetadataExact(ExternalOrderSafeOutboxEntry x,
        ExternalOrderQueueAuthority a) => x.EvidenceId == a.Artifact.EvidenceId &&
        Fixed(x.ManifestFingerprint,a.Manifest.ManifestFingerprint) &&
        Fixed(x.ArtifactReceiptFingerprint,a.Artifact.ReceiptFingerprint) &&
        Fixed(x.ProtectionReceiptFingerprint,a.Protection.ReceiptFingerprint) &&
        Fixed(x.BodyHash,a.Manifest.BodyHash) &&
        Fixed(x.RecipientHash,a.Manifest.RecipientHash) &&
        Fixed(x.SourceFingerprint,a.Manifest.SourceFingerprint) &&
        x.TemplateId==a.Manifest.TemplateId && x.TemplateVersion==a.Manifest.TemplateVersion &&
        x.KeyVersion==a.Artifact.KeyVersion && x.PolicyVersion==a.Artifact.ProtectionPolicyVersion;
    /// <summary>
    /// Rejects null, empty, whitespace-only and padded values: "A1" passes, but " A1" fails.
    /// </summary>
    private static bool Canonical(string x)=>!string.IsNullOrWhiteSpace(x)&&x==x.Trim();
    /// <summary>
    /// Only 64 uppercase hex characters pass, which is the form Convert.ToHexString gives a SHA-256
    /// digest; lowercase hex fails.
    /// </summary>
    private static bool Hash(string x)=>x?.Length==64&&x.All(c=>c is>='0'and<='9'or>='A'and<='F');
    /// <summary>
    /// A null value or a length mismatch returns false before the byte comparison, which otherwise
    /// takes the same time wherever the first difference lies.
    /// </summary>
    private static bool Fixed(string a,string b)=>a!=null&&b!=null&&a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(a),System.Text.Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// Codes share the EXT_QUEUE_ prefix: Block("STALE") gives EXT_QUEUE_STALE and
    /// Unavailable("CLOCK") gives EXT_QUEUE_CLOCK_UNAVAILABLE, each paired with a fixed user-facing
    /// message.
    /// </summary>
    private static QueueExternalOrderNotificationBlocked Block(string c)=>new("EXT_QUEUE_"+c,"通知を送信待ちにできません。");
    private static QueueExternalOrderNotificationUnavailable Unavailable(string c)=>new("EXT_QUEUE_"+c+"_UNAVAILABLE","通知authorityを確認できません。");
    private static QueueExternalOrderNotificationCancelled Cancel()=>new("EXT_QUEUE_CANCELLED","操作を取り消しました。");
    private static QueueExternalOrderNotificationOutcomeUnknown Unknown()=>new("EXT_QUEUE_OUTCOME_UNKNOWN","保存結果を確定できません。同じ操作IDで確認してください。");
}
