/*
 * Handles one request to propose, accept or decline a responsible member for a middle hierarchy
 * item, and maps every outcome to a typed result with a fixed code. A proposal is authorized, its
 * middle and member receipts are verified, and an idempotency reservation tied to an intent hash
 * supplies the assignment id before a domain assignment is built. Any other command must come from
 * the proposal's target user; it verifies the assignment and member receipts and re-reads the
 * middle item. Both paths end in Store, which runs the atomic repository write and accepts its
 * receipt only when every echoed field and row count fits the request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Hierarchy;
public sealed class MiddleResponsibilityAssignmentService
{
    private readonly ICapabilityAuthorizer auth;private readonly IMiddleAssignmentAuthoritySource source;
    private readonly IMiddleAssignmentVerifier verify;private readonly IMiddleAssignmentReservationStore ids;
    private readonly IMiddleAssignmentAtomicRepository repo;private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// When no clock is supplied, current UTC time is used; a supplied function lets callers fix
    /// the instant used for expiry checks.
    /// </summary>
    public MiddleResponsibilityAssignmentService(ICapabilityAuthorizer auth,IMiddleAssignmentAuthoritySource source,IMiddleAssignmentVerifier verify,IMiddleAssignmentReservationStore ids,IMiddleAssignmentAtomicRepository repo,Func<DateTimeOffset>? clock=null){this.auth=auth;this.source=source;this.verify=verify;this.ids=ids;this.repo=repo;this.clock=clock??(()=>DateTimeOffset.UtcNow);}
    public async Task<MiddleAssignmentResult> ExecuteAsync(MiddleResponsibilityAssignmentRequest? q,CancellationToken ct)
    {
        // This is checked before validation, so a token that is already cancelled yields cancelled
        // rather than denied.
        if(ct.IsCancellationRequested)return new MiddleAssignmentCancelled("ASSIGN_CANCELLED");
        // Scope must name the project itself (project equal to resource), so only project-level
        // scope passes; each failed precondition returns the same denial.
        if(q is null||q.Session is null||!q.Session.IsUsable||!q.ProjectScope.IsComplete||q.Session.Tenant!=q.ProjectScope.Tenant||q.ProjectScope.Project!=q.ProjectScope.Resource||q.MiddleId.IsNone||!q.OperationId.IsValid) return Deny();
        if(q.Command==MiddleAssignmentCommand.Propose)
        {
            // An authorizer exception maps to unavailable rather than denied, keeping outages
            // apart from refusals.
            AuthorizationDecision decision;try{decision=auth.Authorize(q.Session,q.ProjectScope,"Middle.Responsible.Assign");}catch{return Unavailable();}
            if(!decision.Allowed)return Deny();
            MiddleAssignmentAuthorityReceipt? middle;try{middle=await source.ReadAsync(q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,ct);}catch(OperationCanceledException){return new MiddleAssignmentCancelled("ASSIGN_CANCELLED");}catch{return Unavailable();}
            // The time is read once here, after the read, so both receipt checks and the expiry
            // test use the same instant.
            if(ct.IsCancellationRequested)return new MiddleAssignmentCancelled("ASSIGN_CANCELLED");var now=clock();
            // An expiry equal to now fails (<=); a proposal carrying an assignment receipt is
            // invalid, and any exception from verification counts as invalid.
            try{if(middle is null||!verify.Verify(middle,q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,now)||!middle.IsActive||!middle.CanAssign||middle.HasAcceptedResponsible||q.MemberReceipt is null||!verify.Verify(q.MemberReceipt,q.Session.Tenant,q.ProjectScope.Project,q.MemberReceipt.UserId,now)||!q.MemberReceipt.IsActive||!q.ProposalExpiresAtUtc.HasValue||q.ProposalExpiresAtUtc<=now||q.AssignmentReceipt is not null)return Invalid();}
            catch{return Invalid();}
            // The key binds tenant, acting user, a fixed action name, operation id and intent
            // hash; a reservation error maps to unavailable.
            var intent=Intent(q,middle!);var key=new MiddleAssignmentReservationKey(q.Session.Tenant,q.Session.User,"Middle.Assign.Propose",q.OperationId,intent);MiddleAssignmentReservation reservation;try{reservation=await ids.ReserveAsync(key,ct);}catch{return Unavailable();}
            // A stored intent that differs means the operation id was reused with other content,
            // so it is a conflict, as is a reservation without an assignment id.
            if(reservation.Outcome==MiddleAssignmentReservationOutcome.Conflict||reservation.AssignmentId.IsNone||reservation.Intent!=intent)return Conflict();
            // The assignment id and proposal time come from the reservation, so a retry with
            // matching intent rebuilds the same assignment; the major id comes from the verified
            // middle receipt.
            ProgressBoard.Domain.Hierarchy.MiddleResponsibilityAssignment p;try{p=new ProgressBoard.Domain.Hierarchy.MiddleResponsibilityAssignment(q.Session.Tenant,q.ProjectScope.Project,middle!.MajorId,q.MiddleId,reservation.AssignmentId,q.MemberReceipt.UserId,q.Session.User,reservation.ProposedAtUtc,q.ProposalExpiresAtUtc.Value,q.OperationId,q.ReasonCode);}catch{return Invalid();}
            return await Store(key,q,p,now,intent,ct);
        }
        // Reached for every command other than Propose.
        var n=clock();
        // Only the user the proposal targets may act on it.
        if(q.AssignmentReceipt is null||!q.ExpectedAssignmentVersion.HasValue||q.MemberReceipt is null||q.Session.User!=q.AssignmentReceipt.TargetUserId)return Deny();
        // Requiring the receipt version to equal the expected version rejects an assignment that
        // changed since the caller read it; the member receipt is checked against the session
        // user.
        try{if(!verify.Verify(q.AssignmentReceipt,q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,n)||q.AssignmentReceipt.State!=MiddleResponsibilityAssignmentState.Proposed||q.AssignmentReceipt.Version!=q.ExpectedAssignmentVersion||q.AssignmentReceipt.ExpiresAtUtc<=n||!verify.Verify(q.MemberReceipt,q.Session.Tenant,q.ProjectScope.Project,q.Session.User,n)||!q.MemberReceipt.IsActive)return Invalid();}
        catch{return Invalid();}
        MiddleAssignmentAuthorityReceipt? fresh;try{fresh=await source.ReadAsync(q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,ct);}catch(OperationCanceledException){return new MiddleAssignmentCancelled("ASSIGN_CANCELLED");}catch{return Unavailable();}
        if(ct.IsCancellationRequested)return new MiddleAssignmentCancelled("ASSIGN_CANCELLED");
        // The action name includes the command, for example "Middle.Assign.Accept", so an accept
        // and a decline under one operation id get different keys.
        var i=Intent(q,null);var rk=new MiddleAssignmentReservationKey(q.Session.Tenant,q.Session.User,"Middle.Assign."+q.Command,q.OperationId,i);
        // A response already stored under this operation id is what gave the middle item its
        // accepted responsible, so it is looked up first and replayed through the store.
        MiddleAssignmentStoreReceipt? done;try{done=await repo.FindAsync(rk,ct);}catch{return Unavailable();}
        if(done is not null)return await Store(rk,q,null,n,i,ct);
        // The middle item must still sit under the major recorded in the assignment receipt.
        try{if(fresh is null||!verify.Verify(fresh,q.Session.Tenant,q.ProjectScope.Project,q.MiddleId,n)||!fresh.IsActive||fresh.HasAcceptedResponsible||fresh.MajorId!=q.AssignmentReceipt.MajorId)return Invalid();}
        catch{return Invalid();}
        return await Store(rk,q,null,n,i,ct);
    }
    /// <summary>
    /// The assignment p is null except on Propose.
    /// </summary>
    private async Task<MiddleAssignmentResult> Store(MiddleAssignmentReservationKey key,MiddleResponsibilityAssignmentRequest q,ProgressBoard.Domain.Hierarchy.MiddleResponsibilityAssignment? p,DateTimeOffset now,string intent,CancellationToken ct)
    {
        if(ct.IsCancellationRequested)return new MiddleAssignmentCancelled("ASSIGN_CANCELLED");
        // An exception leaves the write's result unknown, so the operation id is returned for a
        // later lookup.
        MiddleAssignmentStoreReceipt r;try{r=await repo.ExecuteAsync(key,q,p,now,ct);}catch{return Unknown(q.OperationId);}
        if(r.Outcome==MiddleAssignmentStoreOutcome.Conflict)return Conflict();
        if(r.Outcome==MiddleAssignmentStoreOutcome.Unavailable)return Unavailable();
        // Accept expects the Accepted state, and any other non-propose command expects Rejected.
        bool proposing=q.Command==MiddleAssignmentCommand.Propose;var target=proposing?q.MemberReceipt!.UserId:q.AssignmentReceipt!.TargetUserId;var state=proposing?MiddleResponsibilityAssignmentState.Proposed:q.Command==MiddleAssignmentCommand.Accept?MiddleResponsibilityAssignmentState.Accepted:MiddleResponsibilityAssignmentState.Rejected;
        // A proposal must start from no prior state at version 0, while accept or decline must
        // start from Proposed at the expected version; with the version rule below, expected
        // version 3 requires new version 4.
        bool priorOk=proposing?r.PreviousState==MiddleAssignmentPriorState.None&&r.PreviousVersion.Value==0:r.PreviousState==MiddleAssignmentPriorState.Proposed&&r.PreviousVersion==q.ExpectedAssignmentVersion;
        bool assignmentMatches=proposing?p is not null&&r.AssignmentId==p.AssignmentId:r.AssignmentId==q.AssignmentReceipt!.AssignmentId;
        // Replayed is accepted alongside Committed so a retried operation still reports success,
        // provided every other field matches; any row count other than the single assignment and
        // event, or any side effect on other tables, fails the check.
        bool ok=(r.Outcome==MiddleAssignmentStoreOutcome.Committed||r.Outcome==MiddleAssignmentStoreOutcome.Replayed)&&r.Command==q.Command&&r.TenantId==q.Session.Tenant&&r.ProjectId==q.ProjectScope.Project&&r.MiddleId==q.MiddleId&&!r.AssignmentId.IsNone&&assignmentMatches&&priorOk&&r.TargetUserId==target&&r.NewState==state&&r.NewVersion.Value==r.PreviousVersion.Value+1&&r.OperationId==q.OperationId&&r.Intent==intent&&r.AssignmentRows==1&&r.AssignmentEvents==1&&r.AcceptedResponsibleCount==(q.Command==MiddleAssignmentCommand.Accept?1:0)&&r.MiddleUpdates==0&&r.AclRows==0&&r.TaskRows==0&&r.ExternalRows==0&&r.AiRows==0;
        // A receipt that does not match is reported as unknown rather than failed, since the store
        // may still have written something.
        return ok?new MiddleAssignmentReady(r.AssignmentId,r.NewState,r.NewVersion):Unknown(q.OperationId);
    }
    /// <summary>
    /// Serializing the receipts themselves makes the hash change whenever any verified record
    /// content changes, not only the ids. An accept or decline passes no middle receipt, because
    /// its own accept changes that receipt before a retry reads it again.
    /// </summary>
    private static string Intent(MiddleResponsibilityAssignmentRequest q,MiddleAssignmentAuthorityReceipt? m)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{v="nws/middle-assignment/v1",tenant=q.Session!.Tenant.ToString(),project=q.ProjectScope.Project.ToString(),middle=q.MiddleId.ToString(),actor=q.Session.User.ToString(),operation=q.OperationId.ToString(),command=q.Command,reason=q.ReasonCode,expires=q.ProposalExpiresAtUtc,m,member=q.MemberReceipt,assignment=q.AssignmentReceipt,version=q.ExpectedAssignmentVersion})));
    /// <summary>
    /// Each factory returns a fixed code; only Unknown also carries the operation id.
    /// </summary>
    private static MiddleAssignmentDenied Deny()=>new("ASSIGN_DENIED");private static MiddleAssignmentInvalid Invalid()=>new("ASSIGN_INVALID");private static MiddleAssignmentConflict Conflict()=>new("ASSIGN_CONFLICT");
    private static MiddleAssignmentUnavailable Unavailable()=>new("ASSIGN_UNAVAILABLE");private static MiddleAssignmentOutcomeUnknown Unknown(OperationId op)=>new("ASSIGN_UNKNOWN",op);
}
