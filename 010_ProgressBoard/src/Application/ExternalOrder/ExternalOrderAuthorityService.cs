/*
 * Backs a per-task external order panel, covering reading the saved order, listing and checking
 * suppliers, building and staging an encrypted notification preview, queuing the notification and
 * cancelling a queued one. Each entry point checks cancellation, the order id and capability
 * authorization before any store access, and maps each failure to a ServiceResult variant instead
 * of throwing. Writes go through Execute, which fingerprints the intent and accepts the store
 * receipt only when it matches that fingerprint and the expected version exactly. The disposed
 * flag and the protected stager lease are the only shared mutable state, and once DisposeAsync
 * runs, previews fail as authority unavailable.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.ExternalOrder;
namespace ProgressBoard.Application.ExternalOrder;
public sealed class ExternalOrderAuthorityService : IExternalOrderQuery, IExternalOrderCommands, IAsyncDisposable
{
 private readonly IExternalOrderAuthorityStore store;
 private readonly IExternalSupplierAuthorityReader suppliers;
 private readonly IExternalOrderPreviewManifestAuthority manifests;
 /// <summary>
 /// Lease supplying both the protection receipt and the artifact stager used by PreviewAsync, and
 /// disposed once by DisposeAsync.
 /// </summary>
 private readonly IExternalOrderProtectedPreviewStagerLease protectedStager;
 private readonly IExternalOrderServerClock clock;
 private readonly ICapabilityAuthorizer auth;
 private readonly IQueueExternalOrderNotification queue;
 private readonly IExternalOrderQueuedProjectionReader queued;
 /// <summary>
 /// Zero while live; DisposeAsync swaps it to 1 atomically, and TryProtection reads it with
 /// Volatile so a disposed lease is never used for staging.
 /// </summary>
 private int disposed;
 /// <summary>
 /// All eight dependencies are required; any null throws ArgumentNullException.
 /// </summary>
 public ExternalOrderAuthorityService(IExternalOrderAuthorityStore store,IExternalSupplierAuthorityReader suppliers,IExternalOrderPreviewManifestAuthority manifests,IExternalOrderProtectedPreviewStagerLease protectedStager,IExternalOrderServerClock clock,ICapabilityAuthorizer auth,IQueueExternalOrderNotification queue,IExternalOrderQueuedProjectionReader queued)
 {
  this.store=store??throw new ArgumentNullException(nameof(store));
  this.suppliers=suppliers??throw new ArgumentNullException(nameof(suppliers));
  this.manifests=manifests??throw new ArgumentNullException(nameof(manifests));
  this.protectedStager=protectedStager??throw new ArgumentNullException(nameof(protectedStager));
  this.clock=clock??throw new ArgumentNullException(nameof(clock));
  this.auth=auth??throw new ArgumentNullException(nameof(auth));
  this.queue=queue??throw new ArgumentNullException(nameof(queue));
  this.queued=queued??throw new ArgumentNullException(nameof(queued));
 }
 /// <summary>
 /// Checks run in order: cancellation, task id, authorization, then the store read. A snapshot
 /// whose tenant, project or id differs from the request, or whose version is invalid, is reported
 /// as not found rather than returned. Any non-cancellation exception becomes
 /// AUTHORITY-UNAVAILABLE, and the snapshot version travels with the panel for later optimistic
 /// writes.
 /// </summary>
 public async Task<ServiceResult<ExternalOrderPanelSnapshot>> GetPanelAsync(QueryContext q,CancellationToken ct){if(ct.IsCancellationRequested)return Cancel<ExternalOrderPanelSnapshot>();if(!TryParse(q.Screen.TaskId,out var id))return InvalidId<ExternalOrderPanelSnapshot>();var a=Authorize<ExternalOrderPanelSnapshot>(q.Session,q.Screen.Scope,q.RequiredCapabilityCode);if(a!=null)return a;try{var s=await store.ReadAsync(q.Session.Tenant,q.Screen.Scope.Project,id,ct);return s!=null&&SnapshotExact(s,q.Session.Tenant,q.Screen.Scope.Project,id)?new ServiceSucceeded<ExternalOrderPanelSnapshot>(Panel(s),s.Version):NotFound<ExternalOrderPanelSnapshot>();}catch(OperationCanceledException){return Cancel<ExternalOrderPanelSnapshot>();}catch{return Authority<ExternalOrderPanelSnapshot>();}}
 /// <summary>
 /// The order must exist before suppliers are listed. The whole list is rejected as authority
 /// unavailable if it is null, if any entry fails SupplierExact, or if a supplier appears twice;
 /// for example, two receipts with equal Supplier values fail the GroupBy check. Only the supplier,
 /// display name and masked recipient are passed on, tagged with the order version.
 /// </summary>
 public async Task<ServiceResult<IReadOnlyList<ExternalSupplierCandidate>>> GetSupplierCandidatesAsync(QueryContext q,CancellationToken ct){if(ct.IsCancellationRequested)return Cancel<IReadOnlyList<ExternalSupplierCandidate>>();if(!TryParse(q.Screen.TaskId,out var id))return InvalidId<IReadOnlyList<ExternalSupplierCandidate>>();var a=Authorize<IReadOnlyList<ExternalSupplierCandidate>>(q.Session,q.Screen.Scope,q.RequiredCapabilityCode);if(a!=null)return a;ExternalOrderAuthoritySnapshot order;try{order=await store.ReadAsync(q.Session.Tenant,q.Screen.Scope.Project,id,ct);}catch(OperationCanceledException){return Cancel<IReadOnlyList<ExternalSupplierCandidate>>();}catch{return Authority<IReadOnlyList<ExternalSupplierCandidate>>();}if(order==null||!SnapshotExact(order,q.Session.Tenant,q.Screen.Scope.Project,id))return NotFound<IReadOnlyList<ExternalSupplierCandidate>>();try{var r=await suppliers.ListEligibleAsync(q.Session.Tenant,q.Screen.Scope.Project,q.Session.User,q.Screen.Scope,ct);if(ct.IsCancellationRequested)return Cancel<IReadOnlyList<ExternalSupplierCandidate>>();if(r==null||r.Any(x=>!SupplierExact(x,q.Session,q.Screen.Scope))||r.GroupBy(x=>x.Supplier).Any(g=>g.Count()!=1))return Authority<IReadOnlyList<ExternalSupplierCandidate>>();return new ServiceSucceeded<IReadOnlyList<ExternalSupplierCandidate>>(Array.AsReadOnly(r.Select(x=>new ExternalSupplierCandidate(x.Supplier,x.DisplayName,x.MaskedRecipient)).ToArray()),order.Version);}catch(OperationCanceledException){return Cancel<IReadOnlyList<ExternalSupplierCandidate>>();}catch{return Authority<IReadOnlyList<ExternalSupplierCandidate>>();}}
 /// <summary>
 /// Re-verifies the requested supplier against the authority. The receipt must name that same
 /// supplier and pass SupplierExact, or the result is EXT-SUPPLIER-NOT-ALLOWED. The snapshot
 /// already read is handed to Execute as known, so Execute does not read it again.
 /// </summary>
 public async Task<ServiceResult<ExternalOrderPanelSnapshot>> SelectSupplierAsync(SelectExternalSupplierCommand q,CancellationToken ct){var pre=Pre(q.Context,q.OrderId,ct);if(pre!=null)return pre;var read=await Read(q.Context.Session,q.Context.Screen.Scope,q.OrderId,ct);if(read.Result!=null)return read.Result;ExternalSupplierAuthorityReceipt receipt;try{receipt=await suppliers.VerifyEligibleAsync(q.Context.Session.Tenant,q.Context.Screen.Scope.Project,q.Context.Session.User,q.Context.Screen.Scope,q.Supplier,ct);}catch(OperationCanceledException){return Cancel<ExternalOrderPanelSnapshot>();}catch{return Authority<ExternalOrderPanelSnapshot>();}if(ct.IsCancellationRequested)return Cancel<ExternalOrderPanelSnapshot>();if(receipt==null||receipt.Supplier!=q.Supplier||!SupplierExact(receipt,q.Context.Session,q.Context.Screen.Scope))return Validation<ExternalOrderPanelSnapshot>("EXT-SUPPLIER-NOT-ALLOWED","選択した外注先は利用できません。");return await Execute(q.Context,q.OrderId,new ExternalOrderStoreCommand(ExternalOrderStoreCommandKind.SelectSupplier,receipt,null,null,null,null),ct,read.Value);}
 public async Task<ServiceResult<ExternalOrderPanelSnapshot>> PreviewAsync(PreviewExternalNotificationCommand q,CancellationToken ct)
 {
  // Delivery details are validated before any store read, so malformed input never reaches the
  // store or the authority.
  var pre=Pre(q.Context,q.OrderId,ct);if(pre!=null)return pre;if(!ExternalOrderDeliveryDetails.IsValid(q.DeliveryDetails))return Validation<ExternalOrderPanelSnapshot>("EXT-DELIVERY-DETAILS-INVALID","行先と予定日時を確認してください。");
  var read=await Read(q.Context.Session,q.Context.Screen.Scope,q.OrderId,ct);if(read.Result!=null)return read.Result;var saved=read.Value;
  // Protection is checked before any supplier, manifest or staging call; an expired or invalid
  // receipt, or a disposed lease, stops the preview here.
  if(!TryProtection(q.Context,out var stager))return Authority<ExternalOrderPanelSnapshot>();
  // A preview needs a supplier already saved by SelectSupplierAsync.
  if(saved.Supplier is null)return Validation<ExternalOrderPanelSnapshot>("EXT-STATE-INVALID","現在の状態では操作できません。");
  // Re-verifies the saved supplier, not a caller-supplied one. If its authority version or
  // fingerprint changed since it was selected, SavedSupplierExact fails and the result is
  // EXT-SUPPLIER-STALE.
  ExternalSupplierAuthorityReceipt verified;try{verified=await suppliers.VerifyEligibleAsync(q.Context.Session.Tenant,q.Context.Screen.Scope.Project,q.Context.Session.User,q.Context.Screen.Scope,saved.Supplier,ct);}catch(OperationCanceledException){return Cancel<ExternalOrderPanelSnapshot>();}catch{return Authority<ExternalOrderPanelSnapshot>();}if(ct.IsCancellationRequested)return Cancel<ExternalOrderPanelSnapshot>();if(verified==null||!SupplierExact(verified,q.Context.Session,q.Context.Screen.Scope)||!SavedSupplierExact(saved,verified))return Validation<ExternalOrderPanelSnapshot>("EXT-SUPPLIER-STALE","外注先authorityが変更されています。");
  // The manifest is built from the freshly verified receipt and must echo the requested delivery
  // details exactly, as well as pass ManifestExact.
  ExternalOrderPreviewManifestReceipt manifest;try{manifest=await manifests.BuildAsync(q.Context.Session.Tenant,q.Context.Screen.Scope.Project,q.Context.Session.User,q.Context.Screen.Scope,q.OrderId,q.Context.OperationId,verified,q.DeliveryDetails,ct);}catch(OperationCanceledException){return Cancel<ExternalOrderPanelSnapshot>();}catch{return Authority<ExternalOrderPanelSnapshot>();}if(ct.IsCancellationRequested)return Cancel<ExternalOrderPanelSnapshot>();if(manifest==null||!ManifestExact(manifest,q.Context,saved,verified)||manifest.DeliveryDetails!=q.DeliveryDetails)return Validation<ExternalOrderPanelSnapshot>("EXT-PREVIEW-MANIFEST-INVALID","通知previewを確認できません。");
  // stager is non-null here because TryProtection returned true only with a non-null stager. The
  // staged artifact must be bound to this manifest and operation.
  ExternalOrderPreviewArtifactReceipt artifact;try{artifact=await stager!.StageAsync(manifest,ct);}catch(OperationCanceledException){return Cancel<ExternalOrderPanelSnapshot>();}catch{return Authority<ExternalOrderPanelSnapshot>();}if(ct.IsCancellationRequested)return Cancel<ExternalOrderPanelSnapshot>();if(artifact==null||!ArtifactExact(artifact,manifest,q.Context))return Validation<ExternalOrderPanelSnapshot>("EXT-PREVIEW-ARTIFACT-INVALID","暗号化preview artifactを確認できません。");
  // The protection receipt is read again after staging and stored with the command; a throw here
  // maps to authority unavailable.
  ExternalOrderPreviewProtectionReceipt protection;try{protection=protectedStager.Receipt;}catch{return Authority<ExternalOrderPanelSnapshot>();}return await Execute(q.Context,q.OrderId,new ExternalOrderStoreCommand(ExternalOrderStoreCommandKind.Preview,verified,manifest,artifact,protection,null),ct,saved);
 }
 /// <summary>
 /// Returns false, with stager null, when disposed, when the receipt is not valid for this session
 /// and scope at the current clock time, when the lease has no stager, or on any exception.
 /// </summary>
 private bool TryProtection(CommandContext q,out IExternalOrderPreviewArtifactStager? stager)
 {stager=null;if(Volatile.Read(ref disposed)!=0)return false;try{var r=protectedStager.Receipt;var now=clock.UtcNow;if(!ExternalOrderPreviewProtectionAuthority.IsValid(r,q.Session,q.Screen.Scope,now))return false;stager=protectedStager.Stager;return stager is not null;}catch{return false;}}
 /// <summary>
 /// Interlocked.Exchange ensures the lease is disposed at most once, even under concurrent calls.
 /// </summary>
 public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref disposed,1)==0)await protectedStager.DisposeAsync();}
 /// <summary>
 /// Sending does not go through Execute; the queue performs the write against the caller's expected
 /// version. Any queue exception maps to EXT-OUTCOME-UNKNOWN rather than authority unavailable,
 /// since the request may already have been queued.
 /// </summary>
 public async Task<ServiceResult<ExternalOrderPanelSnapshot>> SendAsync(SendExternalNotificationCommand q,CancellationToken ct){var pre=Pre(q.Context,q.OrderId,ct);if(pre!=null)return pre;QueueExternalOrderNotificationResult result;try{result=await queue.QueueAsync(new QueueExternalOrderNotificationRequest(q.Context.Session,q.Context.Screen.Scope,q.OrderId,q.NotificationId,q.Context.OperationId,q.Context.ExpectedVersion),ct);}catch{return Unknown();}
  // Non-ready results map to fixed outcomes; a conflict reports the caller's expected version, and
  // unrecognised result types fall to Unknown.
  if(result is not QueueExternalOrderNotificationReady ready)
  return result switch{
  QueueExternalOrderNotificationCancelled=>Cancel<ExternalOrderPanelSnapshot>(),
  QueueExternalOrderNotificationConflict=>new ServiceConflict<ExternalOrderPanelSnapshot>(new("VERSION-CONFLICT","別の変更が先に保存されています。"),q.Context.ExpectedVersion),
  QueueExternalOrderNotificationBlocked=>Validation<ExternalOrderPanelSnapshot>("EXT-STATE-INVALID","現在の状態では操作できません。"),
  QueueExternalOrderNotificationUnavailable=>Authority<ExternalOrderPanelSnapshot>(),
  _=>Unknown()};
  // Reads back the queued projection so the returned panel reflects persisted state; failure to
  // read it is also treated as an unknown outcome.
  ExternalOrderAuthoritySnapshot? projection;try{projection=await queued.ReadQueuedAsync(q.Context.Session.Tenant,q.Context.Screen.Scope.Project,q.OrderId,q.NotificationId,ct);}catch{return Unknown();}
  // The projection must match the queue snapshot field for field before it is shown.
  return !QueuedExact(projection,ready.Snapshot,q)?Unknown():new ServiceSucceeded<ExternalOrderPanelSnapshot>(Panel(projection!),projection!.Version);}
 /// <summary>
 /// The order id comes from the screen's TaskId, not from the command; Execute then runs the
 /// command checks and reads the snapshot itself, since no known snapshot is passed.
 /// </summary>
 public Task<ServiceResult<ExternalOrderPanelSnapshot>> CancelQueuedAsync(CancelQueuedExternalNotificationCommand q,CancellationToken ct){if(!TryParse(q.Context.Screen.TaskId,out var id))return Task.FromResult<ServiceResult<ExternalOrderPanelSnapshot>>(InvalidId<ExternalOrderPanelSnapshot>());return Execute(q.Context,id,new ExternalOrderStoreCommand(ExternalOrderStoreCommandKind.CancelQueued,null,null,null,null,q.NotificationId),ct);}
 /// <summary>
 /// Pre runs again here so that CancelQueuedAsync, which calls nothing else first, gets the same
 /// checks. The snapshot is read unless the caller supplied one. Store exceptions map to Unknown
 /// because the write may have committed.
 /// </summary>
 private async Task<ServiceResult<ExternalOrderPanelSnapshot>> Execute(CommandContext q,ExternalOrderId id,ExternalOrderStoreCommand c,CancellationToken ct,ExternalOrderAuthoritySnapshot? known=null)
 {var pre=Pre(q,id,ct);if(pre!=null)return pre;var saved=known is null?await Read(q.Session,q.Screen.Scope,id,ct):new ReadResult(known,null);if(saved.Result!=null)return saved.Result;if(!Validate(saved.Value!,c))return Validation<ExternalOrderPanelSnapshot>("EXT-STATE-INVALID","現在の状態では操作できません。");var intent=Intent(q,id,c);ExternalOrderStoreReceipt receipt;try{receipt=await store.ExecuteAsync(new ExternalOrderStoreKey(q.Session.Tenant,q.Screen.Scope.Project,id,q.Session.User,q.RequiredCapabilityCode,q.OperationId,q.ExpectedVersion,intent),c,ct);}catch{return Unknown();}
  // A conflict reports the store's current version when the receipt carries a snapshot, otherwise
  // the caller's expected version. Committed and Replayed are both accepted only when SuccessExact
  // confirms that the receipt belongs to this intent.
  return receipt.Outcome switch{
   ExternalOrderStoreOutcome.Conflict=>new ServiceConflict<ExternalOrderPanelSnapshot>(new("VERSION-CONFLICT","別の変更が先に保存されています。"),receipt.Snapshot?.Version??q.ExpectedVersion),
   ExternalOrderStoreOutcome.ValidationFailed=>Validation<ExternalOrderPanelSnapshot>("EXT-STATE-INVALID","現在の状態では操作できません。"),
   ExternalOrderStoreOutcome.NotFound=>NotFound<ExternalOrderPanelSnapshot>(),
   ExternalOrderStoreOutcome.Unavailable=>Authority<ExternalOrderPanelSnapshot>(),
   ExternalOrderStoreOutcome.Committed or ExternalOrderStoreOutcome.Replayed=>!SuccessExact(receipt,q,id,intent)?Unknown():new ServiceSucceeded<ExternalOrderPanelSnapshot>(Panel(receipt.Snapshot!),receipt.Snapshot!.Version),
   _=>Unknown()};}
 /// <summary>
 /// Returns null only when the token is live, the order id is non-empty, the operation id and
 /// expected version are valid, and authorization allows the capability.
 /// </summary>
 private ServiceResult<ExternalOrderPanelSnapshot>? Pre(CommandContext q,ExternalOrderId id,CancellationToken ct){if(ct.IsCancellationRequested)return Cancel<ExternalOrderPanelSnapshot>();if(id.Value==Guid.Empty||!q.OperationId.IsValid||!q.ExpectedVersion.IsValid)return Validation<ExternalOrderPanelSnapshot>("INVALID-COMMAND","操作情報を確認できません。");return Authorize<ExternalOrderPanelSnapshot>(q.Session,q.Screen.Scope,q.RequiredCapabilityCode);}
 /// <summary>
 /// Exactly one of Value or Result is set; a snapshot for another tenant, project or id counts as
 /// not found.
 /// </summary>
 private async Task<ReadResult> Read(ActiveSession session,ResourceKey scope,ExternalOrderId id,CancellationToken ct){try{var s=await store.ReadAsync(session.Tenant,scope.Project,id,ct);return s==null||!SnapshotExact(s,session.Tenant,scope.Project,id)?new(null,NotFound<ExternalOrderPanelSnapshot>()):new(s,null);}catch(OperationCanceledException){return new(null,Cancel<ExternalOrderPanelSnapshot>());}catch{return new(null,Authority<ExternalOrderPanelSnapshot>());}}
 /// <summary>
 /// Preflight per command kind. SelectSupplier must carry no manifest or protection. Preview needs
 /// a saved supplier and all four evidence parts, and is refused while the notification outcome is
 /// unknown. CancelQueued requires the Queued state with the same notification id. Any other kind
 /// is rejected.
 /// </summary>
 private static bool Validate(ExternalOrderAuthoritySnapshot s,ExternalOrderStoreCommand c)=>c.Kind switch{
  ExternalOrderStoreCommandKind.SelectSupplier=>c.VerifiedSupplier!=null&&c.PreviewManifest==null&&c.PreviewProtection==null,
  ExternalOrderStoreCommandKind.Preview=>s.Supplier!=null&&c.VerifiedSupplier!=null&&c.PreviewManifest!=null&&c.PreviewArtifact!=null&&c.PreviewProtection!=null&&s.NotificationState!=ExternalNotificationState.OutcomeUnknown,
  ExternalOrderStoreCommandKind.CancelQueued=>s.NotificationState==ExternalNotificationState.Queued&&s.NotificationId==c.NotificationId,
  _=>false};
 /// <summary>
 /// The projection must be exactly one version past the caller's expectation (expected 7 requires
 /// version 8) and must agree with the queue snapshot on evidence id, every fingerprint and hash,
 /// the template and the key and policy versions.
 /// </summary>
 private static bool QueuedExact(ExternalOrderAuthoritySnapshot? p,ExternalOrderNotificationQueueSnapshot q,SendExternalNotificationCommand c)=>p!=null&&p.TenantId==c.Context.Session.Tenant&&p.ProjectId==c.Context.Screen.Scope.Project&&p.OrderId==c.OrderId&&p.NotificationId==c.NotificationId&&p.NotificationState==ExternalNotificationState.Queued&&p.Version==q.Version&&p.Version.Value==c.Context.ExpectedVersion.Value+1&&p.PreviewEvidenceId==q.EvidenceId&&Fixed(p.ManifestFingerprint,q.ManifestFingerprint)&&Fixed(p.ArtifactReceiptFingerprint,q.ArtifactReceiptFingerprint)&&Fixed(p.PreviewContentHash,q.BodyHash)&&Fixed(p.RecipientHash,q.RecipientHash)&&Fixed(p.SourceFingerprint,q.SourceFingerprint)&&p.TemplateId==q.TemplateId&&p.TemplateVersion==q.TemplateVersion&&p.ArtifactKeyVersion==q.KeyVersion&&p.ArtifactPolicyVersion==q.PolicyVersion;
 /// <summary>
 /// The receipt must belong to this tenant, project, actor and scope and be both active and
 /// eligible. Identity strings must be canonical, the authority version must equal the supplier
 /// version, the fingerprint must be a 64-character uppercase hex hash, and the display fields must
 /// not be blank.
 /// </summary>
 private static bool SupplierExact(ExternalSupplierAuthorityReceipt r,ActiveSession s,ResourceKey scope)=>r.TenantId==s.Tenant&&r.ProjectId==scope.Project&&r.ActorUserId==s.User&&r.Scope==scope&&r.IsActive&&r.IsEligible&&Canonical(r.Supplier.Authority)&&Canonical(r.Supplier.PartnerId)&&Canonical(r.Supplier.BranchId)&&Canonical(r.Supplier.ContactId)&&Canonical(r.Supplier.Version)&&Canonical(r.AuthorityVersion)&&r.AuthorityVersion==r.Supplier.Version&&Hash(r.Fingerprint)&&!string.IsNullOrWhiteSpace(r.DisplayName)&&!string.IsNullOrWhiteSpace(r.MaskedRecipient);
 private static bool SavedSupplierExact(ExternalOrderAuthoritySnapshot s,ExternalSupplierAuthorityReceipt r)=>s.Supplier==r.Supplier&&s.SupplierAuthorityVersion==r.AuthorityVersion&&Fixed(s.SupplierAuthorityFingerprint,r.Fingerprint);
 /// <summary>
 /// Beyond the binding checks, the manifest fingerprint is recomputed through ManifestHash and must
 /// equal the stored one, so any altered field is detected.
 /// </summary>
 private static bool ManifestExact(ExternalOrderPreviewManifestReceipt m,CommandContext q,ExternalOrderAuthoritySnapshot s,ExternalSupplierAuthorityReceipt r)=>m.TenantId==q.Session.Tenant&&m.ProjectId==q.Screen.Scope.Project&&m.OrderId==s.OrderId&&m.ActorUserId==q.Session.User&&m.Scope==q.Screen.Scope&&m.OperationId==q.OperationId&&m.Supplier==s.Supplier&&m.Supplier==r.Supplier&&Fixed(m.SupplierFingerprint,r.Fingerprint)&&ExternalOrderDeliveryDetails.IsValid(m.DeliveryDetails)&&Canonical(m.TemplateId)&&Canonical(m.TemplateVersion)&&Hash(m.SourceFingerprint)&&Hash(m.BodyHash)&&Hash(m.RecipientHash)&&Hash(m.ManifestFingerprint)&&Fixed(m.ManifestFingerprint,ManifestHash(m));
 private static string ManifestHash(ExternalOrderPreviewManifestReceipt m)=>ExternalOrderPreviewManifestHash.Compute(m);
 /// <summary>
 /// The artifact must be staged no later than now, still unexpired, and live for at most 15
 /// minutes; staged 10:00 and expiring 10:20 is rejected. Its receipt fingerprint is recomputed
 /// with ArtifactHash.
 /// </summary>
 private bool ArtifactExact(ExternalOrderPreviewArtifactReceipt a,ExternalOrderPreviewManifestReceipt m,CommandContext q){var now=clock.UtcNow;return a.SchemaVersion=="nws/external-order-preview-artifact/v1"&&a.TenantId==m.TenantId&&a.ProjectId==m.ProjectId&&a.OrderId==m.OrderId&&a.ActorUserId==m.ActorUserId&&a.Scope==m.Scope&&a.OperationId==m.OperationId&&a.OperationId==q.OperationId&&a.EvidenceId!=Guid.Empty&&Fixed(a.ManifestFingerprint,m.ManifestFingerprint)&&Fixed(a.BodyHash,m.BodyHash)&&Fixed(a.RecipientHash,m.RecipientHash)&&a.ProtectionAlgorithm=="AES-256-GCM"&&Canonical(a.KeyVersion)&&Canonical(a.ProtectionPolicyVersion)&&Hash(a.CiphertextHash)&&a.StagedAtUtc<=now&&a.ExpiresAtUtc>now&&a.ExpiresAtUtc>a.StagedAtUtc&&a.ExpiresAtUtc-a.StagedAtUtc<=TimeSpan.FromMinutes(15)&&a.IsEncrypted&&a.IsAccessControlled&&a.IsCustomerScoped&&a.IsKeySeparated&&!a.PlaintextFallbackUsed&&Hash(a.ReceiptFingerprint)&&Fixed(a.ReceiptFingerprint,ArtifactHash(a));}
 /// <summary>
 /// SHA-256 over a JSON object with these fields in fixed order, with timestamps converted to UTC
 /// first so equal instants in different offsets hash alike. Convert.ToHexString yields uppercase
 /// hex, which is the form Hash accepts.
 /// </summary>
 internal static string ArtifactHash(ExternalOrderPreviewArtifactReceipt a)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{a.SchemaVersion,TenantId=a.TenantId.Value,ProjectId=a.ProjectId.Value,OrderId=a.OrderId.Value,ActorUserId=a.ActorUserId.Value,ScopeTenant=a.Scope.Tenant.Value,ScopeProject=a.Scope.Project.Value,ScopeResource=a.Scope.Resource.Value,OperationId=a.OperationId.Value,a.EvidenceId,a.ManifestFingerprint,a.BodyHash,a.RecipientHash,a.ProtectionAlgorithm,a.KeyVersion,a.ProtectionPolicyVersion,a.CiphertextHash,StagedAtUtc=a.StagedAtUtc.ToUniversalTime(),ExpiresAtUtc=a.ExpiresAtUtc.ToUniversalTime(),a.IsEncrypted,a.IsAccessControlled,a.IsCustomerScoped,a.IsKeySeparated,a.PlaintextFallbackUsed})));
 private static bool SnapshotExact(ExternalOrderAuthoritySnapshot s,TenantId t,ResourceId p,ExternalOrderId id)=>s.TenantId==t&&s.ProjectId==p&&s.OrderId==id&&s.Version.IsValid;
 /// <summary>
 /// A success must advance the version by exactly one, echo the intent fingerprint, report a single
 /// physical mutation, and write no mail or outbox rows.
 /// </summary>
 private static bool SuccessExact(ExternalOrderStoreReceipt r,CommandContext q,ExternalOrderId id,string intent)=>r.Snapshot!=null&&SnapshotExact(r.Snapshot,q.Session.Tenant,q.Screen.Scope.Project,id)&&r.Snapshot.Version.Value==q.ExpectedVersion.Value+1&&r.IntentFingerprint==intent&&r.PhysicalMutationCount==1&&r.MailRows==0&&r.OutboxRows==0;
 /// <summary>
 /// Null means allowed. A denial carries the code "AUTH-" followed by the decision's reason, and an
 /// authorizer exception maps to AUTHORITY-UNAVAILABLE.
 /// </summary>
 private ServiceResult<T>? Authorize<T>(ActiveSession s,ResourceKey r,string c){try{var d=auth.Authorize(s,r,c);return d.Allowed?null:new ServiceAuthorityUnavailable<T>(new("AUTH-"+d.Reason,"この操作は許可されていません。"));}catch{return Authority<T>();}}
 /// <summary>
 /// When the outcome is unknown, an explanatory message is set and the first three action flags are
 /// false. The second flag also needs a saved supplier, the third needs PreviewReady, and the last
 /// is true whenever the state is Queued. A blank supplier display falls back to a placeholder
 /// label.
 /// </summary>
 private static ExternalOrderPanelSnapshot Panel(ExternalOrderAuthoritySnapshot s){var unknown=s.NotificationState==ExternalNotificationState.OutcomeUnknown;return new(s.OrderId,s.Supplier,string.IsNullOrWhiteSpace(s.SupplierDisplay)?"未選択":s.SupplierDisplay,s.MaskedRecipientDisplay,s.NotificationId,s.NotificationState,unknown?"送信結果を管理者が確認中です。":"",!unknown,s.Supplier!=null&&!unknown,s.NotificationState==ExternalNotificationState.PreviewReady&&!unknown,s.NotificationState==ExternalNotificationState.Queued);}
 /// <summary>
 /// Deterministic uppercase hex SHA-256 over a schema tag, the caller identity, the capability, the
 /// operation id, the expected version and the whole command. Identical inputs give the same
 /// fingerprint, which SuccessExact compares with the store receipt.
 /// </summary>
 private static string Intent(CommandContext q,ExternalOrderId id,ExternalOrderStoreCommand c)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{SchemaVersion="nws/external-order-command/v3",Tenant=q.Session.Tenant.ToString(),Project=q.Screen.Scope.Project.ToString(),OrderId=id.Value,User=q.Session.User.ToString(),Capability=q.RequiredCapabilityCode,OperationId=q.OperationId.ToString(),ExpectedVersion=q.ExpectedVersion.Value,Command=c})));
 /// <summary>
 /// A missing or None resource id yields false and a default id.
 /// </summary>
 private static bool TryParse(ResourceId? x,out ExternalOrderId id){if(x.HasValue&&!x.Value.IsNone){id=new(x.Value.Value);return true;}id=default;return false;}
 /// <summary>
 /// Non-blank and without leading or trailing whitespace; " A" and "A " both fail.
 /// </summary>
 private static bool Canonical(string? x)=>!string.IsNullOrWhiteSpace(x)&&x==x.Trim();
 /// <summary>
 /// Exactly 64 characters of 0-9 or A-F; lowercase hex is rejected.
 /// </summary>
 private static bool Hash(string x)=>x.Length==64&&x.All(c=>(c>='0'&&c<='9')||(c>='A'&&c<='F'));
 /// <summary>
 /// Unequal lengths return false early; equal lengths are compared byte by byte in time that does
 /// not depend on where they differ.
 /// </summary>
 private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
 private static ServiceValidationFailed<T> Validation<T>(string c,string m)=>new(new(c,m));
 private static ServiceValidationFailed<T> InvalidId<T>()=>Validation<T>("INVALID-TASK-ID","TaskIDを確認できません。");
 private static ServiceValidationFailed<T> NotFound<T>()=>Validation<T>("EXT-ORDER-NOT-FOUND","外部発注Taskを確認できません。");
 private static ServiceAuthorityUnavailable<T> Authority<T>()=>new(new("AUTHORITY-UNAVAILABLE","authorityを確認できません。"));
 /// <summary>
 /// Used wherever the store or queue may have applied a change that this service cannot confirm.
 /// </summary>
 private static ServiceAuthorityUnavailable<ExternalOrderPanelSnapshot> Unknown()=>new(new("EXT-OUTCOME-UNKNOWN","保存結果を確認できません。"));
 private static ServiceCancelled<T> Cancel<T>()=>new(new("CANCELLED","処理を取り消しました。"));
 /// <summary>
 /// Carries either a snapshot or the failure result to return from Read.
 /// </summary>
 private sealed record ReadResult(ExternalOrderAuthoritySnapshot? Value,ServiceResult<ExternalOrderPanelSnapshot>? Result);
}
