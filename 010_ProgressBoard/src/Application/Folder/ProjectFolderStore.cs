/*
 * Declares immutable positional records for a folder-node reservation's key and result, and for a
 * project-folder store receipt; as records, each compares by value.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Folder;

namespace ProgressBoard.Application.Folder;

/// <summary>
/// Two keys are equal only when all five fields match, with strings compared ordinally, so one
/// operation with a different intent fingerprint gives a different key.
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

