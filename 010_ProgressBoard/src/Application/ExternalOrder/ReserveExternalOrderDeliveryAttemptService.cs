/*
 * Reserves the first delivery attempt for an external-order outbox entry that already holds a
 * dispatch authorization. ReserveAsync runs a fixed chain: it checks the request, checks the
 * capability, reads the authority, reads the clock, verifies the authority and then makes one
 * store reservation. Each failing step maps to a coded result with the EXT_ATTEMPT_ prefix.
 * Authority and ledger data are accepted only after their fingerprints are recomputed here and
 * compared. The store's receipt is checked field by field against the request and the authority
 * before Ready is returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
namespace ProgressBoard.Application.ExternalOrder;
/// <summary>
/// Returned only when cancellation is seen before the store call; cancellation during the store
/// call yields OutcomeUnknown instead.
/// </summary>
public sealed record ReserveExternalOrderDeliveryAttemptCancelled(string Code) : ReserveExternalOrderDeliveryAttemptResult;
/// <summary>
/// Also returned when a receipt fails ReceiptExact or carries an unlisted outcome, not only when
/// the store call throws.
/// </summary>
public sealed record ReserveExternalOrderDeliveryAttemptOutcomeUnknown(string Code) : ReserveExternalOrderDeliveryAttemptResult;
public sealed class ReserveExternalOrderDeliveryAttemptService
{
    private readonly ICapabilityAuthorizer auth;
    private readonly IExternalOrderServerClock clock;
    private readonly IExternalOrderDispatchAuthorizationReader reader;
    private readonly IExternalOrderDeliveryAttemptStore store;
    public ReserveExternalOrderDeliveryAttemptService(ICapabilityAuthorizer auth,IExternalOrderServerClock clock,IExternalOrderDispatchAuthorizationReader reader,IExternalOrderDeliveryAttemptStore store){this.auth=auth??throw new ArgumentNullException(nameof(auth));this.clock=clock??throw new ArgumentNullException(nameof(clock));this.reader=reader??throw new ArgumentNullException(nameof(reader));this.store=store??throw new ArgumentNullException(nameof(store));}
    public async Task<ReserveExternalOrderDeliveryAttemptResult> ReserveAsync(ReserveExternalOrderDeliveryAttemptRequest q, CancellationToken ct)
    {
        if(ct.IsCancellationRequested)return Cancel();
        // A null request or session, a tenant mismatch between session and scope, or an empty
        // outbox or authorization id all return EXT_ATTEMPT_REQUEST.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.Scope.IsComplete||q.Session.Tenant!=q.Scope.Tenant||q.OutboxId==Guid.Empty||q.DispatchAuthorizationId==Guid.Empty||!q.AttemptOperationId.IsValid||!q.ExpectedVersion.IsValid)return Block("REQUEST");
        // An exception from the authorizer becomes EXT_ATTEMPT_AUTH_UNAVAILABLE, which keeps an
        // authorizer fault apart from a real denial (EXT_ATTEMPT_DENIED).
        AuthorizationDecision d;try{d=auth.Authorize(q.Session,q.Scope,"ExternalOrder.Outbox.Execute");}catch{return Unavailable("AUTH");}
        if(!d.Allowed)return Block("DENIED");
        ExternalOrderDispatchAuthorizationAuthority? a;
        // The check after the read means a cancel that arrives alongside a completed read still
        // returns Cancelled before anything is written.
        try{a=await reader.ReadAsync(q.Session.Tenant,q.Scope.Project,q.OutboxId,q.DispatchAuthorizationId,ct);ct.ThrowIfCancellationRequested();}catch(OperationCanceledException){return Cancel();}catch{return Unavailable("AUTHORITY");}
        // This one clock reading is used for the expiry check and the reservation. ReceiptExact
        // also requires the ledger's ReservedAtUtc to equal it exactly.
        DateTimeOffset now;try{now=clock.UtcNow;}catch{return Unavailable("CLOCK");}
        if(!Exact(a,q,now))return Block("AUTHORITY");
        // The intent hash binds tenant, project, user, outbox, authorization, operation id,
        // version, sequence and authority fingerprint. Identical inputs give an identical value,
        // which ReceiptExact compares with the ledger's IntentFingerprint.
        string intent=Hash(new{Schema="nws/external-order-attempt/v1",TenantId=q.Session.Tenant.Value,ProjectId=q.Scope.Project.Value,UserId=q.Session.User.Value,q.OutboxId,q.DispatchAuthorizationId,S=q.AttemptOperationId.Value,V=q.ExpectedVersion.Value,N=a!.NextAttemptSequence,Auth=a.AuthorityFingerprint});
        ExternalOrderDeliveryAttemptStoreReceipt s;
        // From here the reservation may already have been written, so any exception, cancellation
        // included, is reported as outcome unknown.
        try{s=await store.ReserveAsync(new(q.Session.Tenant,q.Scope.Project,q.Session.User,q.OutboxId,q.AttemptOperationId,intent),q.DispatchAuthorizationId,q.ExpectedVersion,a.NextAttemptSequence,now,ct);}catch(OperationCanceledException){return Unknown();}catch{return Unknown();}
        // Replayed is handled like Committed: both must pass ReceiptExact, so a replayed ledger
        // that disagrees with this request yields outcome unknown rather than Ready.
        return s.Outcome switch{ExternalOrderDeliveryAttemptStoreOutcome.Conflict=>new ReserveExternalOrderDeliveryAttemptConflict("EXT_ATTEMPT_CONFLICT"),ExternalOrderDeliveryAttemptStoreOutcome.ValidationFailed=>Block("STORE"),ExternalOrderDeliveryAttemptStoreOutcome.Unavailable=>Unavailable("STORE"),ExternalOrderDeliveryAttemptStoreOutcome.Committed or ExternalOrderDeliveryAttemptStoreOutcome.Replayed=>ReceiptExact(s,q,a,intent,now)?new ReserveExternalOrderDeliveryAttemptReady(s.Ledger!.AttemptId,s.Ledger.AttemptSequence,s.Ledger.CurrentVersion):Unknown(),_=>Unknown()
        };
    }
    /// <summary>
    /// Accepts only a first attempt (NextAttemptSequence 1) in state DispatchAuthorized that is
    /// unexpired at now and matches tenant, project, outbox and version. Its operation id must
    /// differ from the dispatch's. Both fingerprints must be 64-character hex and equal a fresh
    /// recomputation, so any altered field fails.
    /// </summary>
    private static bool Exact(ExternalOrderDispatchAuthorizationAuthority? a,ReserveExternalOrderDeliveryAttemptRequest q,DateTimeOffset now)
    {
        if(a is null)return false;ExternalOrderDispatchAuthorizationReceipt r=a.Receipt;
        return a.AuthorizationId==q.DispatchAuthorizationId&&a.State==ExternalOrderOutboxState.DispatchAuthorized&&a.NextAttemptSequence==1&&r.TenantId==q.Session.Tenant&&r.ProjectId==q.Scope.Project&&r.OutboxId==q.OutboxId&&r.CurrentVersion==q.ExpectedVersion&&r.ExpiresAtUtc>now&&r.DispatchOperationId!=q.AttemptOperationId&&Hash64(r.AuthorizationFingerprint)&&Fixed(r.AuthorizationFingerprint,AuthorizeExternalOrderDispatchService.AuthorizationFingerprint(r))&&Hash64(a.AuthorityFingerprint)&&Fixed(a.AuthorityFingerprint,AuthorityFingerprint(a));
    }
    /// <summary>
    /// Requires one attempt, event and audit row, no mail row, and a move from DispatchAuthorized
    /// to Dispatching. The ledger must copy the authority's order, notification, claim, lease and
    /// evidence values. The version must step by one (expected 7 gives current 8), and the ledger
    /// fingerprint must match a recomputation.
    /// </summary>
    private static bool ReceiptExact(ExternalOrderDeliveryAttemptStoreReceipt s,ReserveExternalOrderDeliveryAttemptRequest q,ExternalOrderDispatchAuthorizationAuthority a,string intent,DateTimeOffset now)
    {
        ExternalOrderDeliveryAttemptLedger? x=s.Ledger;ExternalOrderDispatchAuthorizationReceipt r=a.Receipt;
        return x!=null&&s.PreviousState==ExternalOrderOutboxState.DispatchAuthorized&&s.CurrentState==ExternalOrderOutboxState.Dispatching&&s.AttemptRows==1&&s.EventRows==1&&s.AuditRows==1&&s.MailRows==0&&x.AttemptId!=Guid.Empty&&x.TenantId==q.Session.Tenant&&x.ProjectId==q.Scope.Project&&x.OutboxId==q.OutboxId&&x.OrderId==r.OrderId&&x.NotificationId==r.NotificationId&&x.OrderId!=Guid.Empty&&x.NotificationId!=Guid.Empty&&x.DispatchAuthorizationId==q.DispatchAuthorizationId&&x.ClaimId==r.ClaimId&&x.LeaseEpoch==r.LeaseEpoch&&x.ClaimId!=Guid.Empty&&x.LeaseEpoch>0&&x.EvidenceId==r.EvidenceId&&x.EvidenceId!=Guid.Empty&&Fixed(x.ManifestFingerprint,r.ManifestFingerprint)&&Fixed(x.ArtifactReceiptFingerprint,r.ArtifactReceiptFingerprint)&&Fixed(x.ProtectionReceiptFingerprint,r.ProtectionReceiptFingerprint)&&Fixed(x.ConformanceEvidenceFingerprint,r.ConformanceEvidenceFingerprint)&&Hash64(x.ManifestFingerprint)&&Hash64(x.ArtifactReceiptFingerprint)&&Hash64(x.ProtectionReceiptFingerprint)&&Hash64(x.ConformanceEvidenceFingerprint)&&x.AttemptSequence==a.NextAttemptSequence&&x.WorkerUserId==q.Session.User&&x.AttemptOperationId==q.AttemptOperationId&&x.ReservedAtUtc==now&&x.PreviousVersion==q.ExpectedVersion&&x.CurrentVersion.Value==q.ExpectedVersion.Value+1&&Fixed(x.AuthorizationFingerprint,r.AuthorizationFingerprint)&&x.IntentFingerprint==intent&&Hash64(x.LedgerFingerprint)&&Fixed(x.LedgerFingerprint,LedgerFingerprint(x));
    }
    /// <summary>
    /// State enters as its name through ToString, so renaming an enum member changes this
    /// fingerprint; Receipt is serialized as a whole object.
    /// </summary>
    public static string AuthorityFingerprint(ExternalOrderDispatchAuthorizationAuthority a)=>Hash(new{Schema="nws/external-order-attempt-authority/v1",a.AuthorizationId,Receipt=a.Receipt,State=a.State.ToString(),a.NextAttemptSequence});
    /// <summary>
    /// ReservedAtUtc is converted to UTC so equal instants written with different offsets hash
    /// alike. Adding or renaming a member changes every ledger fingerprint.
    /// </summary>
    public static string LedgerFingerprint(ExternalOrderDeliveryAttemptLedger x)=>Hash(new{Schema="nws/external-order-attempt-ledger/v2",x.AttemptId,TenantId=x.TenantId.Value,ProjectId=x.ProjectId.Value,x.OutboxId,x.OrderId,x.NotificationId,x.DispatchAuthorizationId,x.ClaimId,x.LeaseEpoch,x.EvidenceId,x.ManifestFingerprint,x.ArtifactReceiptFingerprint,x.ProtectionReceiptFingerprint,x.ConformanceEvidenceFingerprint,x.AttemptSequence,WorkerUserId=x.WorkerUserId.Value,AttemptOperationId=x.AttemptOperationId.Value,ReservedAtUtc=x.ReservedAtUtc.ToUniversalTime(),PreviousVersion=x.PreviousVersion.Value,CurrentVersion=x.CurrentVersion.Value,x.AuthorizationFingerprint,x.IntentFingerprint});
    /// <summary>
    /// SHA-256 yields 32 bytes, which Convert.ToHexString renders as 64 uppercase hex characters,
    /// the exact form Hash64 accepts.
    /// </summary>
    private static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(x)));
    private static bool Hash64(string x)=>x!=null&&x.Length==64&&x.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
    /// <summary>
    /// The length test comes first because FixedTimeEquals can only return true for equal-length
    /// inputs.
    /// </summary>
    private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// Each code gets the EXT_ATTEMPT_ prefix, so Unavailable("STORE") yields
    /// EXT_ATTEMPT_STORE_UNAVAILABLE.
    /// </summary>
    private static ReserveExternalOrderDeliveryAttemptBlocked Block(string c)=>new("EXT_ATTEMPT_"+c);
    private static ReserveExternalOrderDeliveryAttemptUnavailable Unavailable(string c)=>new("EXT_ATTEMPT_"+c+"_UNAVAILABLE");
    private static ReserveExternalOrderDeliveryAttemptCancelled Cancel()=>new("EXT_ATTEMPT_CANCELLED");
    private static ReserveExternalOrderDeliveryAttemptOutcomeUnknown Unknown()=>new("EXT_ATTEMPT_OUTCOME_UNKNOWN");
}
