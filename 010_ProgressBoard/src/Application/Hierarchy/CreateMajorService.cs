/*
 * Creates a major section under a project and makes retries under one operation id safe to repeat.
 * ExecuteAsync first checks the session, scope, capability and project authority. It then replays
 * any stored receipt for the same key. Only after that does it verify versions and templates,
 * evaluate the count limit, reserve an id and write through the atomic repository. Every failure
 * maps to a result record carrying a fixed code. Exact checks each store receipt field by field
 * before success is reported.
 */
using System.Security.Cryptography;
using System.Text.Json;

using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;
using ProgressBoard.Domain.Master;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Result variants each carry the fixed code chosen by the factories at the end of the class.
/// </summary>
public sealed record CreateMajorConflict(string Code) : CreateMajorResult;
public sealed record CreateMajorLimitExceeded(string Code) : CreateMajorResult;
public sealed record CreateMajorUnavailable(string Code) : CreateMajorResult;
/// <summary>
/// Only this variant carries the operation id: a retry under that id and the same intent reaches
/// the stored-receipt lookup and can resolve the outcome.
/// </summary>
public sealed record CreateMajorOutcomeUnknown(string Code,OperationId OperationId) : CreateMajorResult;
public sealed record CreateMajorCancelled(string Code) : CreateMajorResult;

public sealed class CreateMajorService
{
    private readonly ICapabilityAuthorizer auth; private readonly IMajorProjectAuthoritySource source; private readonly IMajorCreationAuthorityVerifier verifier;
    private readonly IMajorIdReservationStore ids; private readonly IMajorAtomicRepository repo; private readonly HierarchyLimitPolicy limits; private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Without a policy a default HierarchyLimitPolicy is used, and without a clock the current UTC
    /// time.
    /// </summary>
    public CreateMajorService(ICapabilityAuthorizer auth,IMajorProjectAuthoritySource source,IMajorCreationAuthorityVerifier verifier,IMajorIdReservationStore ids,IMajorAtomicRepository repo,HierarchyLimitPolicy? limits=null,Func<DateTimeOffset>? clock=null)
    {this.auth=auth;this.source=source;this.verifier=verifier;this.ids=ids;this.repo=repo;this.limits=limits??new HierarchyLimitPolicy();this.clock=clock??(() => DateTimeOffset.UtcNow);}
    public async Task<CreateMajorResult> ExecuteAsync(CreateMajorRequest q,CancellationToken ct)
    {
        if(ct.IsCancellationRequested)return new CreateMajorCancelled("MAJOR_CANCELLED");
        // The session tenant must match the scope tenant, and the scope must target the project
        // itself, since Project must equal Resource.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||q.ProjectScope.Project!=q.ProjectScope.Resource||!q.OperationId.IsValid)return Denied();
        // A throwing authorizer yields Unavailable rather than Denied, so an outage is not
        // reported as a refusal.
        AuthorizationDecision d;try{d=auth.Authorize(q.Session,q.ProjectScope,"Project.Write");}catch{return Unavailable();}
        if(!d.Allowed)return Denied(); if(ct.IsCancellationRequested)return new CreateMajorCancelled("MAJOR_CANCELLED");
        MajorProjectAuthorityReceipt? p;try{p=await source.ReadAsync(q.Session.Tenant,q.ProjectScope.Project,ct);}catch(OperationCanceledException){return new CreateMajorCancelled("MAJOR_CANCELLED");}catch{return Unavailable();}
        // The time is read once and used for both the project and template verification.
        if(ct.IsCancellationRequested)return new CreateMajorCancelled("MAJOR_CANCELLED");var now=clock();
        if(p is null||q.SelectedMaster is null)return Invalid();
        var intent=Intent(q);var key=new MajorIdReservationKey(q.Session.Tenant,q.Session.User,"Major.Create",q.OperationId,intent);
        // A create already stored under this operation id is what advanced the versions, so it is
        // looked up before they are compared and replayed from its receipt, judged against the
        // versions the request expected.
        CreateMajorStoreReceipt? done;try{done=await repo.FindAsync(key,ct);}catch{return Unavailable();}
        if(done is not null)return done.IntentFingerprint!=intent?Conflict():!Exact(done,q,p with{ProjectVersion=q.ExpectedProjectVersion,ActiveMajorCount=done.PreviousActiveMajorCount,HierarchyCountVersion=q.ExpectedHierarchyCountVersion},done.MajorId,intent)?Unknown(q.OperationId):new CreateMajorReady(done.MajorId,done.DisplayOrder,done.MajorVersion,q.SelectedMaster.DefaultPaletteToken,q.SelectedMaster.PaletteVersion);
        // Verification runs after the replay check, so a replay is never rejected because its own
        // create advanced the versions. Any exception from these checks also yields Invalid.
        try{if(!verifier.Verify(p,q.Session.Tenant,q.ProjectScope.Project,now)||!p.CanRead||!p.CanWrite||p.ProjectVersion!=q.ExpectedProjectVersion||p.HierarchyCountVersion!=q.ExpectedHierarchyCountVersion||!verifier.Verify(q.SelectedMaster,q.Session.Tenant,now)||!q.SelectedMaster.IsPublished||!q.SelectedMaster.IsEnabled)return Invalid();}catch{return Invalid();}
        // The snapshot holds the authority's count and version, while the expected version comes
        // from the request, so the policy sees any mismatch between them.
        var decision=limits.Evaluate(new HierarchyCountSnapshot(HierarchyResourceKind.Major,p.ActiveMajorCount,p.HierarchyCountVersion),HierarchyMutationKind.Create,q.ExpectedHierarchyCountVersion);
        // Any failure code other than the limit is reported as Conflict.
        if(!decision.IsAllowed)return decision.FailureCode==HierarchyLimitFailureCode.HierarchyLimitExceeded?new CreateMajorLimitExceeded("MAJOR_LIMIT"):Conflict();
        MajorIdReservation r;try{r=await ids.ReserveAsync(key,ct);}catch{return Unavailable();}
        // A reservation is accepted only if it has a real id and was made for this same intent.
        if(r.Outcome==MajorIdReservationOutcome.Conflict||r.MajorId.IsNone||r.IntentFingerprint!=intent)return Conflict();
        MajorAggregate m;
        try
        {
            // The display order is the count after creation, and the creation time comes from the
            // reservation rather than from the clock.
            m=new MajorAggregate(q.Session.Tenant,q.ProjectScope.Project,r.MajorId,q.Name,decision.ResultingCount,q.SelectedMaster.MasterDefinitionId,q.SelectedMaster.MasterVersion,q.SelectedMaster.DefaultPaletteToken,q.SelectedMaster.PaletteVersion,q.Session.User,r.CreatedAtUtc,q.OperationId);
        }
        catch{return Invalid();}
        // A throw here yields OutcomeUnknown rather than Unavailable, because the write may
        // already have been applied.
        CreateMajorStoreReceipt s;try{s=await repo.CreateAsync(key,m,p,ct);}catch{return Unknown(q.OperationId);}
        if(s.Outcome==CreateMajorStoreOutcome.Conflict)return Conflict();
        if(s.Outcome==CreateMajorStoreOutcome.LimitExceeded)return new CreateMajorLimitExceeded("MAJOR_LIMIT");
        if(s.Outcome==CreateMajorStoreOutcome.Unavailable)return Unavailable();
        return !Exact(s,q,p,m.MajorId,intent)?Unknown(q.OperationId):new CreateMajorReady(s.MajorId,s.DisplayOrder,s.MajorVersion,m.DefaultPaletteToken,m.DefaultPaletteVersion);
    }
    /// <summary>
    /// Accepts only a committed or replayed receipt whose every counter advanced by exactly one and
    /// which wrote one major row and one event and nothing else. For example, with project version
    /// 7, hierarchy version 3 and 4 active majors, it requires versions 8 and 4, 5 majors, display
    /// order 5 and major version 1.
    /// </summary>
    private static bool Exact(CreateMajorStoreReceipt r,CreateMajorRequest q,MajorProjectAuthorityReceipt p,ResourceId major,string i)=>r.Outcome is CreateMajorStoreOutcome.Committed or CreateMajorStoreOutcome.Replayed && r.TenantId==q.Session.Tenant && r.ProjectId==q.ProjectScope.Project && r.MajorId==major && r.PreviousProjectVersion==p.ProjectVersion && r.NewProjectVersion.Value==p.ProjectVersion.Value+1 && r.PreviousActiveMajorCount==p.ActiveMajorCount && r.NewActiveMajorCount==p.ActiveMajorCount+1 && r.PreviousHierarchyCountVersion==p.HierarchyCountVersion && r.NewHierarchyCountVersion.Value==p.HierarchyCountVersion.Value+1 && r.DisplayOrder==p.ActiveMajorCount+1 && r.MajorVersion.Value==1 && r.OperationId==q.OperationId && r.IntentFingerprint==i && r.MajorRowCount==1 && r.MajorEventCount==1 && r.OtherRowCount==0 && r.AclGrantCount==0 && r.UserColorPreferenceCount==0;
    /// <summary>
    /// The fingerprint hashes every input of the request that shapes the section, including the
    /// expected versions and the whole selected template, so any change to them yields a different
    /// intent under the same operation id. The authority's own fingerprint is left out, because the
    /// create itself changes it before a retry reads it again.
    /// </summary>
    private static string Intent(CreateMajorRequest q){var b=JsonSerializer.SerializeToUtf8Bytes(new{domain="nws/major-create/v1",tenant=q.Session.Tenant.ToString(),project=q.ProjectScope.Project.ToString(),user=q.Session.User.ToString(),op=q.OperationId.ToString(),name=q.Name,pv=q.ExpectedProjectVersion.Value,hv=q.ExpectedHierarchyCountVersion.Value,master=q.SelectedMaster});return Convert.ToHexString(SHA256.HashData(b));}
    /// <summary>
    /// Each factory returns its result with a fixed code, and Unknown also carries the operation
    /// id.
    /// </summary>
    private static CreateMajorDenied Denied()=>new("MAJOR_DENIED");private static CreateMajorInvalid Invalid()=>new("MAJOR_INVALID");private static CreateMajorConflict Conflict()=>new("MAJOR_CONFLICT");private static CreateMajorUnavailable Unavailable()=>new("MAJOR_UNAVAILABLE");private static CreateMajorOutcomeUnknown Unknown(OperationId op)=>new("MAJOR_OUTCOME_UNKNOWN",op);
}
