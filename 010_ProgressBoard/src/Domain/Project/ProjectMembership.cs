/*
 * States for project invites and responsibility handoffs, plus the accept-or-reject decision.
 */
namespace ProgressBoard.Domain.Project;

public enum ProjectInviteState
{
    Draft,
    Issued,
    Accepted,
    Expired,
    Revoked,
}

public enum ProjectResponsibilityDecision
{
    Accept,
    Reject,
}

public enum ProjectResponsibilityHandoffState
{
    Proposed,
    Accepted,
    Rejected,
    Expired,
    Revoked,
}
