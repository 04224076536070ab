/*
 * Immutable records for task interactions: an incoming request, a receipt recording an actor's
 * standing on a task until ExpiresAtUtc, and a four-part key.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

/// <summary>
/// Record equality covers all eleven members, so two receipts are equal only when every field
/// matches, including Fingerprint and ExpiresAtUtc.
/// </summary>
public sealed record TaskInteractionAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId TaskId,
    UserId ActorUserId,
    bool IsActiveProjectMember,
    UserId RequesterUserId,
    UserId AssigneeUserId,
    EntityVersion InteractionVersion,
    TaskInteractionState State,
    string Fingerprint,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// This record performs no validation of its string members.
/// </summary>
public sealed record TaskInteractionRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    ResourceId TaskId,
    TaskInteractionCommandKind Kind,
    UserId TargetUserId,
    string Summary,
    string ArtifactReference,
    EntityVersion ExpectedVersion);

/// <summary>
/// The same OperationId with a different IntentFingerprint gives an unequal key.
/// </summary>
public sealed record TaskInteractionCommandKey(
    TenantId TenantId,
    UserId ActorUserId,
    OperationId OperationId,
    string IntentFingerprint);
