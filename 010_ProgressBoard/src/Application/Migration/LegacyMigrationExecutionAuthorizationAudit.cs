/*
 * Declares two immutable records for authorizing legacy migration execution: an idempotency key
 * identifying an attempt, and an audit event recording it. As records, two keys are equal when
 * their tenant, executor, command code and execution operation identifiers are all equal.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Deterministic in-memory idempotency key for an authorization attempt.
/// Its textual representation is not an access token or other secret.
/// </summary>
public sealed record LegacyMigrationExecutionAuthorizationIdempotencyKey(
    TenantId TenantId,
    UserId ExecutorUserId,
    string CommandCode,
    OperationId ExecutionOperationId);

/// <summary>
/// Captures one authorization in a flat, schema-versioned form: both users, the evidence and its
/// version, the plan, preparation and execution operations, fingerprints and hashes, the inventory
/// counts by category, and whether the migration is complete.
/// </summary>
public sealed record LegacyMigrationExecutionAuthorizationAuditEvent(
    string SchemaVersion, TenantId TenantId, ResourceId ProjectId,
    UserId PreparedByUserId, UserId ExecutorUserId,
    ResourceId EvidenceId, EntityVersion EvidenceVersion,
    string MigrationRunId,
    OperationId PlanOperationId, OperationId PreparationOperationId, OperationId ExecutionOperationId,
    string SourceProjectFingerprint, string InventoryManifestHash, string EvidenceFingerprint,
    string MappingPolicyVersion, string BindingFingerprint,
    int InventoryTotalCount, int InventoryMappedCount, int InventoryExplicitlyExcludedCount,
    int InventoryQuarantinedCount, int InventoryUnknownCount,
    bool IsCompleteMigration, string EventFingerprint);
