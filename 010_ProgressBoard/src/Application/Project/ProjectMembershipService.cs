/*
 * Issues and accepts project invites through an atomic repository, and maps every path to a result
 * record with a fixed code. Each call first checks for cancellation and validates the session,
 * project scope and operation id. It then checks the target receipt against one clock reading and
 * hashes the request into an intent fingerprint that travels in the command key. The store's
 * receipt is trusted only when every field matches what the request implies. Otherwise, or if the
 * store throws, the caller gets an outcome-unknown result that carries the operation id.
 */
using System;


using System.Security.Cryptography;

using System.Text.Json;

using System.Threading;

using System.Threading.Tasks;

using ProgressBoard.Domain.Common;

using ProgressBoard.Domain.Project;





namespace ProgressBoard.Application.Project;



public sealed record ProjectMembershipConflict(string Code):ProjectMembershipResult;

public sealed record ProjectMembershipUnavailable(string Code):ProjectMembershipResult;

/// <summary>
/// Carries the operation id so the caller can identify the command whose stored effect could not be
/// confirmed, either after a repository exception or after a receipt that did not match.
/// </summary>
public sealed record ProjectMembershipOutcomeUnknown(string Code,OperationId OperationId):ProjectMembershipResult;

public sealed record ProjectMembershipCancelled(string Code):ProjectMembershipResult;





public sealed class ProjectMembershipService

{

    /// <summary>
    /// Only IssueAsync checks this capability with the authorizer.
    /// </summary>
    public const string ManageCapability="Project.Member.Manage";

    private readonly Core.Session.ICapabilityAuthorizer auth;

    private readonly IActiveCommonUserReceiptVerifier verifier;

    private readonly IProjectMembershipAtomicRepository repo;

    /// <summary>
    /// This can be injected for tests, and it defaults to DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> clock;



    public ProjectMembershipService(Core.Session.ICapabilityAuthorizer auth,

        IActiveCommonUserReceiptVerifier verifier,

        IProjectMembershipAtomicRepository repo,

        Func<DateTimeOffset>? clock=null)

    {

        this.auth=auth;this.verifier=verifier;this.repo=repo;

        this.clock=clock??(()=>DateTimeOffset.UtcNow);

    }





    public async Task<ProjectMembershipResult> IssueAsync(IssueProjectInviteRequest q,CancellationToken ct)

    {

        if(ct.IsCancellationRequested)return Cancelled();

        // A null request gives a null session, so Valid fails and Deny is returned before q is
        // dereferenced.
        if(!Valid(q?.Session,q?.ProjectScope,q?.OperationId??default))return Deny();



        Core.Session.AuthorizationDecision decision;

        // An authorizer exception becomes Unavailable rather than propagating, and a refusal
        // becomes Deny.
        try{decision=auth.Authorize(q.Session,q.ProjectScope,ManageCapability);}

        catch{return Unavailable();}

        if(!decision.Allowed)return Deny();



        // The clock is read once, so receipt verification and both expiry comparisons use the same
        // instant.
        var now=clock();

        // The invite expiry must lie strictly after now and no later than the receipt's expiry.
        // For example, with now at 10:00 and a receipt expiring at 12:00, 11:00 passes while 10:00
        // and 12:30 fail. A self-invite is rejected.
        if(q.TargetReceipt is null||!verifier.Verify(q.TargetReceipt,q.Session.Tenant,now)||

            q.TargetReceipt.UserId==q.Session.User||q.InviteExpiresAtUtc<=now||

            q.InviteExpiresAtUtc>q.TargetReceipt.ExpiresAtUtc)return Invalid();



        var intent=IssueIntent(q);

        ProjectInviteStoreReceipt receipt;

        try

        {

            // Any exception here, cancellation included, is reported as Unknown, because the code
            // cannot tell whether the write took place.
            receipt=await repo.IssueAsync(new ProjectMembershipCommandKey(q.Session.Tenant,q.Session.User,

                "Project.Invite.Issue",q.OperationId,intent),q.ProjectScope,q.TargetReceipt,

                q.InviteExpiresAtUtc,ct);

        }catch{return Unknown(q.OperationId);}



        if(receipt.Outcome==ProjectMembershipStoreOutcome.Conflict)return Conflict();

        if(receipt.Outcome==ProjectMembershipStoreOutcome.Unavailable)return Unavailable();

        // Success requires a brand-new invite at version 1 in the Issued state that echoes the
        // issuer, target, expiry, operation and fingerprint and has exactly one event. Any
        // mismatch yields Unknown rather than an error.
        return !receipt.InviteId.IsNone&&receipt.InviteVersion.Value==1&&

            receipt.State==ProjectInviteState.Issued&&receipt.IssuerUserId==q.Session.User&&

            receipt.TargetUserId==q.TargetReceipt.UserId&&receipt.ExpiresAtUtc==q.InviteExpiresAtUtc&&

            receipt.IssueOperationId==q.OperationId&&receipt.IntentFingerprint==intent&&

            receipt.EventCount==1

                ? new ProjectInviteIssued(receipt.InviteId,receipt.InviteVersion)

                : Unknown(q.OperationId);

    }







    public async Task<ProjectMembershipResult> AcceptAsync(AcceptProjectInviteRequest q,CancellationToken ct)

    {

        if(ct.IsCancellationRequested)return Cancelled();

        // The store is expected to return InviteVersion + 1, so the caller must supply the version
        // it last saw, which is at least 1.
        if(!Valid(q?.Session,q?.ProjectScope,q?.OperationId??default)||

           q.InviteId.IsNone||q.InviteVersion.Value<1)return Deny();

        var now=clock();

        // Acceptance is self-service: only a current receipt that is bound to the

        // same user and tenant as the session is accepted.

        if(q.TargetReceipt is null||!verifier.Verify(q.TargetReceipt,q.Session.Tenant,now)||

           q.TargetReceipt.UserId!=q.Session.User)return Invalid();

        var intent=AcceptIntent(q);

        ProjectMembershipAcceptReceipt result;

        try

        {

            // The same `now` is stored as the acceptance time, and the check below depends on
            // that.
            result=await repo.AcceptAsync(new ProjectMembershipCommandKey(q.Session.Tenant,q.Session.User,

                "Project.Invite.Accept",q.OperationId,intent),q.ProjectScope,q.InviteId,

                q.InviteVersion,q.Session.User,now,ct);

        }catch{return Unknown(q.OperationId);}

        if(result.Outcome==ProjectMembershipStoreOutcome.Conflict)return Conflict();

        if(result.Outcome==ProjectMembershipStoreOutcome.Unavailable)return Unavailable();

        // A fresh commit must record exactly `now`. A replay must report an earlier or equal time:
        // an acceptance first committed at 10:00 and replayed at 10:05 passes. Any other outcome
        // makes this false.
        var acceptedAt=result.Outcome==ProjectMembershipStoreOutcome.Committed?now==result.AcceptedAtUtc:

            result.Outcome==ProjectMembershipStoreOutcome.Replayed&&result.AcceptedAtUtc<=now;

        // The version must advance by exactly one, for example from 1 to 2, and the new membership
        // must be at version 1. The state must move from Issued to Accepted before expiry, the
        // target must hold exactly one membership, and there must be one event for this operation
        // and two for the invite.
        return result.InviteId==q.InviteId&&result.InviteVersion.Value==q.InviteVersion.Value+1&&

            !result.MembershipId.IsNone&&result.MembershipVersion.Value==1&&

            result.TargetUserId==q.Session.User&&result.IssueOperationId.IsValid&&

            result.AcceptOperationId==q.OperationId&&result.IntentFingerprint==intent&&

            result.PreviousState==ProjectInviteState.Issued&&result.CurrentState==ProjectInviteState.Accepted&&

            result.ExpiresAtUtc>result.AcceptedAtUtc&&acceptedAt&&result.MembershipCountForTarget==1&&

            result.OperationEventCount==1&&result.AggregateEventCount==2

                ? new ProjectMembershipAccepted(result.MembershipId,result.MembershipVersion)

                : Unknown(q.OperationId);

    }





    /// <summary>
    /// Property order follows the anonymous type declaration. The expiry is normalized to UTC "O"
    /// text, so the same instant given with different offsets hashes identically.
    /// </summary>
    private static string IssueIntent(IssueProjectInviteRequest q)=>Hash(new

    {

        schema="nws/project-invite-issue/v1",tenant=q.Session.Tenant.ToString(),

        project=q.ProjectScope.Project.ToString(),issuer=q.Session.User.ToString(),

        target=q.TargetReceipt!.UserId.ToString(),targetVersion=q.TargetReceipt.UserVersion.Value,

        targetFingerprint=q.TargetReceipt.Fingerprint,expires=q.InviteExpiresAtUtc.ToUniversalTime().ToString("O")

    });

    private static string AcceptIntent(AcceptProjectInviteRequest q)=>Hash(new

    {

        schema="nws/project-invite-accept/v1",tenant=q.Session.Tenant.ToString(),

        project=q.ProjectScope.Project.ToString(),actor=q.Session.User.ToString(),

        invite=q.InviteId.ToString(),version=q.InviteVersion.Value,targetVersion=q.TargetReceipt!.UserVersion.Value,

        targetFingerprint=q.TargetReceipt.Fingerprint

    });

    /// <summary>
    /// Produces 64 uppercase hex characters from the SHA-256 digest of the UTF-8 JSON.
    /// </summary>
    private static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    /// <summary>
    /// The key must be complete, lie in the session's tenant and address the project itself,
    /// meaning its Resource equals its Project.
    /// </summary>
    private static bool Valid(Core.Session.ActiveSession? s,Core.Identity.ResourceKey? r,OperationId op)=>

        s is not null&&s.IsUsable&&r is {} key&&key.IsComplete&&s.Tenant==key.Tenant&&

        key.Project==key.Resource&&op.IsValid;

    private static ProjectMembershipDenied Deny()=>new("MEMBERSHIP_DENIED");

    private static ProjectMembershipInvalid Invalid()=>new("MEMBERSHIP_INVALID");

    private static ProjectMembershipConflict Conflict()=>new("MEMBERSHIP_CONFLICT");

    private static ProjectMembershipUnavailable Unavailable()=>new("MEMBERSHIP_UNAVAILABLE");

    private static ProjectMembershipOutcomeUnknown Unknown(OperationId op)=>

        new("MEMBERSHIP_OUTCOME_UNKNOWN",op);

    private static ProjectMembershipCancelled Cancelled()=>new("MEMBERSHIP_CANCELLED");

}
