/*
 * Reconciles an external-order outbox entry with the status its provider reports, in a fixed
 * order: validate the request, authorize, read the gateway result authority, read the clock, fetch
 * a provider status receipt, then apply both through the store. Each record read back is checked
 * field by field against the request and against a recomputed fingerprint before later steps use
 * it. A mismatch blocks the run rather than letting it proceed. Exceptions and store outcomes map
 * to separate blocked, unavailable, cancelled, conflict or outcome-unknown results. The store's
 * receipt is verified again before Ready is returned.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.ExternalOrder;
using System.Security.Cryptography;
using System.Text; using System.Text.Json;
namespace ProgressBoard.Application.ExternalOrder;
public sealed class ReconcileExternalOrderGatewayStatusService
{
    private readonly ICapabilityAuthorizer auth;private readonly IExternalOrderServerClock clock;
    private readonly IExternalOrderGatewayResultAuthorityReader reader;private readonly IExternalOrderProviderStatusAuthority provider;
    private readonly IExternalOrderProviderReconcileStore store;
    public ReconcileExternalOrderGatewayStatusService(ICapabilityAuthorizer auth,IExternalOrderServerClock clock,IExternalOrderGatewayResultAuthorityReader reader,IExternalOrderProviderStatusAuthority provider,IExternalOrderProviderReconcileStore store)
    {this.auth=auth;this.clock=clock;this.reader=reader;this.provider=provider;this.store=store;}

    public async Task<ReconcileExternalOrderGatewayStatusResult> ReconcileAsync(ReconcileExternalOrderGatewayStatusRequest q,CancellationToken ct)
    {
        // Checked first so an already-cancelled token triggers no authorization or I/O.
        if(ct.IsCancellationRequested)return Cancel();
        // Every identifier must be present and the session tenant must equal the scope tenant; any
        // failure yields EXT_STATUS_REQUEST.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.Scope.IsComplete||q.Session.Tenant!=q.Scope.Tenant||q.OutboxId==Guid.Empty||q.InvocationId==Guid.Empty||!q.OperationId.IsValid)return Block("REQUEST");
        // An authorizer exception returns AUTH unavailable, so a fault is kept apart from a DENIED
        // decision.
        AuthorizationDecision d; try{d=auth.Authorize(q.Session,q.Scope,"ExternalOrder.Outbox.Worker");if(!d.Allowed)return Block("DENIED");}catch{return Unavailable("AUTH");}
        ExternalOrderGatewayResultAuthority a;
        // Checking the token after the read means cancellation arriving as the read completes
        // still returns Cancelled; other exceptions give RESULT unavailable.
        try{a=await reader.ReadAsync(q.Session.Tenant,q.Scope.Project,q.OutboxId,q.InvocationId,ct);ct.ThrowIfCancellationRequested();}catch(OperationCanceledException){return Cancel();}catch{return Unavailable("RESULT");}
        if(!AuthorityExact(a,q))return Block("RESULT");
        // The clock is read once, and this value feeds the status window check, the store call and
        // the ledger timestamp comparison.
        DateTimeOffset now;try{now=clock.UtcNow;}catch{return Unavailable("CLOCK");}
        ExternalOrderProviderStatusReceipt s;
        try{s=await provider.ReadAsync(a,q.OperationId,ct);ct.ThrowIfCancellationRequested();}catch(OperationCanceledException){return Cancel();}catch{return Unavailable("STATUS");}
        if(!StatusExact(s,a,q,now))return Block("STATUS");
        // The intent binds tenant, project, user, outbox, invocation, operation and both
        // fingerprints, so a different status receipt produces a different intent.
        string intent=Hash(new{V="brilevio/external-order-provider-reconcile/v1",T=q.Session.Tenant.Value,P=q.Scope.Project.Value,U=q.Session.User.Value,O=q.OutboxId,I=q.InvocationId,Op=q.OperationId.Value,R=a.AuthorityFingerprint,St=s.ReceiptFingerprint});
        ExternalOrderProviderReconcileStoreReceipt r;
        // Any store exception returns outcome unknown rather than unavailable, since the write may
        // have happened before the failure.
        try{r=await store.ApplyAsync(q.Session.Tenant,q.Scope.Project,q.Session.User,a,s,q.OperationId,intent,now,ct);}catch{return Unknown();}
        // Committed and Replayed receipts are both re-verified, and one that fails verification
        // also yields outcome unknown.
        return r.Outcome switch
        {
            ExternalOrderProviderReconcileStoreOutcome.Conflict=>new ReconcileExternalOrderGatewayStatusConflict("EXT_STATUS_CONFLICT"),
            ExternalOrderProviderReconcileStoreOutcome.Unavailable=>Unavailable("STORE"),
            ExternalOrderProviderReconcileStoreOutcome.Committed or ExternalOrderProviderReconcileStoreOutcome.Replayed=>ReceiptExact(r,a,s,q,intent,now)?new ReconcileExternalOrderGatewayStatusReady(r.Ledger.CurrentState,r.Ledger.CurrentVersion):Unknown(),
            _=>Unknown()
        };
    }
    /// <summary>
    /// The authority needs nonzero order and notification ids, a ledger matching the request,
    /// Submitted or OutcomeUnknown state, and a 64-character uppercase hex fingerprint equal to the
    /// recomputed one.
    /// </summary>
    private static bool AuthorityExact(ExternalOrderGatewayResultAuthority a,ReconcileExternalOrderGatewayStatusRequest q)=>a is not null&&a.OrderId!=Guid.Empty&&a.NotificationId!=Guid.Empty&&a.Ledger.TenantId==q.Session.Tenant&&a.Ledger.ProjectId==q.Scope.Project&&a.Ledger.OutboxId==q.OutboxId&&a.Ledger.InvocationId==q.InvocationId&&a.State is ExternalOrderOutboxState.Submitted or ExternalOrderOutboxState.OutcomeUnknown&&H64(a.AuthorityFingerprint)&&Fixed(a.AuthorityFingerprint,AuthorityFingerprint(a));
    /// <summary>
    /// Time rule: issued ≤ observed ≤ now &lt; expires, with a lifetime of at most five minutes;
    /// issued 12:00 and expiring 12:06 is blocked.
    /// </summary>
    private static bool StatusExact(ExternalOrderProviderStatusReceipt s,ExternalOrderGatewayResultAuthority a,ReconcileExternalOrderGatewayStatusRequest q,DateTimeOffset now)=>
        s is not null&&s.TenantId==q.Session.Tenant&&s.ProjectId==q.Scope.Project&&s.OutboxId==q.OutboxId&&s.OrderId==a.OrderId&&s.NotificationId==a.NotificationId&&s.InvocationId==q.InvocationId&&s.BeginId==a.Ledger.BeginId&&s.ResultId==a.Ledger.ResultId&&Fixed(s.GatewayIdempotencyKey,a.Ledger.GatewayIdempotencyKey)&&Enum.IsDefined(s.Status)&&H64(s.ProviderReferenceHash)&&s.QueryOperationId==q.OperationId&&s.IssuedAtUtc<=now&&s.IssuedAtUtc<=s.ObservedAtUtc&&s.ObservedAtUtc<=now&&s.ExpiresAtUtc>now&&s.ExpiresAtUtc>s.IssuedAtUtc&&s.ExpiresAtUtc-s.IssuedAtUtc<=TimeSpan.FromMinutes(5)&&s.ProviderStatusVersion>0&&H64(s.ReceiptFingerprint)&&Fixed(s.ReceiptFingerprint,StatusFingerprint(s));
    private static bool ReceiptExact(ExternalOrderProviderReconcileStoreReceipt r,ExternalOrderGatewayResultAuthority a,ExternalOrderProviderStatusReceipt s,ReconcileExternalOrderGatewayStatusRequest q,string intent,DateTimeOffset now)
    { var x=r.Ledger; if(x is null)return false; var want=s.Status==ExternalOrderProviderStatus.Accepted?ExternalOrderOutboxState.Sent:s.Status==ExternalOrderProviderStatus.Rejected?ExternalOrderOutboxState.Failed:s.Status==ExternalOrderProviderStatus.Pending?a.State:ExternalOrderOutboxState.OutcomeUnknown;
       // Exactly one outbox, event and audit row with no mail row, and the version must rise by
       // one, e.g. 7 to 8.
       return r.OutboxRows==1&&r.EventRows==1&&r.AuditRows==1&&r.MailRows==0&&x.TenantId==q.Session.Tenant&&x.ProjectId==q.Scope.Project&&x.OutboxId==q.OutboxId&&x.InvocationId==q.InvocationId&&x.ReconcileOperationId==q.OperationId&&x.ProviderStatus==s.Status&&Fixed(x.ProviderStatusFingerprint,s.ReceiptFingerprint)&&x.PreviousState==a.State&&x.CurrentState==want&&x.PreviousVersion==a.Ledger.CurrentVersion&&x.CurrentVersion.Value==x.PreviousVersion.Value+1&&x.ReconciledAtUtc==now&&x.IntentFingerprint==intent&&H64(x.LedgerFingerprint)&&Fixed(x.LedgerFingerprint,LedgerFingerprint(x));
    }
    /// <summary>
    /// The whole ledger object is serialized into the hash, and enum states are hashed by name, so
    /// renaming a member changes the fingerprint.
    /// </summary>
    public static string AuthorityFingerprint(ExternalOrderGatewayResultAuthority a)=>Hash(new{V="brilevio/external-order-result-authority/v2",O=a.OrderId,N=a.NotificationId,L=a.Ledger,S=a.State.ToString()});
    public static string StatusFingerprint(ExternalOrderProviderStatusReceipt s)=>Hash(new{V="brilevio/external-order-provider-status/v2",T=s.TenantId.Value,P=s.ProjectId.Value,O=s.OutboxId,Or=s.OrderId,N=s.NotificationId,I=s.InvocationId,B=s.BeginId,R=s.ResultId,K=s.GatewayIdempotencyKey,S=s.Status.ToString(),H=s.ProviderReferenceHash,Q=s.QueryOperationId.Value,I1=s.IssuedAtUtc.ToUniversalTime(),O1=s.ObservedAtUtc.ToUniversalTime(),E=s.ExpiresAtUtc.ToUniversalTime(),Ver=s.ProviderStatusVersion});
    public static string LedgerFingerprint(ExternalOrderProviderReconciliationLedger x)=>Hash(new{V="brilevio/external-order-provider-reconcile-ledger/v1",I=x.ReconciliationId,T=x.TenantId.Value,P=x.ProjectId.Value,O=x.OutboxId,N=x.InvocationId,Op=x.ReconcileOperationId.Value,S=x.ProviderStatus.ToString(),H=x.ProviderStatusFingerprint,A=x.PreviousState.ToString(),B=x.CurrentState.ToString(),C=x.PreviousVersion.Value,D=x.CurrentVersion.Value,R=x.ReconciledAtUtc.ToUniversalTime(),F=x.IntentFingerprint});
    /// <summary>
    /// Serializes the anonymous object to JSON, hashes it with SHA-256 and returns uppercase hex,
    /// always 64 characters, matching what H64 accepts.
    /// </summary>
    private static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(x)));
    /// <summary>
    /// H64 rejects lowercase hex. Fixed checks length first, then compares the ASCII bytes in
    /// constant time.
    /// </summary>
    private static bool H64(string? x)=>x is{Length:64}&&x.All(c=>c is >='0' and <='9' or >='A' and <='F');private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// All codes share the EXT_STATUS_ prefix; for example, Unavailable("CLOCK") gives
    /// EXT_STATUS_CLOCK_UNAVAILABLE.
    /// </summary>
    private static ReconcileExternalOrderGatewayStatusBlocked Block(string x)=>new("EXT_STATUS_"+x);private static ReconcileExternalOrderGatewayStatusUnavailable Unavailable(string x)=>new("EXT_STATUS_"+x+"_UNAVAILABLE");private static ReconcileExternalOrderGatewayStatusCancelled Cancel()=>new("EXT_STATUS_CANCELLED");private static ReconcileExternalOrderGatewayStatusOutcomeUnknown Unknown()=>new("EXT_STATUS_OUTCOME_UNKNOWN");
}
