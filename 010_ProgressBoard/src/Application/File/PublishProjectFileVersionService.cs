/*
 * Publishes a staged file version through a fixed order of gates. It checks cancellation, then the
 * request's shape and scope, then capability authorization, then both receipts against a single
 * clock reading. It then builds the publication and sends it to the atomic repository with a key
 * and an intent fingerprint. The repository's receipt is compared field by field with the request,
 * and only a full match yields Ready.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;
using System.Security.Cryptography;
namespace ProgressBoard.Application.File;
public sealed class PublishProjectFileVersionService
{
    public const string Capability = "Document.Publish";
    private readonly ICapabilityAuthorizer auth;
    private readonly IFilePublicationAuthorityVerifier verifier;
    private readonly IProjectFilePublicationAtomicRepository repo;
    private readonly Func<DateTimeOffset> clock;
    public PublishProjectFileVersionService(ICapabilityAuthorizer auth,
        IFilePublicationAuthorityVerifier verifier,
        IProjectFilePublicationAtomicRepository repo,Func<DateTimeOffset>? clock=null)
    {
        this.auth=auth;this.verifier=verifier;this.repo=repo;
        // Injecting a clock fixes the instant used for receipt verification and for the expiry
        // checks.
        this.clock=clock??(()=>DateTimeOffset.UtcNow);
    }
    public async Task<PublishProjectFileVersionResult> ExecuteAsync(
        PublishProjectFileVersionRequest q,CancellationToken ct)
    {
        // Cancellation is honoured only before any work starts. A cancellation thrown during the
        // repository call falls into the Unknown branch instead.
        if(ct.IsCancellationRequested)return new PublishProjectFileVersionCancelled(
            "FILE_PUBLISH_CANCELLED");
        // Shape and scope mismatches deny rather than invalidate. The session must share the
        // scope's tenant, and the scope's resource must be the project itself.
        if(q is null||q.Session is null||!q.Session.IsUsable
            ||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant
            ||q.ProjectScope.Project!=q.ProjectScope.Resource||!q.OperationId.IsValid)
            return Denied();
        AuthorizationDecision d;
        // A throwing authorizer means no decision was made, so this maps to Unavailable, not
        // Denied.
        try{d=auth.Authorize(q.Session,q.ProjectScope,Capability);}
        catch{return Unavailable();}
        if(!d.Allowed)return Denied();
        // The clock is read once so that both verifier calls and the expiry and scan-time checks
        // all judge the same instant.
        var now=clock();
        try{
            // Returns Invalid unless all of these hold: both receipts verify for this tenant and
            // project; 1 ≤ total and 0 ≤ history ≤ total; all four permissions are granted; the
            // staged version is a clean, non-executable, nonempty first entity version whose media
            // type matches its magic type; its policy is unexpired and its scan is not after now;
            // both receipts name the same tenant, project, folder and file; and all three digests
            // pass Hash. Any exception during these checks also yields Invalid.
            if(q.FileReceipt is null||q.StagedReceipt is null
                ||!verifier.Verify(q.FileReceipt,q.Session.Tenant,
                  q.ProjectScope.Project,now)
                ||!verifier.Verify(q.StagedReceipt,q.Session.Tenant,
                  q.ProjectScope.Project,now)
                ||q.FileReceipt.TotalVersionCount<1
                ||q.FileReceipt.PublishedHistoryCount<0
                ||q.FileReceipt.PublishedHistoryCount>
                  q.FileReceipt.TotalVersionCount
                ||!q.FileReceipt.CanReadFolder||!q.FileReceipt.CanWriteFolder
                ||!q.FileReceipt.CanReadFile||!q.FileReceipt.CanWriteFile
                ||q.StagedReceipt.State!=
                  ProjectFileVersionState.Staged
                ||q.StagedReceipt.VersionEntityVersion.Value!=1
                ||q.StagedReceipt.ScanState!=BlobScanState.Clean
                ||q.StagedReceipt.IsExecutable
                ||q.StagedReceipt.SizeBytes<1
                ||q.StagedReceipt.MediaType!=q.StagedReceipt.MagicType
                ||q.StagedReceipt.PolicyExpiresAtUtc<=now
                ||q.StagedReceipt.ScannedAtUtc>now
                ||q.StagedReceipt.TenantId!=q.FileReceipt.TenantId
                ||q.StagedReceipt.ProjectId!=q.FileReceipt.ProjectId
                ||q.StagedReceipt.FolderNodeId!=q.FileReceipt.FolderNodeId
                ||q.StagedReceipt.FileId!=q.FileReceipt.FileId
                ||!Hash(q.StagedReceipt.BlobSha256)
                ||!Hash(q.StagedReceipt.ClassificationFingerprint)
                ||!Hash(q.StagedReceipt.IngressPolicyFingerprint))return Invalid();
        }catch{return Invalid();}
        // The key joins tenant, user, a fixed action name and the operation id. The same user
        // repeating the same operation therefore produces the same key.
        var intent=Intent(q);var key=q.Session.Tenant+"|"+q.Session.User+
            "|File.Version.Publish|"+q.OperationId;
        ProjectFilePublication p;
        try{p=new ProjectFilePublication(q.Session.Tenant,
            q.ProjectScope.Project,q.FileReceipt.FolderNodeId,
            q.FileReceipt.FileId,q.StagedReceipt.VersionId,
            q.StagedReceipt.VersionNumber,q.StagedReceipt.BlobObjectId,
            q.StagedReceipt.BlobSha256,q.FileReceipt.CurrentPublishedVersionId,
            q.FileReceipt.CurrentPublishedBlobId,q.FileReceipt.FileVersion,
            q.FileReceipt.TotalVersionCount,q.FileReceipt.PublishedHistoryCount,
            q.OperationId);}
        catch{return Invalid();}
        PublishFileStoreReceipt r;
        // A throw here leaves it undetermined whether the write happened, so the caller gets the
        // operation id rather than a definite failure.
        try{r=await repo.PublishAsync(key,intent,p,ct);}
        catch{return Unknown(q.OperationId);}
        if(r.Outcome==PublishFileStoreOutcome.Conflict)return Conflict();
        if(r.Outcome==PublishFileStoreOutcome.Unavailable)return Unavailable();
        // Any other store outcome yields Ready only when Exact matches the receipt to this
        // request; otherwise the result is reported as unknown.
        return Exact(r,q,intent)
            ?new PublishProjectFileVersionReady(r.FileId,r.PublishedVersionId,
              r.NewFileVersion)
            :Unknown(q.OperationId);
    }
    /// <summary>
    /// Checks that the receipt describes exactly this publish. Example: with FileVersion 4, 3 total
    /// versions and 2 published, it expects NewFileVersion 5, a total of 3 before and after with 3
    /// retained, history going from 2 to 3, and exactly one pointer update, one version mutation
    /// and one journal event.
    /// </summary>
    private static bool Exact(PublishFileStoreReceipt r,
        PublishProjectFileVersionRequest q,string intent)
        =>r.TenantId==q.Session.Tenant
      &&r.ProjectId==q.ProjectScope.Project
      &&r.FileId==q.FileReceipt.FileId
      &&r.PublishedVersionId==q.StagedReceipt.VersionId
      &&r.PublishedBlobId==q.StagedReceipt.BlobObjectId
      &&r.PreviousPublishedVersionId==q.FileReceipt.CurrentPublishedVersionId
      &&r.PreviousPublishedBlobId==q.FileReceipt.CurrentPublishedBlobId
      &&r.PreviousFileVersion==q.FileReceipt.FileVersion
      &&r.NewFileVersion.Value==q.FileReceipt.FileVersion.Value+1
      &&r.VersionState==ProjectFileVersionState.Published
      &&r.OperationId==q.OperationId&&r.IntentFingerprint==intent
      &&r.PublishedPointerUpdateCount==1&&r.VersionMutationCount==1
      &&r.PreviousTotalVersionCount==q.FileReceipt.TotalVersionCount
      &&r.NewTotalVersionCount==q.FileReceipt.TotalVersionCount
      &&r.RetainedPriorVersionCount==q.FileReceipt.TotalVersionCount
      &&r.PreviousPublishedHistoryCount==q.FileReceipt.PublishedHistoryCount
      &&r.NewPublishedHistoryCount==q.FileReceipt.PublishedHistoryCount+1
      &&r.JournalEventCount==1;
    /// <summary>
    /// Computes SHA-256 as uppercase hex over JSON holding a contract tag, the tenant, project,
    /// actor and operation id, and both receipts. Exact requires the store to return this same
    /// value.
    /// </summary>
    private static string Intent(PublishProjectFileVersionRequest q)=>
        Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
          new{contract="nws/file-publish/v2",tenant=q.Session.Tenant.ToString(),project=q.ProjectScope.Project.ToString(),actor=q.Session.User.ToString(),operation=q.OperationId.ToString(),file=q.FileReceipt,staged=q.StagedReceipt})));
    /// <summary>
    /// Accepts only strings of 64 characters, each a digit or an uppercase A to F, so lowercase hex
    /// is rejected.
    /// </summary>
    private static bool Hash(string? x)=>x?.Length==64&&x.All(c=>char.IsDigit(c)||c
      is >='A' and<='F');
    private static PublishProjectFileVersionDenied Denied()=>new("FILE_PUBLISH_DENIED");
    private static PublishProjectFileVersionInvalid Invalid()=>new("FILE_PUBLISH_INVALID");
    private static PublishProjectFileVersionConflict Conflict()=>new("FILE_PUBLISH_CONFLICT");
    private static PublishProjectFileVersionUnavailable Unavailable()
        =>new("FILE_PUBLISH_UNAVAILABLE");
    private static PublishProjectFileVersionOutcomeUnknown Unknown(OperationId op)
        =>new("FILE_PUBLISH_OUTCOME_UNKNOWN",op);
}
