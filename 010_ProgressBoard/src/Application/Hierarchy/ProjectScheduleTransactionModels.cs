/*
 * Positional records for schedule transactions: a receipt for an applied change, a rollback
 * request, a rollback receipt, and a working set that groups project data, step settings and both
 * receipt lists. They hold data only, with value equality over every member.
 */
using System;
using System.Collections.Generic;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Records the project version before and after the change, plus operation id, request hash and
/// fingerprint strings; nothing here checks their format.
/// </summary>
public sealed record ProjectScheduleImmutableReceipt(
    Guid ProjectId,
    Guid ScheduleId,
    ProjectScheduleScope Scope,
    Guid TaskId,
    int MemberUserId,
    Guid OperationId,
    string PreviousProjectVersion,
    string NewProjectVersion,
    string RequestHash,
    string Fingerprint);

public sealed record ProjectScheduleRollbackRequest(
    Guid ProjectId,
    Guid ScheduleId,
    ProjectScheduleScope Scope,
    Guid OperationId,
    string ExpectedProjectVersion);

public sealed record ProjectScheduleRollbackReceipt(
    Guid ProjectId,
    Guid ScheduleId,
    ProjectScheduleScope Scope,
    Guid OperationId,
    string PreviousProjectVersion,
    string NewProjectVersion,
    string SaveReceiptFingerprint,
    string Fingerprint);

/// <summary>
/// Both receipt lists are typed read-only, so holders of this record cannot add or remove entries
/// through it.
/// </summary>
public sealed record ProjectScheduleTransactionWorkingSet(
    ProjectData Project,
    ProgressStepSettings Steps,
    IReadOnlyList<ProjectScheduleImmutableReceipt> SaveReceipts,
    IReadOnlyList<ProjectScheduleRollbackReceipt> RollbackReceipts);
