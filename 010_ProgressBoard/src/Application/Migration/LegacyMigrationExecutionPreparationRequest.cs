/*
 * Carries the inputs for preparing migration execution: the ready source envelope, plan, verified
 * report, dry-run audit event and receipt, mapping policy version and transformation witnesses.
 */
using ProgressBoard.Domain.Migration;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationExecutionPreparationRequest(
    LegacyProjectSourceEnvelopeReady SourceEnvelope,
    LegacyMigrationPlan Plan,
    MigrationInvariantReport VerifiedReport,
    LegacyMigrationDryRunAuditEvent AuditEvent,
    LegacyMigrationDryRunAuditReceipt AuditReceipt,
    string MappingPolicyVersion,
    IReadOnlyList<LegacyLosslessTransformationWitness> Witnesses);
