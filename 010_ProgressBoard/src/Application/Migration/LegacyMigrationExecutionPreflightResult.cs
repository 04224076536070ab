/*
 * Defines the preflight result hierarchy: an abstract base, a Ready case carrying the candidate's
 * run, operation, scope, audit and inventory data, and Blocked, Conflict and Cancelled cases that
 * each hold a code and a message. Callers tell the outcomes apart by the concrete type.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public abstract record LegacyMigrationExecutionPreflightResult;

/// <summary>
/// Alongside the total, the inventory is broken down into mapped, explicitly excluded, quarantined
/// and unknown counts; IsCompleteMigration is carried as its own flag.
/// </summary>
public sealed record LegacyMigrationExecutionCandidateReady(
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId InvocationOperationId,
    TenantId TenantId,
    ResourceId ProjectId,
    UserId ActorUserId,
    string AuditFingerprint,
    string AuditSchemaVersion,
    string InventoryManifestHash,
    string BindingFingerprint,
    int InventoryTotalCount,
    int InventoryMappedCount,
    int InventoryExplicitlyExcludedCount,
    int InventoryQuarantinedCount,
    int InventoryUnknownCount,
    bool IsCompleteMigration,
    IReadOnlyList<LegacyEntityIdentity> Identities,
    IReadOnlyList<LegacySourceEntry> Entries,
    IReadOnlyList<LegacyIdMapping> IdMappings) : LegacyMigrationExecutionPreflightResult;

/// <summary>
/// Blocked, Conflict and Cancelled share the same shape and differ only in type, so the type alone
/// conveys the kind of failure.
/// </summary>
public sealed record LegacyMigrationExecutionPreflightBlocked(
    string Code,
    string SafeMessage) : LegacyMigrationExecutionPreflightResult;

public sealed record LegacyMigrationExecutionPreflightConflict(
    string Code,
    string SafeMessage) : LegacyMigrationExecutionPreflightResult;

public sealed record LegacyMigrationExecutionPreflightCancelled(
    string Code,
    string SafeMessage) : LegacyMigrationExecutionPreflightResult;
