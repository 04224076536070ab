/*
 * Records one task's place in the project hierarchy, with its requester, its initial, current and
 * co-assignees, its assignment version and the operation that created it.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Record equality compares CoAssigneeUserIds by array reference, not by the array's contents.
/// </summary>
internal sealed record TaskAssignmentRow(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    ResourceId TaskId,
    UserId RequesterUserId,
    UserId InitialAssigneeUserId,
    UserId CurrentAssigneeUserId,
    UserId[] CoAssigneeUserIds,
    EntityVersion AssignmentVersion,
    OperationId CreateOperationId,
    string CreateIntentFingerprint,
    DateTimeOffset CreatedAtUtc);
