/*
 * Holds the data for a legacy migration execution that has passed its evidence gate, together with
 * the gate's outcome type. A ready outcome wraps the full candidate, while a blocked outcome
 * carries only a code and a message, so callers must match on the outcome type before any
 * candidate data is reachable.
 */
using System.Collections.Generic;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationExecutionAuthorizedCandidate(
    ResourceId EvidenceId,
    EntityVersion EvidenceVersion,
    TenantId TenantId,
    ResourceId ProjectId,
    UserId PreparedByUserId,
    UserId ExecutorUserId,
    string MigrationRunId,
    OperationId PlanOperationId,
    OperationId PreparationOperationId,
    OperationId ExecutionOperationId,
    string SourceProjectFingerprint,
    string InventoryManifestHash,
    string EvidenceFingerprint,
    string MappingPolicyVersion,
    IReadOnlyList<LegacyEntityIdentity> Identities,
    IReadOnlyList<LegacySourceEntry> PlanEntries,
    IReadOnlyList<LegacyIdMapping> IdMappings,
    IReadOnlyList<LegacySourceTokenDisposition> Dispositions,
    LegacyMigrationInventoryBoundReceipt BindingReceipt);

/// <summary>
/// Has no members of its own, so callers tell outcomes apart by matching on the derived record
/// type.
/// </summary>
public abstract record LegacyMigrationExecutionEvidenceGateResult;

public sealed record LegacyMigrationExecutionEvidenceGateReady(LegacyMigrationExecutionAuthorizedCandidate Candidate)
    : LegacyMigrationExecutionEvidenceGateResult;

public sealed record LegacyMigrationExecutionEvidenceGateBlocked(
    string Code,
    string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;
