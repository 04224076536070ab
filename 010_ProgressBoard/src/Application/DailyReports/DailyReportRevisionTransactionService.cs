/*
 * Saves a new revision of a daily report as an optimistic, idempotent transaction against a
 * pluggable store. SaveAsync validates the request and reads the report's working set. It then
 * either replays the earlier result for the same operation id, rejects a stale expected version,
 * or builds the next snapshot, pointer, disabled projection and receipt and hands them to the
 * store in one commit. Snapshots and receipts carry SHA-256 hashes of JSON-serialized content, so
 * a later replay can be checked against what was stored. The in-memory store keeps one working set
 * per tenant and report and replaces it whole on each successful commit.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace ProgressBoard.Application.DailyReports;
public sealed class DailyReportRevisionTransactionService
{
    /// <summary>
    /// Kinds are matched ordinally and untrimmed during validation, so a kind with different case
    /// or surrounding spaces is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedReferenceKinds = new(StringComparer.Ordinal) { "ReportPhoto", "ReportDocument", "ExpenseReceipt" };
    private readonly IDailyReportRevisionStore _store;
    public DailyReportRevisionTransactionService(IDailyReportRevisionStore store) { _store = store ?? throw new ArgumentNullException(nameof(store)); }
    public async Task<DailyReportRevisionTransactionResult> SaveAsync(DailyReportRevisionSaveRequest request, CancellationToken cancellationToken)
    {
        // A token already cancelled returns DR_CANCELLED before the store is touched.
        if (cancellationToken.IsCancellationRequested) return new DailyReportRevisionTransactionCancelled("DR_CANCELLED");
        if (!Valid(request)) return new DailyReportRevisionTransactionInvalid("DR_VALIDATION_FAILED");
        DailyReportRevisionWorkingSet current;
        // A cancellation during the read maps to DR_CANCELLED, and any other read failure maps to
        // DR_STORE_UNAVAILABLE.
        try { current = await _store.ReadAsync(request.TenantId, request.DailyReportId, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { return new DailyReportRevisionTransactionCancelled("DR_CANCELLED"); }
        catch { return new DailyReportRevisionTransactionUnavailable("DR_STORE_UNAVAILABLE"); }
        // The hash is taken from the request as sent, untrimmed and unsorted, so a retry must
        // repeat the same values to replay rather than conflict.
        var requestHash = RequestHash(request);
        // The receipt lookup runs before the version check, so a retry after a successful save
        // still replays even though the stored version has since moved past the expected one.
        if (current.Receipts.SingleOrDefault(x => x.OperationId == request.OperationId) is not null) return ReplayResult(current, request.OperationId, requestHash);
        // For example, if the stored version is 3, a request expecting 3 produces version 4, while
        // a request expecting 2 gets DR_VERSION_CONFLICT.
        if (current.Pointer.CurrentVersion != request.ExpectedCurrentVersion) return new DailyReportRevisionTransactionConflict("DR_VERSION_CONFLICT");
        // checked makes an increment past long.MaxValue throw instead of wrapping to a negative
        // version.
        var version = checked(current.Pointer.CurrentVersion + 1L);
        var snapshot = Snapshot(request, version);
        var pointer = new DailyReportRevisionCurrentPointer(request.TenantId, request.DailyReportId, version, snapshot.SnapshotHash);
        var projection = new DailyReportProjectionRecord(request.TenantId, request.DailyReportId, version, DailyReportProjectionState.Disabled, snapshot.SnapshotHash);
        var receipt = Receipt(request, requestHash, current.Pointer.CurrentVersion, version, snapshot.SnapshotHash);
        // The new working set appends to the existing snapshots, receipts and projections, so a
        // store that saves it keeps the full history.
        var next = new DailyReportRevisionWorkingSet(pointer, current.Snapshots.Concat([snapshot]).ToArray(), current.Receipts.Concat([receipt]).ToArray(), current.Projections.Concat([projection]).ToArray());
        try
        {
            var commit = await _store.CommitAsync(new DailyReportRevisionCommit(next, snapshot, projection, receipt), cancellationToken).ConfigureAwait(false);
            // Replayed means the store already held a receipt with this operation id and request
            // hash, so the stored state is re-read and verified rather than reporting this
            // attempt's objects.
            if (commit.Outcome == DailyReportRevisionStoreOutcome.Replayed) return ReplayResult(await _store.ReadAsync(request.TenantId, request.DailyReportId, cancellationToken).ConfigureAwait(false), request.OperationId, requestHash);
            // Any outcome other than Committed, Replayed or Conflict is reported as
            // DR_STORE_UNAVAILABLE.
            return commit.Outcome == DailyReportRevisionStoreOutcome.Committed ? new DailyReportRevisionTransactionReady(snapshot, pointer, projection, receipt) : commit.Outcome == DailyReportRevisionStoreOutcome.Conflict ? new DailyReportRevisionTransactionConflict("DR_VERSION_CONFLICT") : new DailyReportRevisionTransactionUnavailable("DR_STORE_UNAVAILABLE");
        }
        catch (OperationCanceledException) { return new DailyReportRevisionTransactionCancelled("DR_CANCELLED"); }
        catch { return new DailyReportRevisionTransactionUnavailable("DR_OUTCOME_UNKNOWN"); }
    }
    /// <summary>
    /// The replay counts as Ready only when the stored snapshot and projection match the receipt's
    /// version and hash and the pointer still sits on that version; once a later save has moved the
    /// pointer, it returns DR_REPLAY_UNVERIFIABLE.
    /// </summary>
    private static DailyReportRevisionTransactionResult ReplayResult(DailyReportRevisionWorkingSet current, Guid operationId, string requestHash)
    {
        var replay = current.Receipts.SingleOrDefault(x => x.OperationId == operationId); if (replay is null) return new DailyReportRevisionTransactionUnavailable("DR_REPLAY_UNVERIFIABLE");
        if (!string.Equals(replay.RequestHash, requestHash, StringComparison.Ordinal)) return new DailyReportRevisionTransactionConflict("DR_OPERATION_CONFLICT");
        var snapshot = current.Snapshots.SingleOrDefault(x => x.ReportVersion == replay.NewCurrentVersion && x.SnapshotHash == replay.SnapshotHash);
        var projection = current.Projections.SingleOrDefault(x => x.ReportVersion == replay.NewCurrentVersion && x.SnapshotHash == replay.SnapshotHash);
        return snapshot is null || projection is null || current.Pointer.CurrentVersion != replay.NewCurrentVersion || !string.Equals(current.Pointer.CurrentSnapshotHash, replay.SnapshotHash, StringComparison.Ordinal) ? new DailyReportRevisionTransactionUnavailable("DR_REPLAY_UNVERIFIABLE") : new DailyReportRevisionTransactionReady(snapshot, current.Pointer, projection, replay);
    }
    /// <summary>
    /// Null Body and Subject count as empty for the length limits of 4000 and 200, and an expected
    /// version of 0 matches a report that has never been saved.
    /// </summary>
    private static bool Valid(DailyReportRevisionSaveRequest request) => request is not null && request.TenantId != Guid.Empty && request.DailyReportId != Guid.Empty && request.OperationId != Guid.Empty && request.ExpectedCurrentVersion >= 0 && (request.Body ?? string.Empty).Length <= 4000 && (request.Subject ?? string.Empty).Length <= 200 && request.WorkMinutes >= 0 && request.Parts is not null && request.References is not null && request.ExpenseLines is not null && request.Parts.All(x => !string.IsNullOrWhiteSpace(x.Name) && x.Quantity > 0) && request.References.All(x => x is not null && x.Version > 0 && AllowedReferenceKinds.Contains(x.Kind) && !string.IsNullOrWhiteSpace(x.ReferenceId) && IsUpperSha256(x.ManifestFingerprint)) && request.ExpenseLines.All(x => x is not null && x.ExpenseLineId != Guid.Empty && !string.IsNullOrWhiteSpace(x.ExpenseItemId) && x.Amount > 0 && !string.IsNullOrWhiteSpace(x.PaymentMethod));
    private static DailyReportRevisionSnapshot Snapshot(DailyReportRevisionSaveRequest request, long version)
    {
        // Names are trimmed and sorted ordinally, so the order in which parts arrive does not
        // change the snapshot hash.
        var parts = request.Parts.Select(x => new DailyReportRevisionPart(x.Name.Trim(), x.Quantity)).OrderBy(x => x.Name, StringComparer.Ordinal).ToArray();
        var refs = request.References.Select(x => new DailyReportRevisionReference(x.Kind.Trim(), x.ReferenceId.Trim(), x.Version, x.ManifestFingerprint)).OrderBy(x => x.Kind, StringComparer.Ordinal).ThenBy(x => x.ReferenceId, StringComparer.Ordinal).ToArray();
        // Expense lines are ordered by their Guid id, so their input order does not affect the
        // hash either.
        var expenses = request.ExpenseLines.Select(x => new DailyReportExpenseLine(x.ExpenseLineId, x.ExpenseItemId.Trim(), x.Amount, x.PaymentMethod.Trim())).OrderBy(x => x.ExpenseLineId).ToArray();
        // Each hash includes the schema label and the new version, so identical content saved at
        // two versions yields different snapshot hashes.
        var hash = Hash(new { Schema = "nws/daily-report-revision/v1", request.TenantId, request.DailyReportId, request.ProjectId, request.TaskId, request.UserId, request.Subject, request.Category, request.Audience, request.WorkMinutes, request.Status, version, Body = request.Body ?? string.Empty, parts, request.NextWorkDate, request.ExpenseClaimId, refs, expenses });
        return new DailyReportRevisionSnapshot(request.TenantId, request.DailyReportId, version, request.Body ?? string.Empty, parts, request.NextWorkDate, request.ExpenseClaimId, refs, hash) { ExpenseLines = expenses, ProjectId = request.ProjectId, TaskId = request.TaskId, UserId = request.UserId, Subject = request.Subject?.Trim() ?? string.Empty, Category = request.Category?.Trim() ?? string.Empty, Audience = request.Audience?.Trim() ?? string.Empty, WorkMinutes = request.WorkMinutes, Status = request.Status?.Trim() ?? string.Empty };
    }
    /// <summary>
    /// The receipt hash binds the operation id, request hash, version transition and snapshot hash,
    /// with Flags and Reserved fixed at 0.
    /// </summary>
    private static DailyReportRevisionReceipt Receipt(DailyReportRevisionSaveRequest request, string requestHash, long previousVersion, long newVersion, string snapshotHash) { var hash = Hash(new { Schema = "nws/daily-report-receipt/v1", request.TenantId, request.DailyReportId, request.OperationId, requestHash, previousVersion, newVersion, snapshotHash, Flags = 0, Reserved = 0 }); return new(request.TenantId, request.DailyReportId, request.OperationId, requestHash, previousVersion, newVersion, snapshotHash, 0, 0, hash); }
    /// <summary>
    /// OperationId and ExpectedCurrentVersion are left out, so a retry of the same content matches
    /// the stored receipt's hash.
    /// </summary>
    private static string RequestHash(DailyReportRevisionSaveRequest request) => Hash(new { request.TenantId, request.DailyReportId, request.ProjectId, request.TaskId, request.UserId, request.Subject, request.Category, request.Audience, request.WorkMinutes, request.Status, request.Body, request.Parts, request.NextWorkDate, request.ExpenseClaimId, request.References, request.ExpenseLines });
    /// <summary>
    /// Accepts exactly 64 characters of digits or uppercase A to F, the form Hash produces through
    /// Convert.ToHexString.
    /// </summary>
    private static bool IsUpperSha256(string value) => value is { Length: 64 } && value.All(c => char.IsDigit(c) || c is >= 'A' and <= 'F');
    /// <summary>
    /// The bytes come from JSON-serializing the object, so its property order and values determine
    /// the 64-character uppercase hex result.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
public sealed class InMemoryDailyReportRevisionStore : IDailyReportRevisionStore
{
    /// <summary>
    /// Each tenant and report pair maps to one whole working set, which a commit replaces.
    /// </summary>
    private readonly Dictionary<(Guid Tenant, Guid DailyReport), DailyReportRevisionWorkingSet> _rows = new();
    /// <summary>
    /// This counter grows only when a commit is applied, not on replays or conflicts.
    /// </summary>
    public int PhysicalWriteCount { get; private set; }
    public DailyReportRevisionWorkingSet Read(Guid tenantId, Guid dailyReportId) => ReadOrNew(tenantId, dailyReportId);
    /// <summary>
    /// The token is ignored, so this read never reports cancellation.
    /// </summary>
    public Task<DailyReportRevisionWorkingSet> ReadAsync(Guid tenantId, Guid dailyReportId, CancellationToken cancellationToken) => Task.FromResult(ReadOrNew(tenantId, dailyReportId));
    public Task<DailyReportRevisionStoreResult> CommitAsync(DailyReportRevisionCommit commit, CancellationToken cancellationToken)
    {
        var key = (commit.Receipt.TenantId, commit.Receipt.DailyReportId); var current = ReadOrNew(key.TenantId, key.DailyReportId);
        // Receipts are checked before versions: the same operation id with the same request hash
        // is Replayed, and with a different hash it is a Conflict.
        var existing = current.Receipts.SingleOrDefault(x => x.OperationId == commit.Receipt.OperationId); if (existing is not null) return Task.FromResult(new DailyReportRevisionStoreResult(existing.RequestHash == commit.Receipt.RequestHash ? DailyReportRevisionStoreOutcome.Replayed : DailyReportRevisionStoreOutcome.Conflict));
        // The receipt's previous version stands in for the expected version here, so a concurrent
        // commit that advanced the pointer makes this one conflict.
        if (current.Pointer.CurrentVersion != commit.Receipt.PreviousCurrentVersion) return Task.FromResult(new DailyReportRevisionStoreResult(DailyReportRevisionStoreOutcome.Conflict));
        _rows[key] = commit.WorkingSet; PhysicalWriteCount++; return Task.FromResult(new DailyReportRevisionStoreResult(DailyReportRevisionStoreOutcome.Committed));
    }
    /// <summary>
    /// An unknown key yields version 0 with an empty hash and empty collections, and nothing is
    /// stored until a commit.
    /// </summary>
    private DailyReportRevisionWorkingSet ReadOrNew(Guid tenantId, Guid dailyReportId) => _rows.TryGetValue((tenantId, dailyReportId), out var current) ? current : new(new DailyReportRevisionCurrentPointer(tenantId, dailyReportId, 0, string.Empty), Array.Empty<DailyReportRevisionSnapshot>(), Array.Empty<DailyReportRevisionReceipt>(), Array.Empty<DailyReportProjectionRecord>());
}
