/*
 * Declares result records: a store result that wraps one outcome, and a transaction result family
 * in which one case carries snapshot, pointer, projection and receipt together while four failure
 * cases each carry a string code.
 */
namespace ProgressBoard.Application.DailyReports;

public sealed record DailyReportRevisionStoreResult(
    DailyReportRevisionStoreOutcome Outcome);

/// <summary>
/// Being abstract, this record is never created directly, so callers get one of the sealed derived
/// cases and can branch on its type.
/// </summary>
public abstract record DailyReportRevisionTransactionResult;

public sealed record DailyReportRevisionTransactionReady(
    DailyReportRevisionSnapshot Snapshot,
    DailyReportRevisionCurrentPointer Pointer,
    DailyReportProjectionRecord Projection,
    DailyReportRevisionReceipt Receipt)
    : DailyReportRevisionTransactionResult;

public sealed record DailyReportRevisionTransactionInvalid(string Code)
    : DailyReportRevisionTransactionResult;

public sealed record DailyReportRevisionTransactionConflict(string Code)
    : DailyReportRevisionTransactionResult;

public sealed record DailyReportRevisionTransactionUnavailable(string Code)
    : DailyReportRevisionTransactionResult;

public sealed record DailyReportRevisionTransactionCancelled(string Code)
    : DailyReportRevisionTransactionResult;
