using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

/// <summary>
/// Input for the preflight step: plan, invariant report, dry-run audit event and receipt, the
/// expected source fingerprint, inventory, dispositions and binding receipt.
/// </summary>
public sealed record LegacyMigrationExecutionPreflightRequest(LegacyMigrationPlan Plan, MigrationInvariantReport Report, LegacyMigrationDryRunAuditEvent AuditEvent, LegacyMigrationDryRunAuditReceipt AuditReceipt, string ExpectedSourceProjectFingerprint, LegacySourceTokenInventoryReady Inventory, IReadOnlyList<LegacySourceTokenDisposition> Dispositions, LegacyMigrationInventoryBoundReceipt BindingReceipt);

public abstract record LegacyMigrationExecutionPreflightResult;

/// <summary>
/// BoardJson and SettingsJson are the raw legacy source. The gate rebuilds the source from them and
/// compares it with the evidence rather than trusting stored values.
/// </summary>
public sealed record LegacyMigrationExecutionEvidenceGateRequest(UserApiSessionState Session, ProjectScope ProjectScope, TypedEntityId EvidenceId, EntityVersion ExpectedEvidenceVersion, StateOperationId InvocationOperationId, string BoardJson, string SettingsJson);

public abstract record LegacyMigrationExecutionEvidenceGateResult;

/// <summary>
/// The only outcome that carries a candidate. Every other result has a stable Code plus a
/// SafeMessage meant for display.
/// </summary>
public sealed record LegacyMigrationExecutionEvidenceGateReady(LegacyMigrationExecutionAuthorizedCandidate Candidate) : LegacyMigrationExecutionEvidenceGateResult;

public sealed record LegacyMigrationExecutionEvidenceGateBlocked(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;

/// <summary>
/// Conflict is used when the evidence or the source doesn't match. Blocked is used for session,
/// permission, input and completeness refusals.
/// </summary>
public sealed record LegacyMigrationExecutionEvidenceGateConflict(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;

public sealed record LegacyMigrationExecutionEvidenceGateUnavailable(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;

public sealed record LegacyMigrationExecutionEvidenceGateCancelled(string Code, string SafeMessage) : LegacyMigrationExecutionEvidenceGateResult;
