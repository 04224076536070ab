/*
 * Describes what project membership operations return: a detailed receipt for an accepted invite,
 * and a result record hierarchy whose derived records cover issuing, acceptance, denial and
 * invalid requests.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;
using Projects = ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

/// <summary>
/// Records both the invite and the new membership with their versions, the issue and accept
/// operation ids, and the invite state before and after acceptance.
/// </summary>
public sealed record ProjectMembershipAcceptReceipt(
    ProjectMembershipStoreOutcome Outcome,
    ResourceId InviteId,
    EntityVersion InviteVersion,
    ResourceId MembershipId,
    EntityVersion MembershipVersion,
    UserId IssuerUserId,
    UserId TargetUserId,
    OperationId IssueOperationId,
    OperationId AcceptOperationId,
    string IntentFingerprint,
    ProjectInviteState PreviousState,
    ProjectInviteState CurrentState,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset AcceptedAtUtc,
    int MembershipCountForTarget,
    int OperationEventCount,
    int AggregateEventCount);

/// <summary>
/// Callers match on the derived record type to tell the outcomes apart.
/// </summary>
public abstract record ProjectMembershipResult;

public sealed record ProjectInviteIssued(ResourceId InviteId, EntityVersion Version) : ProjectMembershipResult;

public sealed record ProjectMembershipAccepted(
    ResourceId MembershipId,
    EntityVersion Version) : ProjectMembershipResult;

/// <summary>
/// Code holds the reason text for the outcome.
/// </summary>
public sealed record ProjectMembershipDenied(string Code) : ProjectMembershipResult;
public sealed record ProjectMembershipInvalid(string Code) : ProjectMembershipResult;
