/*
 * Holds the immutable state of one responsibility handoff: source and target users, expiry,
 * version and the proposing operation with its reason.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Project;
public sealed record ProjectResponsibilityHandoff(ResourceId HandoffId, TenantId TenantId, ResourceId ProjectId, UserId FromUserId, UserId TargetUserId, ProjectResponsibilityHandoffState State, DateTimeOffset ExpiresAtUtc, EntityVersion Version, OperationId ProposalOperationId, string ProposalReasonCode);
