/*
 * Defines two immutable records: a reservation key and a reservation result holding outcome,
 * assignment id, proposal time and intent.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Record value equality makes two keys equal only when all five members, both strings included,
/// match exactly.
/// </summary>
public sealed record MiddleAssignmentReservationKey(
    TenantId Tenant,
    UserId Actor,
    string Command,
    OperationId Operation,
    string Intent);

/// <summary>
/// Equality compares ProposedAtUtc by instant, so equal moments with different offsets still match.
/// </summary>
public sealed record MiddleAssignmentReservation(
    MiddleAssignmentReservationOutcome Outcome,
    ResourceId AssignmentId,
    DateTimeOffset ProposedAtUtc,
    string Intent);
