/*
 * Declares the task consistency check, its evidence reader keyed by product id, and the failure
 * codes a check can report.
 */
namespace ProgressBoard.Application.Consistency;


public interface IBrilevioTaskConsistencyCheck
{
    Task<TaskConsistencyResult> CheckAsync(TaskConsistencyInput input, CancellationToken cancellationToken);
}

public interface ITaskConsistencyEvidenceReader
{
    Task<IReadOnlyList<TaskAuthorityEvidence>> ReadAsync(string productId, CancellationToken cancellationToken);
}

/// <summary>
/// None is 0, so a default code means no failure; every value is set explicitly, so reordering
/// members does not shift the numbers.
/// </summary>
public enum TaskConsistencyFailureCode
{
    None = 0,
    InvalidInput = 1,
    BaselineMismatch = 2,
    BeforeShaMismatch = 3,
    MissingTask = 4,
    MissingRequirement = 5,
    ProductMismatch = 6,
    OwnerMismatch = 7,
    OutsideAllowlist = 8,
    MultipleOwners = 9,
    TaskNotActive = 10,
    TaskEvidenceTooOld = 11,
    FutureTimestamp = 12,
    RenameOrMoveUnrecorded = 13,
    GeneratedFileRuleInvalid = 14,
    EntityVersionConflict = 15,
    TaskAuthorityUnavailable = 16,
    BreakGlassInvalid = 17,
    Cancelled = 18
}
