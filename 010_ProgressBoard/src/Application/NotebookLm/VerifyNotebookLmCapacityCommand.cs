/*
 * Requests capacity verification for one case by adding a verification mode to the base command
 * fields, which pass through unchanged. Its fields match CapacityVerificationRequest one for one.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed record VerifyNotebookLmCapacityCommand(
    TenantId TenantId,
    ResourceId ProjectId,
    Guid NotebookLinkId,
    Guid CaseId,
    UserId ActorUserId,
    EntityVersion ExpectedCaseVersion,
    OperationId OperationId,
    NotebookLmCapacityVerificationMode VerificationMode)
    : NotebookLmCapacityCommand(TenantId, ProjectId, NotebookLinkId, CaseId, ActorUserId, ExpectedCaseVersion, OperationId);
