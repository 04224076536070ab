/*
 * Enums for a task's kind, work state and closure state.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Tasks;

public enum TaskKind
{
    Internal,
    ExternalOrder,
}

public enum TaskWorkState
{
    NotStarted,
    InProgress,
    OnHold,
}

public enum TaskClosureState
{
    Ongoing,
    Completed,
    Cancelled,
}
