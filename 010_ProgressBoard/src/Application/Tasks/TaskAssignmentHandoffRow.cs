/*
 * Holds one proposed move of a task from a previous assignee to a proposed one, keyed by
 * HandoffId, with its state, version and operation details.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Positional record, so rows with equal field values compare equal.
/// </summary>
internal sealed record TaskAssignmentHandoffRow(
    Guid HandoffId,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId TaskId,
    UserId PreviousAssigneeUserId,
    UserId ProposedAssigneeUserId,
    UserId CurrentAssigneeUserId,
    EntityVersion AssignmentVersion,
    TaskAssignmentHandoffProjectionState State,
    OperationId OperationId,
    string IntentFingerprint,
    UserId ActorUserId,
    DateTimeOffset AtUtc);
