/*
 * Describes the request to reconcile a legacy migration commit whose outcome is unknown, and the
 * result records a caller gets back: reconciled with a receipt, in progress, retry the same
 * operation, or conflict, unavailable or cancelled with a code and message.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationCommitReconciliationRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    LegacyMigrationOutcomeUnknownToken Token);

/// <summary>
/// The base has no members, so callers tell outcomes apart by matching on the derived record type.
/// </summary>
public abstract record LegacyMigrationCommitReconciliationResult;

public sealed record LegacyMigrationCommitReconciled(
    LegacyMigrationAtomicCommitReceipt Receipt) : LegacyMigrationCommitReconciliationResult;

/// <summary>
/// Lease owner and expiry are nullable, so an in-progress result may carry no lease details.
/// </summary>
public sealed record LegacyMigrationCommitInProgress(
    EntityVersion StatusVersion,
    string? LeaseOwner,
    DateTimeOffset? LeaseUntil) : LegacyMigrationCommitReconciliationResult;

public sealed record LegacyMigrationCommitRetrySameOperation(
    OperationId OperationId,
    EntityVersion StatusVersion) : LegacyMigrationCommitReconciliationResult;

public sealed record LegacyMigrationCommitReconciliationConflict(
    string Code,
    string SafeMessage) : LegacyMigrationCommitReconciliationResult;

public sealed record LegacyMigrationCommitReconciliationUnavailable(
    string Code,
    string SafeMessage) : LegacyMigrationCommitReconciliationResult;

public sealed record LegacyMigrationCommitReconciliationCancelled(
    string Code,
    string SafeMessage) : LegacyMigrationCommitReconciliationResult;
