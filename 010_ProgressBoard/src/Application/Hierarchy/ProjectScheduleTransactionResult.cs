/*
 * Holds immutable records for schedule transactions. Save and rollback candidates pair a working
 * set with the receipt to store or undo, and results are abstract record bases whose sealed
 * subtypes carry either a receipt or a string code.
 */
using System;

namespace ProgressBoard.Application.Hierarchy;

public sealed record ProjectScheduleSaveCandidate(ProjectScheduleTransactionWorkingSet WorkingSet, ProjectScheduleImmutableReceipt Receipt);

public sealed record ProjectScheduleRollbackCandidate(ProjectScheduleTransactionWorkingSet WorkingSet, ProjectScheduleRollbackReceipt Receipt);

/// <summary>
/// PersistedSaveReceipt defaults to null, so an outcome can be reported without a receipt.
/// </summary>
public sealed record ProjectScheduleStoreResult(ProjectScheduleStoreOutcome Outcome, ProjectScheduleImmutableReceipt? PersistedSaveReceipt = null);

/// <summary>
/// Callers tell results apart by pattern matching on the sealed subtypes. Record equality compares
/// the carried values.
/// </summary>
public abstract record ProjectScheduleTransactionResult
{
}

public sealed record ProjectScheduleTransactionReady(Guid ScheduleId, ProjectScheduleImmutableReceipt Receipt) : ProjectScheduleTransactionResult;

public sealed record ProjectScheduleTransactionInvalid(string Code) : ProjectScheduleTransactionResult;

public sealed record ProjectScheduleTransactionConflict(string Code) : ProjectScheduleTransactionResult;

public sealed record ProjectScheduleTransactionUnavailable(string Code) : ProjectScheduleTransactionResult;

public sealed record ProjectScheduleTransactionCancelled(string Code) : ProjectScheduleTransactionResult;

public abstract record ProjectScheduleRollbackResult
{
}

public sealed record ProjectScheduleRollbackReady(ProjectScheduleRollbackReceipt Receipt) : ProjectScheduleRollbackResult;

public sealed record ProjectScheduleRollbackInvalid(string Code) : ProjectScheduleRollbackResult;
