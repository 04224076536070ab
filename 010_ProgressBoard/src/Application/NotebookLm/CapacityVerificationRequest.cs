/*
 * Holds the same eight values as the verify command, mode included, but is standalone rather than
 * derived from the capacity command base.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.NotebookLm;

public sealed record CapacityVerificationRequest(TenantId TenantId, ResourceId ProjectId, Guid NotebookLinkId, Guid CaseId, UserId ActorUserId, EntityVersion ExpectedCaseVersion, OperationId OperationId, NotebookLmCapacityVerificationMode VerificationMode);
