/*
 * Models the result of preparing legacy migration evidence as an abstract base record with five
 * sealed outcomes shown here: one ready result that carries the evidence details, and four
 * non-ready results that each carry a code and a message.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public abstract record LegacyMigrationPreparationEvidenceResult;

/// <summary>
/// IsCompleteMigration is stored as supplied and is not derived from the inventory counts in this
/// record.
/// </summary>
public sealed record LegacyMigrationPreparationEvidenceReady(
    string EvidenceId,
    string EvidenceFingerprint,
    string SchemaVersion,
    long EntityVersion,
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId InvocationOperationId,
    int InventoryTotalCount,
    int InventoryMappedCount,
    int InventoryExplicitlyExcludedCount,
    int InventoryQuarantinedCount,
    int InventoryUnknownCount,
    bool IsCompleteMigration) : LegacyMigrationPreparationEvidenceResult;

/// <summary>
/// The four non-ready outcomes have the same Code and SafeMessage fields, so callers can tell them
/// apart only by their record type.
/// </summary>
public sealed record LegacyMigrationPreparationEvidenceBlocked(
    string Code,
    string SafeMessage) : LegacyMigrationPreparationEvidenceResult;

public sealed record LegacyMigrationPreparationEvidenceConflict(
    string Code,
    string SafeMessage) : LegacyMigrationPreparationEvidenceResult;

public sealed record LegacyMigrationPreparationEvidenceUnavailable(
    string Code,
    string SafeMessage) : LegacyMigrationPreparationEvidenceResult;

public sealed record LegacyMigrationPreparationEvidenceCancelled(
    string Code,
    string SafeMessage) : LegacyMigrationPreparationEvidenceResult;
