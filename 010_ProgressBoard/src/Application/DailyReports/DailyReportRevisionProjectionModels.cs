/*
 * Immutable records for a tenant's daily report revisions: a current-version pointer, projection
 * entries and receipts, plus a working set and a commit that bundle them together.
 */
using System;
using System.Collections.Generic;

namespace ProgressBoard.Application.DailyReports;

public sealed record DailyReportRevisionCurrentPointer(Guid TenantId, Guid DailyReportId, long CurrentVersion, string CurrentSnapshotHash);

public sealed record DailyReportProjectionRecord(Guid TenantId, Guid DailyReportId, long ReportVersion, DailyReportProjectionState State, string SnapshotHash);

/// <summary>
/// Holds both the prior and new current version, plus counts of schedule and expense-payment
/// writes.
/// </summary>
public sealed record DailyReportRevisionReceipt(Guid TenantId, Guid DailyReportId, Guid OperationId, string RequestHash, long PreviousCurrentVersion, long NewCurrentVersion, string SnapshotHash, int ScheduleWriteCount, int ExpensePaymentWriteCount, string Fingerprint);

public sealed record DailyReportRevisionWorkingSet(DailyReportRevisionCurrentPointer Pointer, IReadOnlyList<DailyReportRevisionSnapshot> Snapshots, IReadOnlyList<DailyReportRevisionReceipt> Receipts, IReadOnlyList<DailyReportProjectionRecord> Projections);

/// <summary>
/// Pairs the working set with one new snapshot, projection and receipt.
/// </summary>
public sealed record DailyReportRevisionCommit(DailyReportRevisionWorkingSet WorkingSet, DailyReportRevisionSnapshot Snapshot, DailyReportProjectionRecord Projection, DailyReportRevisionReceipt Receipt);
