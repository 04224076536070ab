using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

/// <summary>Aggregate result receipt from one project's atomic apply.</summary>
public sealed record LegacyHierarchyAtomicStoreReceipt(
    LegacyHierarchyAtomicStoreOutcome Outcome,
    Guid CommitId,
    EntityVersion CommitVersion,
    TenantId TenantId,
    ResourceId ProjectId,
    OperationId ExecutionOperationId,
    string CommitFingerprint,
    int ProjectRowCount,
    int MajorRowCount,
    int MiddleRowCount,
    int TaskRowCount,
    EntityVersion PreviousProjectVersion,
    EntityVersion NewProjectVersion,
    EntityVersion PreviousHierarchyVersion,
    EntityVersion NewHierarchyVersion,
    EntityVersion PreviousMigrationLedgerVersion,
    EntityVersion NewMigrationLedgerVersion,
    int AuditEventCount,
    int OutboxEventCount);
