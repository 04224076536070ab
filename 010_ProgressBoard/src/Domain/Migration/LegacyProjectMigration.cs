/*
 * Classifies legacy entities, entry dispositions and property kinds, and tracks a migration plan
 * through draft, verified, committed, rolled-back and rejected states. The planner builds a plan
 * from a legacy project snapshot and produces an invariant report for that plan. The transaction
 * interface commits a plan or rolls back a run identified by string. Each of these calls takes an
 * expected version and an operation id.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Migration;

public enum LegacyEntityType
{
    Project,
    Major,
    Middle,
    Task,
    Assignment,
    Unknown,
}

/// <summary>
/// Unclassified is the first member, so it is the default value of an uninitialised disposition.
/// </summary>
public enum LegacyEntryDisposition
{
    Unclassified,
    Mapped,
    ExplicitlyExcluded,
    Quarantined,
}

public enum LegacyPropertyKind
{
    Progress,
    ProgressNote,
    StepRank,
    StepOwner,
    StepStart,
    StepDue,
    Unknown,
}

public enum MigrationPlanState
{
    Draft,
    Verified,
    Committed,
    RolledBack,
    Rejected,
}

public interface ILegacyProjectMigrationPlanner
{
    Task<LegacyMigrationPlan> CreatePlanAsync(
        LegacyProjectSnapshot source,
        CancellationToken cancellationToken);

    Task<MigrationInvariantReport> VerifyAsync(
        LegacyMigrationPlan plan,
        CancellationToken cancellationToken);
}

public interface ILegacyMigrationTransaction
{
    Task<MigrationCommandResult> CommitAsync(
        LegacyMigrationPlan verifiedPlan,
        EntityVersion expectedVersion,
        OperationId operationId,
        CancellationToken cancellationToken);

    Task<MigrationCommandResult> RollbackAsync(
        string migrationRunId,
        EntityVersion expectedVersion,
        OperationId operationId,
        CancellationToken cancellationToken);
}
