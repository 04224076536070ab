/*
 * Bundles the identifiers, actor, expected case version and operation id for cancelling a cleanup.
 * It passes each value unchanged to the capacity command base and adds nothing of its own.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed record CancelNotebookLmCleanupCommand(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid NotebookLinkId,
    Guid CaseId,
    UserId ActorUserId,
    EntityVersion ExpectedCaseVersion,
    OperationId OperationId)
    : NotebookLmCapacityCommand(TenantId, ProjectId, NotebookLinkId, CaseId, ActorUserId, ExpectedCaseVersion, OperationId);
