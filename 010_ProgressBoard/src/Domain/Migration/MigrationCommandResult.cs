/*
 * Represents the result of a migration command as records that share a base holding the run id,
 * entity version and outcome. Each of the four sealed subtypes passes a fixed CommandOutcome to
 * the base, so callers can branch either on the record type or on Outcome.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Migration;

public abstract record MigrationCommandResult(
    string MigrationRunId,
    EntityVersion EntityVersion,
    CommandOutcome Outcome);

public sealed record MigrationCommandSucceeded(
    string MigrationRunId,
    EntityVersion EntityVersion)
    : MigrationCommandResult(
        MigrationRunId,
        EntityVersion,
        CommandOutcome.Success);

/// <summary>
/// Every failure variant carries a MigrationFailureDetail; only the success record has none.
/// </summary>
public sealed record MigrationValidationFailed(
    string MigrationRunId,
    EntityVersion EntityVersion,
    MigrationFailureDetail Failure)
    : MigrationCommandResult(
        MigrationRunId,
        EntityVersion,
        CommandOutcome.ValidationFailure);

public sealed record MigrationConflict(
    string MigrationRunId,
    EntityVersion EntityVersion,
    MigrationFailureDetail Failure)
    : MigrationCommandResult(
        MigrationRunId,
        EntityVersion,
        CommandOutcome.Conflict);

public sealed record MigrationAuthorityUnavailable(
    string MigrationRunId,
    EntityVersion EntityVersion,
    MigrationFailureDetail Failure)
    : MigrationCommandResult(
        MigrationRunId,
        EntityVersion,
        CommandOutcome.AuthorityUnavailable);
