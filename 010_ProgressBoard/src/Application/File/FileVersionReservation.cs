/*
 * Two immutable records: a composite key for a file-version reservation request, and the
 * reservation result with its outcome, identifiers and version number.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

/// <summary>
/// Record value equality compares all five members, so two keys match only when every one of them
/// is equal.
/// </summary>
public sealed record FileVersionReservationKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId,
    string IntentFingerprint);

public sealed record FileVersionReservation(
    FileVersionReservationOutcome Outcome,
    ResourceId FileId,
    ResourceId VersionId,
    long VersionNumber,
    string IntentFingerprint);
