/*
 * Schedule scope and outcome values; ThisDay and Committed are each value 0, the default.
 */
namespace ProgressBoard.Application.Scheduling;

public enum ScheduleScope
{
    ThisDay,
    AllDays,
}

public enum ScheduleOutcome
{
    Committed,
    Replayed,
    Invalid,
    Denied,
    NotFound,
    Conflict,
    Unavailable,
}
