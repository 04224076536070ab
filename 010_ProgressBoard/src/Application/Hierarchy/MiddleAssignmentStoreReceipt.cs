using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Hierarchy;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Bounded, actor-free store result. It intentionally omits every raw SQL, client,
/// actor model, password, token, endpoint/model name, storage locator, and exception
/// value. Rejections never carry any of those payloads.
/// </summary>
public sealed record MiddleAssignmentStoreReceipt(
    MiddleAssignmentStoreOutcome Outcome,
    MiddleAssignmentCommand Command,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MiddleId,
    ResourceId AssignmentId,
    UserId TargetUserId,
    MiddleAssignmentPriorState PreviousState,
    MiddleResponsibilityAssignmentState NewState,
    EntityVersion PreviousVersion,
    EntityVersion NewVersion,
    OperationId OperationId,
    string Intent,
    int AssignmentRows,
    int AssignmentEvents,
    int AcceptedResponsibleCount,
    int MiddleUpdates,
    int AclRows,
    int TaskRows,
    int ExternalRows,
    int AiRows);
