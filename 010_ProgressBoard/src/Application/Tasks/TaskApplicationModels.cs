/*
 * Immutable records carry the data for creating a task: the request with its session, scope, task
 * fields and assignee receipts, plus the key and result of reserving a task id.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.Tasks;

public sealed record ActiveTaskMemberReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId UserId,
    EntityVersion MembershipVersion,
    string Fingerprint,
    bool IsActive,
    DateTimeOffset ExpiresAtUtc);

public sealed record CreateTaskRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ResourceId MiddleId,
    TaskKind Kind,
    string Title,
    string Content,
    ActiveTaskMemberReceipt PrimaryAssignee,
    IReadOnlyList<ActiveTaskMemberReceipt> CoAssignees,
    DateTimeOffset? DueAtUtc,
    EntityVersion ExpectedMiddleVersion);

/// <summary>
/// Record equality compares all five fields by value, so keys built from the same values are equal.
/// </summary>
public sealed record TaskIdReservationKey(
    TenantId TenantId,
    UserId Actor,
    string Command,
    OperationId OperationId,
    string IntentFingerprint);

/// <summary>
/// Unlike the key, the intent fingerprint here may be null.
/// </summary>
public sealed record TaskIdReservation(
    TaskIdReservationOutcome Outcome,
    ResourceId TaskId,
    DateTimeOffset CreatedAtUtc,
    string? IntentFingerprint);
