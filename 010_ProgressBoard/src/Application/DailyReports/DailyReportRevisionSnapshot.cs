/*
 * Two immutable records describe one daily report revision: a snapshot tied to a tenant, version
 * and hash, and a save request with the same content fields. Fields missing from the positional
 * constructors are set through init-only properties.
 */
namespace ProgressBoard.Application.DailyReports;

/// <summary>Immutable revision-snapshot materialisation boundary for one tenant.</summary>
public sealed record DailyReportRevisionSnapshot(
    Guid TenantId,
    Guid DailyReportId,
    long ReportVersion,
    string Body,
    IReadOnlyList<DailyReportRevisionPart> Parts,
    DateOnly? NextWorkDate,
    Guid ExpenseClaimId,
    IReadOnlyList<DailyReportRevisionReference> References,
    string SnapshotHash)
{
    /// <summary>
    /// Defaults to the shared empty array, so a snapshot built without setting it exposes an empty
    /// list, not null.
    /// </summary>
    public IReadOnlyList<DailyReportExpenseLine> ExpenseLines { get; init; } =
        Array.Empty<DailyReportExpenseLine>();

    /// <summary>
    /// Unset init properties stay Guid.Empty, zero or an empty string; record equality compares
    /// them too, and compares lists by reference.
    /// </summary>
    public Guid ProjectId { get; init; }
    public Guid TaskId { get; init; }
    public int UserId { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Audience { get; init; } = string.Empty;
    public int WorkMinutes { get; init; }
    public string Status { get; init; } = string.Empty;
}

/// <summary>
/// The content matches the snapshot, but it has no hash and carries ExpectedCurrentVersion and
/// OperationId instead of ReportVersion.
/// </summary>
public sealed record DailyReportRevisionSaveRequest(
    Guid TenantId,
    Guid DailyReportId,
    long ExpectedCurrentVersion,
    Guid OperationId,
    string Body,
    IReadOnlyList<DailyReportRevisionPart> Parts,
    DateOnly? NextWorkDate,
    Guid ExpenseClaimId,
    IReadOnlyList<DailyReportRevisionReference> References)
{
    public IReadOnlyList<DailyReportExpenseLine> ExpenseLines { get; init; } =
        Array.Empty<DailyReportExpenseLine>();

    public Guid ProjectId { get; init; }
    public Guid TaskId { get; init; }
    public int UserId { get; init; }
    public string Subject { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Audience { get; init; } = string.Empty;
    public int WorkMinutes { get; init; }
    public string Status { get; init; } = string.Empty;
}
