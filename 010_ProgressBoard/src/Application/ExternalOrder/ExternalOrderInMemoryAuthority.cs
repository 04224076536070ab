/*
 * Keeps external order state in memory, keyed by order id and built from seeds, with every read
 * and write done under one lock on a shared dictionary. ExecuteAsync runs versioned commands:
 * selecting a supplier sets a draft, preview moves it to PreviewReady, and cancel takes a queued
 * notification to Cancelled. The queue read exposes preview evidence while an order is
 * PreviewReady or Queued. QueueAsync then moves it to Queued and builds an outbox entry, and
 * ReadQueuedAsync returns the queued snapshot. Each committed mutation raises the order's version
 * and PhysicalMutationCount, and per-order operation maps let retries replay.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text; using System.Text.Json;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.ExternalOrder;
using ProgressBoard.Core.Identity;
namespace ProgressBoard.Application.ExternalOrder; public sealed class ExternalOrderInMemoryAuthority:IExternalOrderAuthorityStore,IExternalOrderQueueAuthoritySource,IExternalOrderNotificationQueueStore,IExternalOrderQueuedProjectionReader { private readonly object gate=new(); private readonly Dictionary<ExternalOrderId,State> orders; private readonly IExternalOrderServerClock clock; public int PhysicalMutationCount{get;private set;} public ExternalOrderInMemoryAuthority(IEnumerable<ExternalOrderAuthoritySeed> seeds,IExternalOrderServerClock clock){this.clock=clock??throw new ArgumentNullException(nameof(clock));orders=seeds.ToDictionary(x=>x.OrderId,x=>new State{Seed=x with{Suppliers=Array.AsReadOnly(x.Suppliers.ToArray())},Version=x.Version.Value,NotificationState=ExternalNotificationState.NotCreated});} public Task<ExternalOrderAuthoritySnapshot?> ReadAsync(TenantId t,ResourceId p,ExternalOrderId id,CancellationToken ct){if(ct.IsCancellationRequested)return Task.FromCanceled<ExternalOrderAuthoritySnapshot?>(ct);lock(gate)return Task.FromResult(orders.TryGetValue(id,out var s)&& s.Seed.TenantId==t&&s.Seed.ProjectId==p?Snap(s):null);} public Task<ExternalOrderStoreReceipt> ExecuteAsync(ExternalOrderStoreKey k,ExternalOrderStoreCommand c,CancellationToken ct){if(ct.IsCancellationRequested) return Task.FromCanceled<ExternalOrderStoreReceipt>(ct);lock(gate){if(!orders.TryGetValue(k.OrderId,out var s)||s.Seed.TenantId!=k.TenantId||s.Seed.ProjectId!=k.ProjectId)return Task.FromResult(R(ExternalOrderStoreOutcome.NotFound,null,k,0));
 // The operation key is Actor|Command|OperationId. The replay check runs before the version check,
 // so a retry with the same fingerprint gets back its stored snapshot even after the version has
 // moved on. The same key with a different fingerprint yields Conflict, the current snapshot and
 // the stored fingerprint, with a count of 0.
 var op=k.Actor+"|"+k.Command+"|"+k.OperationId; if(s.Ops.TryGetValue(op,out var prior))return Task.FromResult(prior.Fingerprint==k.IntentFingerprint?R(ExternalOrderStoreOutcome.Replayed,prior.Snapshot,k,1):new(ExternalOrderStoreOutcome.Conflict,Snap(s),prior.Fingerprint,0,0,0));
 // This is an optimistic version check: if the current version is 3 and the expected version is 2,
 // the result is Conflict. Apply mutates only after all its checks pass, so ValidationFailed
 // leaves the state unchanged. Only commits are recorded in Ops, so failed attempts are evaluated
 // again on retry.
 if(s.Version!=k.ExpectedVersion.Value)return Task.FromResult(R(ExternalOrderStoreOutcome.Conflict,Snap(s),k,0));if(!Apply(s,k,c))return Task.FromResult(R(ExternalOrderStoreOutcome.ValidationFailed,Snap(s),k,0));s.Version++;PhysicalMutationCount++;var snapshot=Snap(s);s.Ops[op]=(k.IntentFingerprint,snapshot);return Task.FromResult(R(ExternalOrderStoreOutcome.Committed,snapshot,k,1));}}
 /// <summary>
 /// SelectSupplier refuses any preview parts. It clears the notification id and every preview
 /// field, setting strings to "" and evidence to Guid.Empty. It does not look at the current
 /// notification state, so a Queued or Cancelled order also returns to Draft.
 /// </summary>
 private bool Apply(State s,ExternalOrderStoreKey k,ExternalOrderStoreCommand c){switch(c.Kind){case ExternalOrderStoreCommandKind.SelectSupplier:var x=c.VerifiedSupplier;if(x is null||c.PreviewManifest is not null||c.PreviewArtifact is not null||c.PreviewProtection is not null||!Receipt(k,x))return false;s.Supplier=x.Supplier;s.Display=x.DisplayName;s.Masked=x.MaskedRecipient;s.SupplierVersion=x.AuthorityVersion;s.SupplierFingerprint=x.Fingerprint;s.NotificationId=null;s.NotificationState=ExternalNotificationState.Draft;s.PreviewHash=s.RecipientHash=s.TemplateId=s.TemplateVersion=s.SourceFingerprint=s.ManifestFingerprint=s.ArtifactReceiptFingerprint=s.ArtifactKeyVersion=s.ArtifactPolicyVersion="";s.PreviewEvidenceId=Guid.Empty;s.Manifest=null; s.Artifact=null;s.Protection=null;return true;
 // Preview needs a supplier already selected and all four receipts, and it checks them in a chain:
 // supplier, then manifest against the supplier, then artifact against the manifest, then
 // protection. Protection is checked against a session built from the order's tenant, the actor
 // and the current clock time. Each successful preview creates a new notification id and stores
 // copies of the receipts. CancelQueued succeeds only from Queued with a matching notification id,
 // and any other kind is rejected.
 case ExternalOrderStoreCommandKind.Preview:var r=c.VerifiedSupplier;var m=c.PreviewManifest;var a=c.PreviewArtifact;var p=c.PreviewProtection;if(r is null||m is null||a is null||p is null||s.Supplier is null||!Receipt(k,r)||!Manifest(k,s,r,m)||!Artifact(k,m,a)||!ExternalOrderPreviewProtectionAuthority.IsValid(p,new ProgressBoard.Core.Session.ActiveSession(s.Seed.TenantId,k.Actor,new ProgressBoard.Core.Identity.ExternalUserRef("LandeRia","1",clock.UtcNow),clock.UtcNow,ProgressBoard.Core.Session.SessionState.Active),m.Scope,clock.UtcNow))return false;s.NotificationId=new(Guid.NewGuid()); s.PreviewHash=m.BodyHash;s.RecipientHash=m.RecipientHash;s.TemplateId=m.TemplateId;s.TemplateVersion=m.TemplateVersion;s.SourceFingerprint=m.SourceFingerprint;s.ManifestFingerprint=m.ManifestFingerprint;s.PreviewEvidenceId=a.EvidenceId;s.ArtifactReceiptFingerprint=a.ReceiptFingerprint;s.ArtifactKeyVersion=a.KeyVersion;s.ArtifactPolicyVersion=a.ProtectionPolicyVersion;s.Manifest=m with{};s.Artifact=a with{};s.Protection=p with{};s.NotificationState=ExternalNotificationState.PreviewReady;return true;case ExternalOrderStoreCommandKind.CancelQueued:if(s.NotificationState!=ExternalNotificationState.Queued||s.NotificationId!=c.NotificationId)return false;s.NotificationState=ExternalNotificationState.Cancelled;return true; default:return false;}}
 /// <summary>
 /// The receipt must match the key both in its direct fields and in its scope, and must be active
 /// and eligible. Its supplier parts must be non-blank and trimmed, its authority version must
 /// equal the supplier version, and its fingerprint must be 64 uppercase hex characters.
 /// </summary>
 private static bool Receipt(ExternalOrderStoreKey k,ExternalSupplierAuthorityReceipt r)=>r.TenantId==k.TenantId&&r.ProjectId==k.ProjectId&&r.ActorUserId==k.Actor&&r.Scope.Tenant==k.TenantId&&r.Scope.Project==k.ProjectId&&r.IsActive&&r.IsEligible&&C(r.Supplier.Authority)&&C(r.Supplier.PartnerId)&&C(r.Supplier.BranchId)&&C(r.Supplier.ContactId)&&C(r.Supplier.Version)&&C(r.AuthorityVersion)&&r.AuthorityVersion==r.Supplier.Version&&H(r.Fingerprint);
 /// <summary>
 /// Ties the manifest to this key, order and operation, and to the supplier receipt's scope and
 /// supplier. Its fingerprint must equal the manifest hash computed afresh. The state's stored
 /// supplier fingerprint and version must still equal the receipt's, so a receipt from an earlier
 /// selection fails.
 /// </summary>
 private static bool Manifest(ExternalOrderStoreKey k,State s,ExternalSupplierAuthorityReceipt r,ExternalOrderPreviewManifestReceipt m)=>m.TenantId==k.TenantId&&m.ProjectId==k.ProjectId&&m.OrderId==k.OrderId&&m.ActorUserId==k.Actor&&m.Scope==r.Scope&&m.OperationId==k.OperationId&&m.Supplier==s.Supplier&&m.Supplier==r.Supplier&&Fixed(m.SupplierFingerprint,r.Fingerprint)&&C(m.TemplateId)&&C(m.TemplateVersion)&&H(m.SourceFingerprint)&&H(m.BodyHash)&&H(m.RecipientHash)&&H(m.ManifestFingerprint)&&Fixed(m.ManifestFingerprint,ManifestHash(m))&&Fixed(s.SupplierFingerprint,r.Fingerprint)&&s.SupplierVersion==r.AuthorityVersion;
 /// <summary>
 /// Requires the artifact to be staged no later than now and to expire after now, with a lifetime
 /// of at most 15 minutes. For example, staged at 10:00 and expiring at 10:16 fails, while expiring
 /// at 10:15 passes if now is before 10:15. The receipt fingerprint must also match a hash computed
 /// afresh.
 /// </summary>
 private bool Artifact(ExternalOrderStoreKey k,ExternalOrderPreviewManifestReceipt m,ExternalOrderPreviewArtifactReceipt a){var now=clock.UtcNow;return a.SchemaVersion=="nws/external-order-preview-artifact/v1"&&a.TenantId==k.TenantId&&a.ProjectId==k.ProjectId&&a.OrderId==k.OrderId&&a.ActorUserId==k.Actor&&a.Scope==m.Scope&&a.OperationId==k.OperationId&&a.EvidenceId!=Guid.Empty&&Fixed(a.ManifestFingerprint,m.ManifestFingerprint)&&Fixed(a.BodyHash,m.BodyHash)&&Fixed(a.RecipientHash,m.RecipientHash)&&a.ProtectionAlgorithm=="AES-256-GCM"&&C(a.KeyVersion)&&C(a.ProtectionPolicyVersion)&&H(a.CiphertextHash)&&a.StagedAtUtc<=now&&a.ExpiresAtUtc>now&&a.ExpiresAtUtc>a.StagedAtUtc&&a.ExpiresAtUtc-a.StagedAtUtc<=TimeSpan.FromMinutes(15)&&a.IsEncrypted&&a.IsAccessControlled&&a.IsCustomerScoped&&a.IsKeySeparated&&!a.PlaintextFallbackUsed&&H(a.ReceiptFingerprint)&&Fixed(a.ReceiptFingerprint,ArtifactHash(a));}
 private static string ManifestHash(ExternalOrderPreviewManifestReceipt m)=>ExternalOrderPreviewManifestHash.Compute(m);
 /// <summary>
 /// Computes the SHA-256 of the UTF-8 JSON of an anonymous object whose property order is fixed,
 /// giving uppercase hex that satisfies H. Timestamps are converted to UTC first. Renaming or
 /// reordering these properties changes every hash, so stored receipt fingerprints would stop
 /// matching.
 /// </summary>
 private static string ArtifactHash(ExternalOrderPreviewArtifactReceipt a)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{a.SchemaVersion,TenantId=a.TenantId.Value,ProjectId=a.ProjectId.Value,OrderId=a.OrderId.Value,ActorUserId=a.ActorUserId.Value,ScopeTenant=a.Scope.Tenant.Value,ScopeProject=a.Scope.Project.Value,ScopeResource=a.Scope.Resource.Value,OperationId=a.OperationId.Value,a.EvidenceId,a.ManifestFingerprint,a.BodyHash,a.RecipientHash,a.ProtectionAlgorithm,a.KeyVersion,a.ProtectionPolicyVersion,a.CiphertextHash,StagedAtUtc=a.StagedAtUtc.ToUniversalTime(),ExpiresAtUtc=a.ExpiresAtUtc.ToUniversalTime(),a.IsEncrypted,a.IsAccessControlled,a.IsCustomerScoped,a.IsKeySeparated,a.PlaintextFallbackUsed})));
 /// <summary>
 /// Builds the snapshot from the order's current fields and wraps the raw version counter.
 /// </summary>
 private static ExternalOrderAuthoritySnapshot Snap(State s)=>new(s.Seed.TenantId,s.Seed.ProjectId,s.Seed.OrderId,new(s.Version),s.Supplier,s.Display,s.Masked,s.SupplierVersion,s.SupplierFingerprint,s.NotificationId,s.NotificationState,s.PreviewHash,s.RecipientHash,s.TemplateId,s.TemplateVersion,s.SourceFingerprint,s.ManifestFingerprint,s.PreviewEvidenceId,s.ArtifactReceiptFingerprint,s.ArtifactKeyVersion,s.ArtifactPolicyVersion);
 /// <summary>
 /// Returns a copy of the snapshot (or null) with the key's intent fingerprint. The last two counts
 /// are always zero here.
 /// </summary>
 private static ExternalOrderStoreReceipt R(ExternalOrderStoreOutcome o,ExternalOrderAuthoritySnapshot? s,ExternalOrderStoreKey k,int n)=>new(o,s is null?null:s with{},k.IntentFingerprint,n,0,0);
 /// <summary>
 /// C accepts non-blank text with no leading or trailing whitespace. H accepts exactly 64
 /// characters of 0-9 or A-F, so lowercase hex fails. Fixed compares lengths first and then
 /// compares the ASCII bytes with FixedTimeEquals.
 /// </summary>
 private static bool C(string x)=>!string.IsNullOrWhiteSpace(x)&&x==x.Trim();private static bool H(string x)=>x.Length==64&&x.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
 /// <summary>
 /// Holds the mutable state of one order and is touched only under the gate. Ops maps an operation
 /// key to the fingerprint and the snapshot that was committed for it.
 /// </summary>
 private sealed class State{public required ExternalOrderAuthoritySeed Seed;public ExternalSupplierRef? Supplier;public string Display="",Masked="",SupplierVersion="",SupplierFingerprint="",PreviewHash="",RecipientHash="",TemplateId="",TemplateVersion="",SourceFingerprint="",ManifestFingerprint="",ArtifactReceiptFingerprint="",ArtifactKeyVersion="",ArtifactPolicyVersion="";public Guid PreviewEvidenceId;public ExternalOrderPreviewManifestReceipt? Manifest;public ExternalOrderPreviewArtifactReceipt? Artifact;public ExternalOrderPreviewProtectionReceipt? Protection;public ExternalNotificationId? NotificationId;public ExternalNotificationState NotificationState;public long Version;public readonly Dictionary<string,(string Fingerprint,ExternalOrderAuthoritySnapshot Snapshot)> Ops=new(StringComparer.Ordinal);
 /// <summary>
 /// Queue operations are recorded apart from Ops, so the same key on the two paths does not
 /// collide.
 /// </summary>
 public readonly Dictionary<string,(string Fingerprint,ExternalOrderQueueStoreReceipt Receipt)> QueueOps=new(StringComparer.Ordinal);
}
    /// <summary>
    /// Returns null unless the order matches the tenant and project, is PreviewReady or Queued, and
    /// holds a notification id and all three receipts. Both the snapshot state and the copied
    /// receipts are returned.
    /// </summary>
    Task<ExternalOrderQueueAuthority?> IExternalOrderQueueAuthoritySource.ReadAsync(TenantId t,ResourceId p,ExternalOrderId id,CancellationToken ct){if(ct.IsCancellationRequested)return Task.FromCanceled<ExternalOrderQueueAuthority?>(ct);lock(gate){if(!orders.TryGetValue(id,out var s)||s.Seed.TenantId!=t||s.Seed.ProjectId!=p||s.NotificationState is not(ExternalNotificationState.PreviewReady or ExternalNotificationState.Queued)||s.NotificationId is null||s.Manifest is null||s.Artifact is null||s.Protection is null)return Task.FromResult<ExternalOrderQueueAuthority?>(null);return Task.FromResult<ExternalOrderQueueAuthority?>(new(new(t,p,id.Value,s.NotificationId.Value.Value,new(s.Version),s.NotificationState==ExternalNotificationState.PreviewReady?ExternalOrderQueueState.PreviewReady:ExternalOrderQueueState.Queued,s.PreviewEvidenceId,s.ManifestFingerprint,s.ArtifactReceiptFingerprint,s.Protection.ReceiptFingerprint,s.PreviewHash,s.RecipientHash,s.SourceFingerprint,s.TemplateId,s.TemplateVersion,s.ArtifactKeyVersion,s.ArtifactPolicyVersion),s.Manifest with{},s.Artifact with{},s.Protection with{}));}}
    /// <summary>
    /// A missing order, a scope mismatch or a different notification id all give ValidationFailed
    /// rather than a separate not-found outcome, with every count at zero.
    /// </summary>
    Task<ExternalOrderQueueStoreReceipt> IExternalOrderNotificationQueueStore.QueueAsync(ExternalOrderQueueStoreKey k,ExternalOrderQueueStoreCommand c,CancellationToken ct){if(ct.IsCancellationRequested)return Task.FromCanceled<ExternalOrderQueueStoreReceipt>(ct);lock(gate){if(!orders.TryGetValue(k.OrderId,out var s)||s.Seed.TenantId!=k.TenantId||s.Seed.ProjectId!=k.ProjectId||s.NotificationId!=c.NotificationId)return Task.FromResult<ExternalOrderQueueStoreReceipt>(new(ExternalOrderQueueStoreOutcome.ValidationFailed,null,null,k.IntentFingerprint,0,0,0,0));
 // A replay returns the stored receipt with its outcome changed to Replayed. A fingerprint
 // mismatch returns the same stored receipt with the outcome Conflict.
 var op=k.Actor+"|"+k.Command+"|"+k.OperationId;if(s.QueueOps.TryGetValue(op,out var prior))return Task.FromResult(prior.Fingerprint==k.IntentFingerprint?prior.Receipt with{Outcome=ExternalOrderQueueStoreOutcome.Replayed}:prior.Receipt with{Outcome=ExternalOrderQueueStoreOutcome.Conflict});
 // Every stored preview value must match the command exactly, and the state must be PreviewReady.
 // Queuing again under a new operation id therefore fails once the order is Queued.
 if(s.Version!=c.ExpectedVersion.Value||s.NotificationState!=ExternalNotificationState.PreviewReady||s.Manifest is null||s.Artifact is null||s.Protection is null||c.EvidenceId!=s.PreviewEvidenceId||!Fixed(c.ManifestFingerprint,s.ManifestFingerprint)||!Fixed(c.ArtifactReceiptFingerprint,s.ArtifactReceiptFingerprint)||!Fixed(c.ProtectionReceiptFingerprint,s.Protection.ReceiptFingerprint)||!Fixed(c.BodyHash,s.PreviewHash)||!Fixed(c.RecipientHash,s.RecipientHash)||!Fixed(c.SourceFingerprint,s.SourceFingerprint)||c.TemplateId!=s.TemplateId||c.TemplateVersion!=s.TemplateVersion||c.KeyVersion!=s.ArtifactKeyVersion||c.PolicyVersion!=s.ArtifactPolicyVersion)return Task.FromResult<ExternalOrderQueueStoreReceipt>(new(ExternalOrderQueueStoreOutcome.ValidationFailed,null,null,k.IntentFingerprint,0,0,0,0));
 // The state and version change before the snapshot is built, so the snapshot carries the new
 // version. The outbox id comes from the intent fingerprint, and the committed receipt is stored
 // for replay. An exception is mapped to Unavailable.
 try{var now=clock.UtcNow;var id=OutboxId(k.IntentFingerprint);s.NotificationState=ExternalNotificationState.Queued;s.Version++;PhysicalMutationCount++;var snap=new ExternalOrderNotificationQueueSnapshot(k.TenantId,k.ProjectId,k.OrderId.Value,c.NotificationId.Value,new(s.Version),ExternalOrderQueueState.Queued,c.EvidenceId,c.ManifestFingerprint,c.ArtifactReceiptFingerprint,c.ProtectionReceiptFingerprint,c.BodyHash,c.RecipientHash,c.SourceFingerprint,c.TemplateId,c.TemplateVersion,c.KeyVersion,c.PolicyVersion);var outbox=new ExternalOrderSafeOutboxEntry(id,k.TenantId,k.ProjectId,k.OrderId.Value,c.NotificationId.Value,c.EvidenceId,c.ManifestFingerprint,c.ArtifactReceiptFingerprint,c.ProtectionReceiptFingerprint,c.BodyHash,c.RecipientHash,c.SourceFingerprint,c.TemplateId,c.TemplateVersion,c.KeyVersion,c.PolicyVersion,ExternalOrderOutboxState.Pending,k.OperationId,now);var r=new ExternalOrderQueueStoreReceipt(ExternalOrderQueueStoreOutcome.Committed,snap,outbox,k.IntentFingerprint,1,1,1,1);s.QueueOps[op]=(k.IntentFingerprint,r);return Task.FromResult(r);}catch{return Task.FromResult<ExternalOrderQueueStoreReceipt>(new(ExternalOrderQueueStoreOutcome.Unavailable,null,null,k.IntentFingerprint,0,0,0,0));}}}
    /// <summary>
    /// Returns a snapshot only while the order is Queued under the given notification id. After a
    /// cancel or a new preview it returns null.
    /// </summary>
    public Task<ExternalOrderAuthoritySnapshot?> ReadQueuedAsync(TenantId t,ResourceId p,ExternalOrderId id,ExternalNotificationId notificationId,CancellationToken ct){if(ct.IsCancellationRequested)return Task.FromCanceled<ExternalOrderAuthoritySnapshot?>(ct);lock(gate)return Task.FromResult(orders.TryGetValue(id,out var s)&&s.Seed.TenantId==t&&s.Seed.ProjectId==p&&s.NotificationId==notificationId&&s.NotificationState==ExternalNotificationState.Queued?Snap(s):null);}
 /// <summary>
 /// Hashes a fixed prefix plus the fingerprint with SHA-256 and takes the first 16 bytes as a Guid,
 /// so the same intent fingerprint always gives the same outbox id.
 /// </summary>
 private static Guid OutboxId(string fingerprint)=>new(SHA256.HashData(Encoding.UTF8.GetBytes("ExternalOrder.Outbox|"+fingerprint)).AsSpan(0,16));
}
