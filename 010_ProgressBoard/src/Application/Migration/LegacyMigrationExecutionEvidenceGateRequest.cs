/*
 * Carries the session, project scope, expected evidence version, raw board and settings JSON, and
 * invocation operation id into the evidence gate.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationExecutionEvidenceGateRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    ResourceId EvidenceId,
    EntityVersion ExpectedEvidenceVersion,
    byte[] BoardJson,
    byte[] SettingsJson,
    OperationId InvocationOperationId);
