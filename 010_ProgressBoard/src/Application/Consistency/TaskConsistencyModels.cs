/*
 * Holds the input and results of a consistency check for one task. The input record carries
 * source-change and task evidence and an optional break-glass receipt. The abstract result derives
 * build permission, exit code and alert need from its outcome, and three sealed subtypes fix that
 * outcome to success, validation failure or conflict.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Consistency;

/// <summary>
/// Pure data carrier for one exact task's projection freshness and build-to-source evidence.
/// </summary>
public sealed record TaskConsistencyInput(
    string ProductId,
    string BuildIdentity,
    string BaselineManifestSha256,
    DateTimeOffset CheckedAtUtc,
    TimeSpan AllowedClockSkew,
    OperationId OperationId,
    EntityVersion EntityVersion,
    IReadOnlyList<SourceChangeEvidence> SourceChanges,
    IReadOnlyList<TaskAuthorityEvidence> TaskEvidence,
    IReadOnlySet<string> SignedGeneratedFileExclusions,
    BreakGlassReceipt? BreakGlass);

/// <summary>
/// One failure ties a code to an absolute path, with a task id when one applies.
/// </summary>
public sealed record TaskConsistencyFailure(
    TaskConsistencyFailureCode Code,
    string AbsolutePath,
    string? TaskId,
    string SafeMessage);

public abstract record TaskConsistencyResult(
    CommandOutcome Outcome,
    OperationId OperationId,
    EntityVersion CheckedVersion,
    IReadOnlyList<TaskConsistencyFailure> Failures)
{
    public bool BuildAllowed => Outcome == CommandOutcome.Success;
    /// <summary>
    /// Only Success gives exit code 0, so a BreakGlass outcome still blocks the build with exit
    /// code 1.
    /// </summary>
    public int ExitCode => BuildAllowed ? 0 : 1;
    /// <summary>
    /// For example, a Conflict gives BuildAllowed false, ExitCode 1 and BossAlertRequired true.
    /// </summary>
    public bool BossAlertRequired => Outcome is CommandOutcome.BreakGlass or CommandOutcome.ValidationFailure or CommandOutcome.Conflict;
}

/// <summary>
/// Success always carries an empty failure list.
/// </summary>
public sealed record TaskConsistencySucceeded(OperationId OperationId, EntityVersion CheckedVersion)
    : TaskConsistencyResult(CommandOutcome.Success, OperationId, CheckedVersion, Array.Empty<TaskConsistencyFailure>());

public sealed record TaskConsistencyValidationFailed(OperationId OperationId, EntityVersion CheckedVersion, IReadOnlyList<TaskConsistencyFailure> Failures)
    : TaskConsistencyResult(CommandOutcome.ValidationFailure, OperationId, CheckedVersion, Failures);

public sealed record TaskConsistencyConflict(OperationId OperationId, EntityVersion CheckedVersion, IReadOnlyList<TaskConsistencyFailure> Failures)
    : TaskConsistencyResult(CommandOutcome.Conflict, OperationId, CheckedVersion, Failures);
