/*
 * Records for one dry-run audit entry and the writer's reply to appending it, linked by the
 * request fingerprint that identifies the operation's content.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationDryRunAuditEvent(
    string SchemaVersion,
    TenantId TenantId,
    ResourceId ProjectId,
    UserId ActorUserId,
    OperationId OperationId,
    string RequestFingerprint,
    string SourceManifestHash,
    string? MigrationRunId,
    LegacyMigrationDryRunAuditCategory ResultCategory,
    int SourceEntryCount,
    int SnapshotEntryCount,
    int PlanEntryCount);

/// <summary>
/// The service compares this fingerprint ordinally with the event's own to detect a conflicting
/// record.
/// </summary>
public sealed record LegacyMigrationDryRunAuditReceipt(
    LegacyMigrationAuditOutcome Outcome,
    string RequestFingerprint);
