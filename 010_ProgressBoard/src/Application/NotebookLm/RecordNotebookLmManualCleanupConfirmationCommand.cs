/*
 * Records the actor's yes-or-no confirmation of manual cleanup for one case. Confirmed is the only
 * value beyond the base command fields, which are forwarded unchanged.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed record RecordNotebookLmManualCleanupConfirmationCommand(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid NotebookLinkId,
    Guid CaseId,
    UserId ActorUserId,
    EntityVersion ExpectedCaseVersion,
    OperationId OperationId,
    bool Confirmed)
    : NotebookLmCapacityCommand(TenantId, ProjectId, NotebookLinkId, CaseId, ActorUserId, ExpectedCaseVersion, OperationId);
