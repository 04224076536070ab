/*
 * Identifies one atomic migration commit by tenant, project, command code and execution operation.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Migration;

public sealed record LegacyMigrationAtomicCommitKey(
    TenantId TenantId,
    ResourceId ProjectId,
    string CommandCode,
    OperationId ExecutionOperationId);
