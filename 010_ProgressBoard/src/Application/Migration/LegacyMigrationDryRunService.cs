/*
 * Runs a legacy project migration as a dry run: it validates the request, builds a snapshot from
 * the source envelope, has the planner create a plan and then verify it, and reports counts and ID
 * mappings in a receipt. The outcome is returned as a LegacyMigrationDryRunResult subtype.
 * Cancellation, authority-unavailable, planning and argument exceptions are caught and turned into
 * coded results, so callers switch on the result type. Any other exception propagates.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationDryRunReceipt(
    string MigrationRunId,
    OperationId OperationId,
    int SourceEntryCount,
    int SnapshotEntryCount,
    int PlanEntryCount,
    IReadOnlyList<CollectionInvariantCount> Collections,
    IReadOnlyList<LegacyIdMapping> IdMappings);

public abstract record LegacyMigrationDryRunResult
{
    /// <summary>
    /// Only derived records can call this constructor, so callers build one of the concrete result
    /// records declared below.
    /// </summary>
    protected LegacyMigrationDryRunResult()
    {
    }
}

public sealed record LegacyMigrationDryRunReady(LegacyMigrationDryRunReceipt Receipt)
    : LegacyMigrationDryRunResult;

public sealed record LegacyMigrationDryRunBlocked(
    LegacyMigrationDryRunReceipt Receipt,
    MigrationInvariantReport Report) : LegacyMigrationDryRunResult;

public sealed record LegacyMigrationDryRunValidationFailed(
    string Code,
    string SafeMessage) : LegacyMigrationDryRunResult;

public sealed record LegacyMigrationDryRunAuthorityUnavailable(
    string Code,
    string SafeMessage) : LegacyMigrationDryRunResult;

public sealed record LegacyMigrationDryRunCancelled(
    string Code,
    string SafeMessage) : LegacyMigrationDryRunResult;

public sealed class LegacyMigrationAuthorityUnavailableException : Exception
{
    /// <summary>
    /// The message goes to the base Exception, so ExecuteAsync reads it back through Message and
    /// returns it as SafeMessage alongside Code.
    /// </summary>
    public LegacyMigrationAuthorityUnavailableException(string code, string safeMessage)
        : base(safeMessage) => Code = code;

    public string Code { get; }
}

public sealed class LegacyMigrationDryRunService
{
    private readonly LegacyProjectSnapshotFactory _snapshotFactory;
    private readonly ILegacyProjectMigrationPlanner _planner;

    public LegacyMigrationDryRunService(
        LegacyProjectSnapshotFactory snapshotFactory,
        ILegacyProjectMigrationPlanner planner)
    {
        _snapshotFactory = snapshotFactory
            ?? throw new ArgumentNullException(nameof(snapshotFactory));
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
    }

    public async Task<LegacyMigrationDryRunResult> ExecuteAsync(
        LegacyMigrationDryRunRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            ValidateRequest(request);
            // Cancellation is checked only after validation, so an invalid request reports a
            // validation failure even when the token is already cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            LegacyProjectSnapshot snapshot = _snapshotFactory.Create(
                request.SourceEnvelope,
                cancellationToken);
            // This count is taken before planning, while SnapshotEntryCount rereads
            // snapshot.Entries.Count after verification, so the receipt shows any change in
            // between.
            int sourceCount = snapshot.Entries.Count;
            LegacyMigrationPlan plan = await _planner.CreatePlanAsync(
                snapshot,
                cancellationToken).ConfigureAwait(false);
            MigrationInvariantReport report = await _planner.VerifyAsync(
                plan,
                cancellationToken).ConfigureAwait(false);
            LegacyMigrationDryRunReceipt receipt = new(
                plan.MigrationRunId,
                plan.OperationId,
                sourceCount,
                snapshot.Entries.Count,
                plan.Entries.Count,
                report.Collections,
                plan.IdMappings);
            // The result is Ready only when commit is allowed and nothing is quarantined. For
            // example, CanCommit true with QuarantinedCount 2 still gives Blocked, and both
            // results carry the same receipt.
            return !report.CanCommit || report.QuarantinedCount != 0
                ? new LegacyMigrationDryRunBlocked(receipt, report)
                : new LegacyMigrationDryRunReady(receipt);
        }
        catch (OperationCanceledException)
        {
            // Cancellation raised by the token check, the snapshot factory or the planner lands
            // here, including TaskCanceledException, which derives from
            // OperationCanceledException.
            return new LegacyMigrationDryRunCancelled(
                "MIGRATION_DRYRUN_CANCELLED",
                "移行事前確認を取り消しました。");
        }
        catch (LegacyMigrationAuthorityUnavailableException exception)
        {
            return new LegacyMigrationDryRunAuthorityUnavailable(
                exception.Code,
                exception.Message);
        }
        catch (LegacyMigrationPlanningException exception)
        {
            return new LegacyMigrationDryRunValidationFailed(
                exception.Code,
                exception.Message);
        }
        catch (ArgumentException)
        {
            // ArgumentNullException derives from ArgumentException, so null checks in
            // ValidateRequest also end here. The caller gets a fixed code and message rather than
            // the exception text.
            return new LegacyMigrationDryRunValidationFailed(
                "MIGRATION_DRYRUN_REQUEST_INVALID",
                "移行事前確認の入力が不正です。");
        }
    }

    private static void ValidateRequest(LegacyMigrationDryRunRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.SourceEnvelope);
        ArgumentNullException.ThrowIfNull(request.Context);
        // An actor or request ID that is empty or only whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(request.Context.ActorUserId)
            || string.IsNullOrWhiteSpace(request.Context.RequestId))
        {
            throw new ArgumentException("operation context required", nameof(request));
        }
    }
}
