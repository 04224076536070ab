/*
 * Handoff decisions, authority states, store outcomes and projection states, where Accept,
 * Current, Committed and Pending are each value 0.
 */
namespace ProgressBoard.Application.Tasks;

public enum TaskAssignmentHandoffDecision
{
    Accept,
    Reject,
}

public enum TaskAssignmentAuthorityState
{
    Current,
    Pending,
}

public enum TaskAssignmentHandoffStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable,
}

public enum TaskAssignmentHandoffProjectionState
{
    Pending,
    Accepted,
    Rejected,
}
