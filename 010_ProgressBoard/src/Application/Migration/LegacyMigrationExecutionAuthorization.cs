/*
 * Defines the results of authorizing a legacy migration execution: a success case carrying a
 * receipt, three failure cases that carry only a code and a message, and a separate audit receipt
 * record.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Has no members, so callers tell outcomes apart by pattern matching on subtypes such as the four
/// below.
/// </summary>
public abstract record LegacyMigrationExecutionAuthorizationResult;

public sealed record LegacyMigrationExecutionAuthorizationReceipt(
    Guid EventId,
    long EventVersion,
    UserId ExecutorUserId,
    string EventFingerprint,
    string MigrationRunId,
    string EvidenceId,
    long EvidenceVersion,
    OperationId ExecutionOperationId);

/// <summary>
/// Unlike the execution receipt, this holds the event version as EntityVersion rather than long and
/// adds an audit outcome.
/// </summary>
public sealed record LegacyMigrationExecutionAuthorizationAuditReceipt(
    LegacyMigrationExecutionAuthorizationAuditOutcome Outcome,
    Guid EventId,
    EntityVersion EventVersion,
    UserId ExecutorUserId,
    string EventFingerprint);

public sealed record LegacyMigrationExecutionAuthorizationReady(LegacyMigrationExecutionAuthorizationReceipt Receipt)
    : LegacyMigrationExecutionAuthorizationResult;

/// <summary>
/// Blocked, Conflict and Unavailable share the same Code and SafeMessage shape and differ only by
/// type.
/// </summary>
public sealed record LegacyMigrationExecutionAuthorizationBlocked(string Code, string SafeMessage)
    : LegacyMigrationExecutionAuthorizationResult;

public sealed record LegacyMigrationExecutionAuthorizationConflict(string Code, string SafeMessage)
    : LegacyMigrationExecutionAuthorizationResult;

public sealed record LegacyMigrationExecutionAuthorizationUnavailable(string Code, string SafeMessage)
    : LegacyMigrationExecutionAuthorizationResult;
