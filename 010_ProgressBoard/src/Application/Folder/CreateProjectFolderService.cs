/*
 * Creates one project folder node through a fixed chain: request and session checks, capability
 * authorization, kind-specific receipt rules, id reservation, node construction, then a store
 * write whose receipt is cross-checked. Each rejection is reported as a result record with a fixed
 * code. One intent hash feeds both the reservation key and the final receipt comparison. The clock
 * is read once, after authorization, and that instant goes to every receipt verification.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Folder;

namespace ProgressBoard.Application.Folder;

/// <summary>
/// OutcomeUnknown alone also carries the operation id, because it is returned when the store write
/// may or may not have taken effect.
/// </summary>
public abstract record CreateProjectFolderResult;
public sealed record CreateProjectFolderReady(ResourceId NodeId, EntityVersion Version, string Name, ProjectFolderNodeKind Kind):CreateProjectFolderResult;
public sealed record CreateProjectFolderDenied(string Code):CreateProjectFolderResult;
public sealed record CreateProjectFolderInvalid(string Code):CreateProjectFolderResult;
public sealed record CreateProjectFolderConflict(string Code):CreateProjectFolderResult;
public sealed record CreateProjectFolderUnavailable(string Code):CreateProjectFolderResult;
public sealed record CreateProjectFolderOutcomeUnknown(string Code,OperationId OperationId):CreateProjectFolderResult;
public sealed record CreateProjectFolderCancelled(string Code):CreateProjectFolderResult;

/// <summary>Transactional folder creation service.</summary>
public sealed class CreateProjectFolderService{
 public const string CreateCapability="Folder.Create";
 private readonly ICapabilityAuthorizer auth;private readonly IProjectFolderReceiptVerifier verifier;private readonly IFolderNodeIdAllocator allocator;private readonly IProjectFolderAtomicRepository repo;private readonly Func<DateTimeOffset> clock;
 /// <summary>
 /// Without an injected clock, the current UTC time is used as the instant passed to receipt
 /// verification.
 /// </summary>
 public CreateProjectFolderService(ICapabilityAuthorizer auth,IProjectFolderReceiptVerifier verifier,IFolderNodeIdAllocator allocator,IProjectFolderAtomicRepository repo,Func<DateTimeOffset>? clock=null){this.auth=auth;this.verifier=verifier;this.allocator=allocator;this.repo=repo;this.clock=clock??(()=>DateTimeOffset.UtcNow);}    public async Task<CreateProjectFolderResult> ExecuteAsync(CreateProjectFolderRequest q,CancellationToken ct){
   // Cancellation is checked only here, before any dependency is called. The scope's project must
   // equal its resource, so the scope has to target the project itself.
   if(ct.IsCancellationRequested)return new CreateProjectFolderCancelled("FOLDER_CANCELLED"); if(q?.Session is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||q.ProjectScope.Project!=q.ProjectScope.Resource||!q.OperationId.IsValid)return Deny();
   // An authorizer exception becomes Unavailable, while an explicit refusal becomes Deny.
   AuthorizationDecision d;try{d=auth.Authorize(q.Session,q.ProjectScope,CreateCapability);}catch{return Unavailable();}if(!d.Allowed)return Deny();var now=clock();
   // The kind decides which receipts must be present: ProjectRoot takes none, Major takes both
   // parent and major, and User takes only a parent and needs UserExplicit. Any other enum value
   // is invalid.
   bool ok=q.Kind switch{ProjectFolderNodeKind.ProjectRoot=>q.ParentReceipt is null&&q.MajorReceipt is null&&!q.UserExplicit,ProjectFolderNodeKind.Major=>q.ParentReceipt is not null&&q.MajorReceipt is not null&&!q.UserExplicit,ProjectFolderNodeKind.User=>q.ParentReceipt is not null&&q.MajorReceipt is null&&q.UserExplicit,_=>false}; if(!ok)return Invalid();
   // The parent receipt must verify and grant both read and write. The major receipt only has to
   // verify.
   if(q.ParentReceipt is not null&&(!verifier.Verify(q.ParentReceipt,q.Session.Tenant,q.ProjectScope.Project,now)||!q.ParentReceipt.CanRead||!q.ParentReceipt.CanWrite))return Invalid(); if(q.MajorReceipt is not null&&!verifier.Verify(q.MajorReceipt,q.Session.Tenant,q.ProjectScope.Project,now))return Invalid();
   var intent=Intent(q);var key=new FolderNodeReservationKey(q.Session.Tenant,q.Session.User,CreateCapability,q.OperationId,intent);FolderNodeReservation reservation;try{reservation=await allocator.ReserveAsync(key,ct);}catch{return Unavailable();}
   // A stored fingerprint that differs from this request's intent means the operation id is
   // already bound to a different request, so it counts as a conflict.
   if(reservation.Outcome==FolderNodeReservationOutcome.Conflict||reservation.IntentFingerprint!=intent||reservation.NodeId.IsNone)return Conflict();
   // Root nodes point at the project and get a hash of tenant and project. Major nodes copy the
   // major receipt's id and fingerprint. User nodes get ResourceId.None and an empty fingerprint.
   var authorityId=q.Kind==ProjectFolderNodeKind.ProjectRoot?q.ProjectScope.Project:(q.Kind==ProjectFolderNodeKind.Major?q.MajorReceipt!.MajorId:ResourceId.None);var fingerprint=q.Kind==ProjectFolderNodeKind.ProjectRoot?Hash(new{Scheme="nws/folder-root-authority/v1",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString()}):(q.Kind==ProjectFolderNodeKind.Major?q.MajorReceipt!.Fingerprint:"");
   ProjectFolderNode node;try{node=new ProjectFolderNode(q.Session.Tenant,q.ProjectScope.Project,reservation.NodeId,q.Kind,q.ParentReceipt?.FolderNodeId??ResourceId.None,authorityId,fingerprint,q.DisplayName,reservation.StorageSegment,new EntityVersion(1));}catch{return Invalid();}
   // Once the write has been attempted, an exception cannot show whether it committed, so it
   // yields OutcomeUnknown rather than Unavailable.
   ProjectFolderStoreReceipt receipt;try{receipt=await repo.CreateAsync(key,node,ct);}catch{return Unknown(q.OperationId);}
   if(receipt.Outcome==ProjectFolderStoreOutcome.Conflict)return Conflict(); if(receipt.Outcome==ProjectFolderStoreOutcome.Unavailable)return Unavailable();
   // Ready requires the receipt to echo this node's id, kind, authority, canonical name, operation
   // id and intent, at version 1 with exactly one identity and one journal event. Any mismatch is
   // reported as OutcomeUnknown.
   return receipt.NodeId==node.NodeId&&receipt.Version.Value==1&&receipt.IdentityKind==node.Kind&&receipt.AuthorityEntityId==node.AuthorityEntityId&&receipt.CanonicalName==node.CanonicalName&&receipt.OperationId==q.OperationId&&receipt.IntentFingerprint==intent&&receipt.IdentityCount==1&&receipt.JournalEventCount==1?new CreateProjectFolderReady(receipt.NodeId,receipt.Version,node.DisplayName,node.Kind):Unknown(q.OperationId);
 }
 /// <summary>
 /// Absent receipt fields serialize as JSON null, so identical requests hash identically. Hash is
 /// SHA-256 over the JSON UTF-8 bytes, written as 64 uppercase hex characters. Renaming or adding a
 /// member of these anonymous objects changes every hash.
 /// </summary>
 private static string Intent(CreateProjectFolderRequest q){return Hash(new{Scheme="nws/folder-create/v1",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString(),Kind=q.Kind.ToString(),q.DisplayName,ParentNodeId=q.ParentReceipt?.FolderNodeId.ToString(),ParentVersion=q.ParentReceipt?.Version.Value,ParentKind=q.ParentReceipt?.Kind.ToString(),ParentFingerprint=q.ParentReceipt?.Fingerprint,ParentCanRead=q.ParentReceipt?.CanRead,ParentCanWrite=q.ParentReceipt?.CanWrite,MajorId=q.MajorReceipt?.MajorId.ToString(),MajorVersion=q.MajorReceipt?.Version.Value,MajorFingerprint=q.MajorReceipt?.Fingerprint,q.UserExplicit});} private static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));private static CreateProjectFolderDenied Deny()=>new("FOLDER_DENIED");private static CreateProjectFolderInvalid Invalid()=>new("FOLDER_INVALID");private static CreateProjectFolderConflict Conflict()=>new("FOLDER_CONFLICT");private static CreateProjectFolderUnavailable Unavailable()=>new("FOLDER_UNAVAILABLE");private static CreateProjectFolderOutcomeUnknown Unknown(OperationId op)=>new("FOLDER_OUTCOME_UNKNOWN",op);
}
