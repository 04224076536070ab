/*
 * Defines the input record for an execution preflight. It bundles the plan, the invariant report,
 * the dry-run audit event and receipt, the expected source fingerprint, the inventory, the
 * dispositions and the binding receipt. The file also declares three of the evidence gate's
 * non-success results.
 */
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationExecutionPreflightRequest(LegacyMigrationPlan Plan, MigrationInvariantReport Report, LegacyMigrationDryRunAuditEvent AuditEvent, LegacyMigrationDryRunAuditReceipt AuditReceipt, string ExpectedSourceProjectFingerprint, LegacySourceTokenInventoryReady Inventory, IReadOnlyList<LegacySourceTokenDisposition> Dispositions, LegacyMigrationInventoryBoundReceipt BindingReceipt);

/// <summary>
/// A Conflict result from the gate means the stored evidence or the rebuilt source did not match
/// the request.
/// </summary>
public sealed record LegacyMigrationExecutionEvidenceGateConflict(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;

/// <summary>
/// The gate returns this result when any exception other than cancellation escapes.
/// </summary>
public sealed record LegacyMigrationExecutionEvidenceGateUnavailable(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;

public sealed record LegacyMigrationExecutionEvidenceGateCancelled(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;
