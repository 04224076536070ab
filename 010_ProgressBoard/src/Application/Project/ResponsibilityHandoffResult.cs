using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

/// <summary>
/// A positional record, so two receipts are equal only when every field matches. It carries the
/// responsible user both before and after the operation, so a caller can compare them.
/// IntentFingerprint may be null.
/// </summary>
public sealed record ResponsibilityProposalReceipt(
    ResponsibilityHandoffStoreOutcome Outcome,
    ResourceId HandoffId,
    EntityVersion Version,
    UserId FromUserId,
    UserId TargetUserId,
    UserId PreviousResponsibleUserId,
    UserId CurrentResponsibleUserId,
    EntityVersion ResponsibilityVersion,
    ProjectResponsibilityHandoffState State,
    DateTimeOffset ExpiresAtUtc,
    OperationId OperationId,
    string? IntentFingerprint,
    int OperationEventCount);

/// <summary>
/// Unlike the proposal receipt, it holds the handoff state both before and after resolution. It
/// keeps separate operation and aggregate event counts.
/// </summary>
public sealed record ResponsibilityResolutionReceipt(
    ResponsibilityHandoffStoreOutcome Outcome,
    ResourceId HandoffId,
    EntityVersion Version,
    UserId PreviousResponsibleUserId,
    UserId CurrentResponsibleUserId,
    UserId TargetUserId,
    ProjectResponsibilityHandoffState PreviousState,
    ProjectResponsibilityHandoffState CurrentState,
    DateTimeOffset ResolvedAtUtc,
    OperationId OperationId,
    string? IntentFingerprint,
    int ResponsibleCount,
    int OperationEventCount,
    int AggregateEventCount);

/// <summary>
/// It declares no members and, being abstract, cannot be created directly. Derived records get
/// compiler-generated value equality.
/// </summary>
public abstract record ResponsibilityHandoffResult;
