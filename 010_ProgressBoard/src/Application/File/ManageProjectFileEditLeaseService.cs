/*
 * Acquires or releases an edit lease on a project file. ExecuteAsync checks the request shape,
 * asks the capability authorizer for "File.Write", then verifies the file, folder and policy
 * receipts against one clock reading. It then passes an operation key and an intent hash to the
 * atomic store. The store's receipt is accepted only when every field matches what the request
 * implies; otherwise the result is an unknown outcome carrying the operation id.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;
using System.Security.Cryptography;
using System.Text.Json;

namespace ProgressBoard.Application.File;
public sealed class ManageProjectFileEditLeaseService
{
    readonly ICapabilityAuthorizer auth; readonly IFileEditLeaseAuthorityVerifier verifier; readonly IProjectFileEditLeaseAtomicStore store; readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// The clock defaults to DateTimeOffset.UtcNow and is read once per call, so every verification
    /// and the store see the same instant.
    /// </summary>
    public ManageProjectFileEditLeaseService(ICapabilityAuthorizer auth,IFileEditLeaseAuthorityVerifier verifier,IProjectFileEditLeaseAtomicStore store,Func<DateTimeOffset>? clock=null){this.auth=auth;this.verifier=verifier;this.store=store;this.clock=clock??(()=>DateTimeOffset.UtcNow);}
    public async Task<ManageProjectFileEditLeaseResult> ExecuteAsync(ManageProjectFileEditLeaseRequest q,CancellationToken ct)
    {
        // An already-cancelled token yields a Cancelled result. Later cancellation reaches only
        // the store call, where any exception becomes an unknown outcome.
        if(ct.IsCancellationRequested) return new ManageProjectFileEditLeaseCancelled("LEASE_CANCELLED");
        // The scope must be complete and in the session's tenant, and its resource must be the
        // project itself; otherwise the request is Denied.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||q.ProjectScope.Project!=q.ProjectScope.Resource||!q.OperationId.IsValid) return Denied();
        // An exception from the authorizer maps to Unavailable rather than Denied.
        AuthorizationDecision decision; try{decision=auth.Authorize(q.Session,q.ProjectScope,"File.Write");}catch{return Unavailable();} if(!decision.Allowed) return Denied();
        // The file and folder receipts must name the same folder and both grant read and write.
        // Acquire must carry no lease receipt, and Release must pass ReleaseAuthority. Any
        // exception thrown here becomes Invalid.
        var now=clock(); try{if(q.FileReceipt is null||q.FolderReceipt is null||q.PolicyReceipt is null||!verifier.Verify(q.FileReceipt,q.Session.Tenant,q.ProjectScope.Project,now)||!verifier.Verify(q.FolderReceipt,q.Session.Tenant,q.ProjectScope.Project,now)||!verifier.Verify(q.PolicyReceipt,q.Session.Tenant,now)||!q.FileReceipt.CanRead||!q.FileReceipt.CanWrite||!q.FolderReceipt.CanRead||!q.FolderReceipt.CanWrite||q.FileReceipt.FolderId!=q.FolderReceipt.FolderId||q.PolicyReceipt.LeaseDuration<=TimeSpan.Zero||q.Command==FileEditLeaseCommand.Acquire&&q.LeaseReceipt is not null||q.Command==FileEditLeaseCommand.Release&&!ReleaseAuthority(q,now)) return Invalid();}catch{return Invalid();}
        // The null-forgiving operator is sound because ReleaseAuthority already required a lease
        // receipt. Releasing another user's lease also needs "File.Lease.ReleaseAny".
        if(q.Command==FileEditLeaseCommand.Release&&q.LeaseReceipt!.OwnerUserId!=q.Session.User){try{if(!auth.Authorize(q.Session,q.ProjectScope,"File.Lease.ReleaseAny").Allowed)return Denied();}catch{return Unavailable();}}
        // The key has the form tenant|user|File.Lease.Acquire|op, so repeating the same
        // OperationId targets the same store entry; a Replayed outcome is accepted below.
        var intent=Intent(q);var operation=q.Session.Tenant+"|"+q.Session.User+"|File.Lease."+q.Command+"|"+q.OperationId;FileEditLeaseStoreReceipt receipt;try{receipt=await store.ExecuteAsync(operation,intent,q,now,q.PolicyReceipt.LeaseDuration,ct);}catch{return Unknown(q.OperationId);}
        if(receipt.Outcome==FileEditLeaseStoreOutcome.Conflict) return Conflict();if(receipt.Outcome==FileEditLeaseStoreOutcome.Unavailable) return Unavailable();return Exact(receipt,q,intent)?new ManageProjectFileEditLeaseReady(receipt.LeaseId,receipt.NewState,receipt.NewLeaseVersion,receipt.ExpiresAtUtc):Unknown(q.OperationId);
    }
    /// <summary>
    /// Release needs an Active lease whose base file version and published version equal the file
    /// receipt's, so the file must be unchanged since the lease began.
    /// </summary>
    bool ReleaseAuthority(ManageProjectFileEditLeaseRequest q,DateTimeOffset now){var a=q.LeaseReceipt;return a is not null&&verifier.Verify(a,q.Session.Tenant,q.ProjectScope.Project,q.FileReceipt.FileId,now)&&a.State==ProjectFileEditLeaseState.Active&&a.BaseFileEntityVersion==q.FileReceipt.FileVersion&&a.BasePublishedVersionId==q.FileReceipt.PublishedVersionId;}
    /// <summary>
    /// The receipt must match exactly one prior-state shape. First acquire means no prior lease,
    /// previous version 0 and no expiry events. Replacement acquire means one expired lease with a
    /// different id and version ≥1. The non-acquire case means the lease was active at the
    /// receipt's version. For example, releasing version 3 requires version 4, state Released and
    /// zero active leases.
    /// </summary>
    static bool Exact(FileEditLeaseStoreReceipt r,ManageProjectFileEditLeaseRequest q,string intent){var acq=q.Command==FileEditLeaseCommand.Acquire;var a=q.LeaseReceipt;var first=acq&&r.PreviousState==FileEditLeasePriorState.NoPriorLease&&r.ExpiredPriorLeaseId is null&&r.ExpiredPriorLeaseVersion is null&&r.ExpiryEventCount==0&&r.PreviousLeaseVersion.Value==0;var replacement=acq&&r.PreviousState==FileEditLeasePriorState.Expired&&r.ExpiredPriorLeaseId is {IsNone:false}&&r.ExpiredPriorLeaseVersion is {Value:>=1}&&r.ExpiredPriorLeaseId!=r.LeaseId&&r.ExpiryEventCount==1&&r.PreviousLeaseVersion==r.ExpiredPriorLeaseVersion;var refresh=!acq&&r.PreviousState==FileEditLeasePriorState.Active&&r.ExpiredPriorLeaseId is null&&r.ExpiredPriorLeaseVersion is null&&r.ExpiryEventCount==0&&r.PreviousLeaseVersion==a!.LeaseVersion;return r.Outcome is FileEditLeaseStoreOutcome.Committed or FileEditLeaseStoreOutcome.Replayed&&r.Command==q.Command&&r.TenantId==q.Session.Tenant&&r.ProjectId==q.ProjectScope.Project&&r.FileId==q.FileReceipt.FileId&&!r.LeaseId.IsNone&&r.OwnerUserId==(acq?q.Session.User:a!.OwnerUserId)&&r.BaseFileEntityVersion==q.FileReceipt.FileVersion&&r.BasePublishedVersionId==q.FileReceipt.PublishedVersionId&&r.NewState==(acq?ProjectFileEditLeaseState.Active:ProjectFileEditLeaseState.Released)&&(first||replacement||refresh)&&r.NewLeaseVersion.Value==(acq?1:a!.LeaseVersion.Value+1)&&r.OperationId==q.OperationId&&r.IntentFingerprint==intent&&r.ActiveLeaseCount==(acq?1:0)&&r.LeaseEventCount==1&&r.AclGrantCount==0&&r.FileWriteCount==0;}
    /// <summary>
    /// Uppercase hex SHA-256 of JSON holding a contract tag, the ids, the command and all four
    /// receipts; Exact requires the store to echo it.
    /// </summary>
    static string Intent(ManageProjectFileEditLeaseRequest q)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{contract="brilevio/file-edit-lease/v1",tenant=q.Session.Tenant.ToString(),project=q.ProjectScope.Project.ToString(),user=q.Session.User.ToString(),operation=q.OperationId.ToString(),q.Command,q.FileReceipt,q.FolderReceipt,q.PolicyReceipt,q.LeaseReceipt})));
    /// <summary>
    /// Each failure maps to a fixed code; only the unknown outcome also returns the operation id.
    /// </summary>
    static ManageProjectFileEditLeaseDenied Denied()=>new("LEASE_DENIED");static ManageProjectFileEditLeaseInvalid Invalid()=>new("LEASE_INVALID");static ManageProjectFileEditLeaseConflict Conflict()=>new("LEASE_CONFLICT");static ManageProjectFileEditLeaseUnavailable Unavailable()=>new("LEASE_UNAVAILABLE");static ManageProjectFileEditLeaseOutcomeUnknown Unknown(OperationId op)=>new("LEASE_OUTCOME_UNKNOWN",op);
}
