/*
 * Immutable record bundling the identifiers, expected versions and counts for a legacy migration
 * commit, carried as the Token of LegacyMigrationAtomicCommitOutcomeUnknown.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Record equality compares all fifteen positional values, so two tokens are equal only when every
/// identifier, version and count matches.
/// </summary>
public sealed record LegacyMigrationOutcomeUnknownToken(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId OriginalExecutorUserId,
    OperationId ExecutionOperationId,
    ResourceId EvidenceId,
    EntityVersion EvidenceVersion,
    string MigrationRunId,
    string CommitFingerprint,
    EntityVersion ExpectedProjectVersion,
    EntityVersion ExpectedHierarchyVersion,
    EntityVersion ExpectedMigrationLedgerVersion,
    int SourceCount,
    int MappedCount,
    int EntityCount,
    int MappingCount);
