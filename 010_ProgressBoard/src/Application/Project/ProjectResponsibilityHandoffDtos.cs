/*
 * Immutable records carrying the inputs to propose or resolve a project responsibility handoff,
 * plus a command key that compares by value.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public sealed record ProposeResponsibilityHandoffRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ActiveProjectMemberReceipt TargetMember,
    DateTimeOffset ExpiresAtUtc,
    string ReasonCode);

/// <summary>
/// The handoff is named by id plus version, and TargetMember defaults to null when omitted.
/// </summary>
public sealed record ResolveResponsibilityHandoffRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ResourceId HandoffId,
    EntityVersion HandoffVersion,
    ProjectResponsibilityDecision Decision,
    string ReasonCode,
    ActiveProjectMemberReceipt? TargetMember = null);

/// <summary>
/// Record equality means keys whose five fields all match compare and hash alike.
/// </summary>
public sealed record ResponsibilityHandoffCommandKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId,
    string IntentFingerprint);
