/*
 * Two consistency-check results fix their CommandOutcome in the base constructor call, so callers
 * supply only the operation id, checked version and failures.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Consistency;

public sealed record TaskConsistencyAuthorityUnavailable(
    OperationId OperationId,
    EntityVersion CheckedVersion,
    IReadOnlyList<TaskConsistencyFailure> Failures
)
    : TaskConsistencyResult(
        CommandOutcome.AuthorityUnavailable,
        OperationId,
        CheckedVersion,
        Failures
    );

/// <summary>
/// It has the same shape as the unavailable case; only the fixed outcome differs.
/// </summary>
public sealed record TaskConsistencyCancelled(
    OperationId OperationId,
    EntityVersion CheckedVersion,
    IReadOnlyList<TaskConsistencyFailure> Failures
)
    : TaskConsistencyResult(CommandOutcome.Cancelled, OperationId, CheckedVersion, Failures);
