/*
 * Runs a two-step transfer of project responsibility: a member proposes a handoff to another
 * active member, and that target later accepts or rejects it. Each call checks for cancellation,
 * then the session and scope, then the capability authorizer, then the target's membership
 * receipt. Only then does it pass an operation record with an intent fingerprint to the atomic
 * repository. The repository's receipt is checked against the request, and only a fully matching
 * receipt counts as success. A thrown repository error or any mismatch becomes an outcome-unknown
 * result that carries the operation id, and every failure comes back as a result object with a
 * fixed code rather than an exception.
 */
namespace ProgressBoard.Application.Project {
public sealed class ProjectResponsibilityHandoffService
{
    private readonly ProgressBoard.Core.Session.ICapabilityAuthorizer auth;
    /// <summary>
    /// Called with the member receipt, the session tenant, the project and this call's time; a
    /// false answer makes the request invalid.
    /// </summary>
    private readonly IActiveProjectMemberReceiptVerifier verifier;
    private readonly IProjectResponsibilityAtomicRepository repo;
    /// <summary>
    /// Read once per call, and that single value is used for membership verification, expiry
    /// checks, the repository call and, when resolving, the timestamp comparison; it defaults to
    /// the system UTC time.
    /// </summary>
    private readonly System.Func<System.DateTimeOffset> clock;
    public ProjectResponsibilityHandoffService(ProgressBoard.Core.Session.ICapabilityAuthorizer auth,IActiveProjectMemberReceiptVerifier verifier,IProjectResponsibilityAtomicRepository repo,System.Func<System.DateTimeOffset>? clock=null){this.auth=auth;this.verifier=verifier;this.repo=repo;this.clock=clock??(()=>System.DateTimeOffset.UtcNow);}
    /// <summary>
    /// Every field of the returned receipt is checked against the request and this call's
    /// fingerprint. Version 1, an event count of 1, a Proposed state and no change in the
    /// responsible user are all expected. Any mismatch, or a repository exception, is reported as
    /// outcome unknown together with the operation id, so the caller can retry with the same id
    /// rather than assume failure.
    /// </summary>
    public async System.Threading.Tasks.Task<ResponsibilityHandoffResult> ProposeAsync(ProposeResponsibilityHandoffRequest q,System.Threading.CancellationToken ct){if(ct.IsCancellationRequested)return Cancel();if(!Valid(q?.Session,q?.ProjectScope,q?.OperationId??default))return Deny();ProgressBoard.Core.Session.AuthorizationDecision d;try{d=auth.Authorize(q!.Session,q.ProjectScope,"Membership.Handoff");}catch{return Unavailable();}if(!d.Allowed)return Deny();var now=clock();if(q.TargetMember is null||!verifier.Verify(q.TargetMember,q.Session.Tenant,q.ProjectScope.Project,now)||q.TargetMember.UserId==q.Session.User||q.ExpiresAtUtc<=now||q.ExpiresAtUtc>q.TargetMember.ExpiresAtUtc||!Reasons.Contains(q.ReasonCode))return Invalid();var fp=Hash(new{Scheme="brilevio/responsibility-propose/v1",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString(),Actor=q.Session.User.ToString(),Target=q.TargetMember.UserId.ToString(),Membership=q.TargetMember.MembershipId.ToString(),MembershipVersion=q.TargetMember.MembershipVersion.Value,MembershipFingerprint=q.TargetMember.Fingerprint,ExpiresAtUtc=q.ExpiresAtUtc.ToUniversalTime().ToString("O"),Reason=q.ReasonCode});ResponsibilityProposalReceipt r;try{r=await repo.ProposeAsync(new(q.Session.Tenant,q.Session.User,"Project.Responsibility.Propose",q.OperationId,fp),q.ProjectScope,q.TargetMember,q.ExpiresAtUtc,q.ReasonCode,now,ct);}catch{return Unknown(q.OperationId);}if(r.Outcome==ResponsibilityHandoffStoreOutcome.Conflict)return Conflict();if(r.Outcome==ResponsibilityHandoffStoreOutcome.Unavailable)return Unavailable();return!r.HandoffId.IsNone&&r.Version.Value==1&&r.FromUserId==q.Session.User&&r.TargetUserId==q.TargetMember.UserId&&r.PreviousResponsibleUserId==q.Session.User&&r.CurrentResponsibleUserId==q.Session.User&&r.ResponsibilityVersion.Value>=1&&r.State==ProgressBoard.Domain.Project.ProjectResponsibilityHandoffState.Proposed&&r.ExpiresAtUtc==q.ExpiresAtUtc&&r.OperationId==q.OperationId&&r.IntentFingerprint==fp&&r.OperationEventCount==1?new ResponsibilityHandoffProposed(r.HandoffId,r.Version):Unknown(q.OperationId);}
    /// <summary>
    /// Only the handoff's target may resolve it: the session user must equal the target member's
    /// user, and that member's receipt must still verify. A missing handoff id, a version below 1
    /// or an unknown reason is answered as a denial before authorization. The receipt must advance
    /// the version by exactly one (requested 1, returned 2) and move from Proposed to the state
    /// matching the decision. It must also show one responsible user, one operation event and two
    /// aggregate events. Acceptance must move responsibility to the caller, and rejection must
    /// leave it unchanged. A commit must carry a resolution time equal to this call's clock
    /// reading, while a replay may carry an earlier or equal time.
    /// </summary>
    public async System.Threading.Tasks.Task<ResponsibilityHandoffResult> ResolveAsync(ResolveResponsibilityHandoffRequest q,System.Threading.CancellationToken ct){if(ct.IsCancellationRequested)return Cancel();if(!Valid(q?.Session,q?.ProjectScope,q?.OperationId??default)||q!.HandoffId.IsNone||q.HandoffVersion.Value<1||!Reasons.Contains(q.ReasonCode))return Deny();ProgressBoard.Core.Session.AuthorizationDecision d;try{d=auth.Authorize(q.Session,q.ProjectScope,"Membership.Handoff");}catch{return Unavailable();}if(!d.Allowed)return Deny();var now=clock();if(q.TargetMember is null||q.TargetMember.UserId!=q.Session.User||!verifier.Verify(q.TargetMember,q.Session.Tenant,q.ProjectScope.Project,now))return Invalid();var fp=Hash(new{Scheme="brilevio/responsibility-resolve/v1",Tenant=q.Session.Tenant.ToString(),Project=q.ProjectScope.Project.ToString(),Actor=q.Session.User.ToString(),Handoff=q.HandoffId.ToString(),HandoffVersion=q.HandoffVersion.Value,Decision=q.Decision.ToString(),Reason=q.ReasonCode,Membership=q.TargetMember.MembershipId.ToString(),MembershipVersion=q.TargetMember.MembershipVersion.Value,MembershipFingerprint=q.TargetMember.Fingerprint});ResponsibilityResolutionReceipt r;try{r=await repo.ResolveAsync(new(q.Session.Tenant,q.Session.User,"Project.Responsibility.Resolve",q.OperationId,fp),q.ProjectScope,q.HandoffId,q.HandoffVersion,q.Decision,q.ReasonCode,q.TargetMember,now,ct);}catch{return Unknown(q.OperationId);}if(r.Outcome==ResponsibilityHandoffStoreOutcome.Conflict)return Conflict();if(r.Outcome==ResponsibilityHandoffStoreOutcome.Unavailable)return Unavailable();var state=q.Decision==ProgressBoard.Domain.Project.ProjectResponsibilityDecision.Accept?ProgressBoard.Domain.Project.ProjectResponsibilityHandoffState.Accepted:ProgressBoard.Domain.Project.ProjectResponsibilityHandoffState.Rejected;bool accepted=q.Decision==ProgressBoard.Domain.Project.ProjectResponsibilityDecision.Accept?r.CurrentResponsibleUserId==q.Session.User&&r.PreviousResponsibleUserId!=r.CurrentResponsibleUserId:r.CurrentResponsibleUserId==r.PreviousResponsibleUserId;bool validTime=r.Outcome==ResponsibilityHandoffStoreOutcome.Committed?r.ResolvedAtUtc==now:r.Outcome==ResponsibilityHandoffStoreOutcome.Replayed&&r.ResolvedAtUtc<=now;return!(r.HandoffId!=q.HandoffId||r.Version.Value!=q.HandoffVersion.Value+1||r.TargetUserId!=q.Session.User||r.PreviousState!=ProgressBoard.Domain.Project.ProjectResponsibilityHandoffState.Proposed||r.CurrentState!=state||!validTime||r.OperationId!=q.OperationId||r.IntentFingerprint!=fp||r.ResponsibleCount!=1||r.OperationEventCount!=1||r.AggregateEventCount!=2||!accepted)?new ResponsibilityHandoffResolved(r.HandoffId,r.Version,r.CurrentState):Unknown(q.OperationId);}
    /// <summary>
    /// The fingerprint is the uppercase hex SHA-256 of the JSON form of an anonymous object, so
    /// field names, their order and value formatting all change it; the Scheme field keeps propose
    /// and resolve fingerprints apart. Valid requires a usable session, a complete scope in the
    /// session's tenant whose resource is the project itself, and a valid operation id. Reason
    /// codes are matched ordinally, so case must match exactly.
    /// </summary>
    private static string Hash(object x)=>System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(x)));static bool Valid(Core.Session.ActiveSession? s,Core.Identity.ResourceKey? r,Domain.Common.OperationId op)=>s is not null&&s.IsUsable&&r.HasValue&&r.Value.IsComplete&&s.Tenant==r.Value.Tenant&&r.Value.Project==r.Value.Resource&&op.IsValid;static ResponsibilityHandoffDenied Deny()=>new("RESPONSIBILITY_DENIED");static ResponsibilityHandoffInvalid Invalid()=>new("RESPONSIBILITY_INVALID");static ResponsibilityHandoffConflict Conflict()=>new("RESPONSIBILITY_CONFLICT");static ResponsibilityHandoffUnavailable Unavailable()=>new("RESPONSIBILITY_UNAVAILABLE");static ResponsibilityHandoffOutcomeUnknown Unknown(Domain.Common.OperationId op)=>new("RESPONSIBILITY_OUTCOME_UNKNOWN",op);static ResponsibilityHandoffCancelled Cancel()=>new("RESPONSIBILITY_CANCELLED");static readonly System.Collections.Generic.HashSet<string> Reasons=new(System.StringComparer.Ordinal){"WORKLOAD","ROLE_CHANGE","LEAVE","TARGET_ACCEPTED","TARGET_REJECTED"};
}}
