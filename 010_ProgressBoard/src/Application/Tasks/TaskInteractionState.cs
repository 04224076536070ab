/*
 * Interaction command kinds, interaction states and store outcomes.
 */
namespace ProgressBoard.Application.Tasks;

public enum TaskInteractionCommandKind
{
    Request,
    MarkRead,
    Reply,
    CompleteWithEvidence,
}

/// <summary>
/// None is value 0, the default, ahead of Requested through Completed at 1 to 4.
/// </summary>
public enum TaskInteractionState
{
    None,
    Requested,
    Read,
    Replied,
    Completed,
}

public enum TaskInteractionStoreOutcome
{
    Committed,
    Replayed,
    Conflict,
    Unavailable,
}
