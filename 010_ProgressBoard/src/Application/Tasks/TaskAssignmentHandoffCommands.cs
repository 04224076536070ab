using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Proposes a handoff of a task assignment to another user.
/// </summary>
public sealed record ProposeTaskAssignmentHandoff(
    /// <summary>Tenant whose task is being handed off.</summary>
    TenantId TenantId,

    /// <summary>Owning project for the task.</summary>
    ResourceId ProjectId,

    /// <summary>Task whose assignment is being handed off.</summary>
    ResourceId TaskId,

    /// <summary>User proposing the handoff.</summary>
    UserId ActorUserId,

    /// <summary>User proposed to receive the task assignment.</summary>
    UserId ProposedAssigneeUserId,

    /// <summary>Assignment version the caller expects.</summary>
    EntityVersion ExpectedAssignmentVersion,

    /// <summary>Key correlating this command with its outcome.</summary>
    OperationId OperationId,

    /// <summary>Fingerprint bound to this command.</summary>
    string IntentFingerprint,

    /// <summary>Timestamp for the handoff proposal.</summary>
    DateTimeOffset AtUtc);

/// <summary>
/// Resolves a task assignment handoff with a decision.
/// </summary>
public sealed record ResolveTaskAssignmentHandoff(
    /// <summary>Tenant whose task is being handed off.</summary>
    TenantId TenantId,

    /// <summary>Owning project for the task.</summary>
    ResourceId ProjectId,

    /// <summary>Task whose assignment is being handed off.</summary>
    ResourceId TaskId,

    /// <summary>Handoff being resolved.</summary>
    Guid HandoffId,

    /// <summary>User resolving the handoff.</summary>
    UserId ActorUserId,

    /// <summary>Requested handoff resolution.</summary>
    TaskAssignmentHandoffDecision Decision,

    /// <summary>Assignment version the caller expects.</summary>
    EntityVersion ExpectedAssignmentVersion,

    /// <summary>Key correlating this command with its outcome.</summary>
    OperationId OperationId,

    /// <summary>Fingerprint bound to this command.</summary>
    string IntentFingerprint,

    /// <summary>Timestamp for the handoff resolution.</summary>
    DateTimeOffset AtUtc);
