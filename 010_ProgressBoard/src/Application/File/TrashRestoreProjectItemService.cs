/*
 * Trashes or restores one project item, and serves two read-only listings. A mutation runs in a
 * fixed order: session and scope checks, capability authorization, receipt verification, an intent
 * fingerprint, and for Trash a trash-record reservation. The request then goes to the atomic
 * repository, and the receipt it returns is accepted only if every expected field matches. Each
 * failure maps to a typed result carrying a fixed code. A repository receipt that does not match
 * becomes OutcomeUnknown rather than success.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.Json.Serialization;
using ProgressBoard.Core.Identity; using ProgressBoard.Core.Session; using ProgressBoard.Domain.Common; using ProgressBoard.Domain.File;
namespace ProgressBoard.Application.File;
public sealed class TrashRestoreProjectItemService{
    readonly ICapabilityAuthorizer auth; readonly ITrashRestoreAuthorityVerifier verifier; readonly ITrashRecordReservationStore reservations;
    readonly IHiddenTrashAtomicRepository repo; readonly IHiddenTrashProjectionReader reader; readonly Func<DateTimeOffset> clock;
    public TrashRestoreProjectItemService(ICapabilityAuthorizer auth, ITrashRestoreAuthorityVerifier verifier, ITrashRecordReservationStore reservations,
        IHiddenTrashAtomicRepository repo, IHiddenTrashProjectionReader reader, Func<DateTimeOffset>? clock=null){
        // When no clock is supplied, the current UTC time is used, so tests can pin the instant
        // that receipts and retention are checked against.
        this.auth=auth;this.verifier=verifier;this.reservations=reservations;this.repo=repo;this.reader=reader;this.clock=clock??(()=>DateTimeOffset.UtcNow);
    }
    public async Task<TrashRestoreProjectItemResult> ExecuteAsync(TrashRestoreProjectItemRequest q,CancellationToken ct){
        // Cancellation is checked here up front; after this point the token is only passed to the
        // awaited store calls.
        if(ct.IsCancellationRequested)return new TrashRestoreProjectItemCancelled("TRASH_CANCELLED");
        // The scope must be complete, in the session's tenant, and project-level, meaning its
        // Resource equals its Project.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||
           q.ProjectScope.Project!=q.ProjectScope.Resource||!q.OperationId.IsValid)return Denied();
        // Any command other than Trash is authorized as Item.Restore.
        var cap=q.Command==TrashRestoreCommand.Trash?"Item.Trash":"Item.Restore";AuthorizationDecision gate;
        // An exception from the authorizer yields Unavailable, not Denied.
        try{gate=auth.Authorize(q.Session,q.ProjectScope,cap);}catch{return Unavailable();}
        // The time is read once, so every receipt verification and the retention check use the
        // same instant.
        if(!gate.Allowed)return Denied(); var now=clock(); HiddenTrashRecord? rec=null;
        try{
            // Trash requires that there is no trash-record receipt, the item is Active, the item
            // sits under the verified parent, and a folder has no children and no references.
            // Restore checks go through RestoreAuthority. Any exception here becomes Invalid.
            if(q.ItemReceipt is null||q.ParentReceipt is null||q.PolicyReceipt is null||!verifier.Verify(q.ItemReceipt,q.Session.Tenant,q.ProjectScope.Project,now)||
               !verifier.Verify(q.ParentReceipt,q.Session.Tenant,q.ProjectScope.Project,now)||!verifier.Verify(q.PolicyReceipt,q.Session.Tenant,now)||
               !q.ItemReceipt.CanRead||!q.ItemReceipt.CanWrite||!q.ParentReceipt.CanRead||!q.ParentReceipt.CanWrite||!q.ParentReceipt.IsActive||
               (q.Command==TrashRestoreCommand.Trash&&(q.TrashRecordReceipt is not null||q.ItemReceipt.State!=ProjectTrashState.Active||q.ItemReceipt.ParentId!=q.ParentReceipt.ParentId||
                   (q.ItemReceipt.Kind==TrashItemKind.Folder&&(q.ItemReceipt.ChildCount!=0||q.ItemReceipt.ReferenceCount!=0)))) ||
               (q.Command==TrashRestoreCommand.Restore&&(!RestoreAuthority(q,now))))return Invalid();
        }catch{return Invalid();}
        var intent=Intent(q);
        // The command name is part of the key, so the same operation ID produces "…|Item.Trash|…"
        // and "…|Item.Restore|…" as different keys.
        var key=q.Session.Tenant+"|"+q.Session.User+"|Item."+q.Command+"|"+q.OperationId;
        if(q.Command==TrashRestoreCommand.Trash){
            TrashRecordReservation r;try{r=await reservations.ReserveAsync(new(q.Session.Tenant,q.Session.User,"Item.Trash",q.OperationId,intent),q.PolicyReceipt.RetentionPeriod,ct);}catch{return Unavailable();}
            if(r.Outcome==TrashRecordReservationOutcome.Conflict)return Conflict();
            // The reservation must echo this request's intent and keep consistent retention
            // arithmetic. For example, a TrashedAtUtc plus a 30-day policy period must equal
            // RetentionUntilUtc exactly, or the result is a Conflict.
            if(r.TrashRecordId.IsNone||r.IntentFingerprint!=intent||r.RetentionUntilUtc!=r.TrashedAtUtc+q.PolicyReceipt.RetentionPeriod)return Conflict();
            // The new record starts at version 1, which Exact later expects as the repository's
            // record version for Trash.
            try{rec=new(q.Session.Tenant,q.ProjectScope.Project,r.TrashRecordId,q.ItemReceipt.ItemId,q.ItemReceipt.Kind,q.ItemReceipt.ParentId,q.ItemReceipt.DisplayName,
                q.ItemReceipt.CanonicalName,q.Session.User,r.TrashedAtUtc,r.RetentionUntilUtc,q.PolicyReceipt.LegalHold,new(1),q.OperationId,q.ItemReceipt.FileVersionCount,
                q.ItemReceipt.BlobReferenceCount,q.ItemReceipt.CurrentPublishedVersionId,q.ItemReceipt.CurrentPublishedBlobId);}catch{return Invalid();}
        }
        // An exception from the repository leaves it unknown whether the write happened, so the
        // operation ID is returned so the caller can follow up.
        TrashRestoreStoreReceipt rr;try{rr=await repo.ExecuteAsync(key,intent,q,rec,ct);}catch{return Unknown(q.OperationId);}
        if(rr.Outcome==TrashRestoreStoreOutcome.Conflict)return Conflict();if(rr.Outcome==TrashRestoreStoreOutcome.Unavailable)return Unavailable();
        // Only a receipt that matches the request field by field is reported as Ready; any
        // mismatch becomes OutcomeUnknown.
        return Exact(rr,q,rec,intent)?new TrashRestoreProjectItemReady(rr.TrashRecordId,rr.ItemId,rr.NewState):Unknown(q.OperationId);
    }
    /// <summary>
    /// The trash-record receipt must verify for this tenant, project and item, and must still be
    /// Trashed. The parent must report the original canonical name as available and must be the
    /// original parent. Once now passes RetentionUntilUtc, restore needs the policy's
    /// RestoreAfterRetentionAllowed.
    /// </summary>
    bool RestoreAuthority(TrashRestoreProjectItemRequest q,DateTimeOffset now){
        var a=q.TrashRecordReceipt; if(a is null||!verifier.Verify(a,q.Session.Tenant,q.ProjectScope.Project,q.ItemReceipt.ItemId,now)||
            a.State!=ProjectTrashState.Trashed||!q.ParentReceipt.CanonicalNameAvailable||q.ParentReceipt.CheckedCanonicalName!=a.OriginalCanonicalName||
            a.OriginalParentId!=q.ParentReceipt.ParentId||(now>a.RetentionUntilUtc&&!q.PolicyReceipt.RestoreAfterRetentionAllowed))return false;
        // The item receipt must match the record's snapshot in every field, and the legal-hold
        // flag must agree with the current policy.
        if(q.ItemReceipt.State==ProjectTrashState.Trashed&&q.ItemReceipt.ItemId==a.ItemId&&q.ItemReceipt.Kind==a.Kind&&q.ItemReceipt.ParentId==a.OriginalParentId&&
           q.ItemReceipt.DisplayName==a.OriginalDisplayName&&q.ItemReceipt.CanonicalName==a.OriginalCanonicalName&&q.ItemReceipt.FileVersionCount==a.FileVersionCount&&
           q.ItemReceipt.BlobReferenceCount==a.BlobReferenceCount&&q.ItemReceipt.CurrentPublishedVersionId==a.CurrentPublishedVersionId&&
           q.ItemReceipt.CurrentPublishedBlobId==a.CurrentPublishedBlobId)return q.PolicyReceipt.LegalHold==a.LegalHold;return false;
    }
    public Task<IReadOnlyList<HiddenTrashQueryItem>> QueryNormalAsync(ActiveSession s,ResourceKey scope,CancellationToken ct)=>Query(s,scope,"Item.Read",false,ct);
    public Task<IReadOnlyList<HiddenTrashQueryItem>> QueryTrashAsync(ActiveSession s,ResourceKey scope,CancellationToken ct)=>Query(s,scope,"Trash.Read",true,ct);
    /// <summary>
    /// Bad input, denial and exceptions all return an empty list, so callers cannot tell a refusal
    /// from an empty project.
    /// </summary>
    async Task<IReadOnlyList<HiddenTrashQueryItem>> Query(ActiveSession s,ResourceKey scope,string cap,bool trash,CancellationToken ct){
        if(ct.IsCancellationRequested||s is null||!s.IsUsable||!scope.IsComplete||s.Tenant!=scope.Tenant||scope.Project!=scope.Resource)return Array.Empty<HiddenTrashQueryItem>();
        try{var d=auth.Authorize(s,scope,cap);if(!d.Allowed)return Array.Empty<HiddenTrashQueryItem>();
            return trash?await reader.ReadTrashAsync(s.Tenant,scope.Project,s.User,ct):await reader.ReadNormalAsync(s.Tenant,scope.Project,s.User,ct);}catch{return Array.Empty<HiddenTrashQueryItem>();}
    }
    /// <summary>
    /// The record ID comes from the new record for Trash and from the receipt for Restore. The item
    /// version must rise by one, for example 7 to 8. The record version must be 1 for Trash and the
    /// prior value plus one for Restore, for example 3 to 4. Trash moves one item into the trash
    /// projection and Restore moves one into the normal projection. There must be no physical
    /// deletes or moves and exactly one journal event.
    /// </summary>
    static bool Exact(TrashRestoreStoreReceipt r,TrashRestoreProjectItemRequest q,HiddenTrashRecord? n,string intent){
        var a=q.TrashRecordReceipt;var id=n?.TrashRecordId??a.TrashRecordId;return r.Command==q.Command&&r.TenantId==q.Session.Tenant&&r.ProjectId==q.ProjectScope.Project&&r.TrashRecordId==id&&
        r.ItemId==q.ItemReceipt.ItemId&&r.PreviousState==q.ItemReceipt.State&&r.NewState==(q.Command==TrashRestoreCommand.Trash?ProjectTrashState.Trashed:ProjectTrashState.Active)&&
        r.PreviousItemVersion==q.ItemReceipt.Version&&r.NewItemVersion.Value==q.ItemReceipt.Version.Value+1&&r.TrashRecordVersion.Value==(q.Command==TrashRestoreCommand.Trash?1:a.RecordVersion.Value+1)&&
        r.OriginalParentId==(n?.OriginalParentId??a.OriginalParentId)&&r.OriginalDisplayName==(n?.OriginalDisplayName??a.OriginalDisplayName)&&r.OriginalCanonicalName==(n?.OriginalCanonicalName??a.OriginalCanonicalName)&&
        r.FileVersionCount==(n?.FileVersionCount??a.FileVersionCount)&&r.BlobReferenceCount==(n?.BlobReferenceCount??a.BlobReferenceCount)&&r.CurrentPublishedVersionId==(n!=null?n.CurrentPublishedVersionId:a.CurrentPublishedVersionId)&&
        r.CurrentPublishedBlobId==(n!=null?n.CurrentPublishedBlobId:a.CurrentPublishedBlobId)&&r.NormalProjectionCount==(q.Command==TrashRestoreCommand.Restore?1u:0u)&&r.TrashProjectionCount==(q.Command==TrashRestoreCommand.Trash?1u:0u)&&
        r.PhysicalDeleteCount==0&&r.PhysicalMoveCount==0&&r.JournalEventCount==1&&r.OperationId==q.OperationId&&r.IntentFingerprint==intent;
    }
    /// <summary>
    /// SHA-256 is taken over JSON holding a fixed schema tag, the identifiers, the command and all
    /// four receipts, then hex-encoded into 64 characters. Any change to any receipt field changes
    /// the fingerprint.
    /// </summary>
    static string Intent(TrashRestoreProjectItemRequest q)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{schema="nws/trash/v2",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString(),User=q.Session.User.ToString(),Operation=q.OperationId.ToString(),q.Command,Item=q.ItemReceipt,Parent=q.ParentReceipt,Policy=q.PolicyReceipt,Trash=q.TrashRecordReceipt})));
    static TrashRestoreProjectItemDenied Denied()=>new("TRASH_DENIED");static TrashRestoreProjectItemInvalid Invalid()=>new("TRASH_INVALID");static TrashRestoreProjectItemConflict Conflict()=>new("TRASH_CONFLICT");static TrashRestoreProjectItemUnavailable Unavailable()=>new("TRASH_UNAVAILABLE");
    /// <summary>
    /// Unlike the other results, this one carries the operation ID.
    /// </summary>
    static TrashRestoreProjectItemOutcomeUnknown Unknown(OperationId op)=>new("TRASH_OUTCOME_UNKNOWN",op);
}
