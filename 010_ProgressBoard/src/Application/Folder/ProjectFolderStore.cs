using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Folder;

namespace ProgressBoard.Application.Folder;

/// <summary>
/// Record value equality compares all five members, so two reservation keys match only when tenant,
/// actor, command code, operation and intent fingerprint are all equal.
/// </summary>
public sealed record FolderNodeReservationKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId,
    string IntentFingerprint);

public sealed record FolderNodeReservation(
    FolderNodeReservationOutcome Outcome,
    ResourceId NodeId,
    string StorageSegment,
    string IntentFingerprint);

public sealed record ProjectFolderStoreReceipt(
    ProjectFolderStoreOutcome Outcome,
    ResourceId NodeId,
    EntityVersion Version,
    ProjectFolderNodeKind IdentityKind,
    ResourceId AuthorityEntityId,
    string CanonicalName,
    OperationId OperationId,
    string IntentFingerprint,
    int IdentityCount,
    int JournalEventCount);

/// <summary>
/// Abstract base for create-folder results; callers tell success from refusal by matching on
/// CreateProjectFolderReady or CreateProjectFolderDenied.
/// </summary>
public abstract record CreateProjectFolderResult;

public sealed record CreateProjectFolderReady(
    ResourceId NodeId,
    EntityVersion Version,
    string DisplayName,
    ProjectFolderNodeKind Kind) : CreateProjectFolderResult;

/// <summary>
/// Code carries the denial reason as a plain string.
/// </summary>
public sealed record CreateProjectFolderDenied(string Code) : CreateProjectFolderResult;
