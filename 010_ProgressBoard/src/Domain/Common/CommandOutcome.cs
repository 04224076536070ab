/*
 * Result categories a domain command can report, from Success through BreakGlass.
 */
namespace ProgressBoard.Domain.Common;

public enum CommandOutcome
{
    Success,
    ValidationFailure,
    Conflict,
    AuthorityUnavailable,
    Cancelled,
    BreakGlass,
}
