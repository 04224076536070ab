/*
 * Immutable value holding schedule identifiers, scope type and start–end times.
 */
namespace ProgressBoard;

public sealed record ProjectScheduleConflict(
    Guid ProjectId,
    Guid ScheduleId,
    Guid TaskId,
    ProjectScheduleScopeType ScopeType,
    DateTimeOffset Start,
    DateTimeOffset End);
