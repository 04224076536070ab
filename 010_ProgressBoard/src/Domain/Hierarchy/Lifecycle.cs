/*
 * Major and middle lifecycles share Active and Archived; responsibility assignments run from
 * Proposed to Revoked.
 */
namespace ProgressBoard.Domain.Hierarchy;

public enum MajorLifecycleState
{
    Active,
    Archived,
}

public enum MiddleLifecycleState
{
    Active,
    Archived,
}

public enum MiddleResponsibilityAssignmentState
{
    Proposed,
    Accepted,
    Rejected,
    Expired,
    Revoked,
}
