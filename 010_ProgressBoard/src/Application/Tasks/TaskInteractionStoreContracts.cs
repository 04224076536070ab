/*
 * Defines the records for task interaction data. A snapshot carries tenant, project and task
 * identifiers, a version, state, requester, assignee and a list of events. A store receipt wraps a
 * snapshot together with a store outcome.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Tasks;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Each event ties an actor and a target user to an operation id and an intent fingerprint.
/// </summary>
public sealed record TaskInteractionEvent(
    long Sequence,
    TaskInteractionCommandKind Kind,
    UserId ActorUserId,
    UserId TargetUserId,
    DateTimeOffset OccurredAtUtc,
    string Summary,
    string? ArtifactReference,
    OperationId OperationId,
    string IntentFingerprint);

public sealed record TaskInteractionSnapshot(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId TaskId,
    EntityVersion Version,
    TaskInteractionState State,
    UserId RequesterUserId,
    UserId AssigneeUserId,
    IReadOnlyList<TaskInteractionEvent> Events);

/// <summary>
/// The two row counts are reported apart, one for interaction rows and one for event rows.
/// </summary>
public sealed record TaskInteractionStoreReceipt(
    TaskInteractionStoreOutcome Outcome,
    TaskInteractionSnapshot Snapshot,
    OperationId OperationId,
    string IntentFingerprint,
    int InteractionRows,
    int EventRows);
