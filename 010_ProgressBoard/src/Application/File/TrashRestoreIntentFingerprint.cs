/*
 * Defines immutable records used when reserving a trash record: one identifies the reservation,
 * the other holds its result.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

/// <summary>
/// Records compare by value, so keys with equal fields are equal.
/// </summary>
public sealed record TrashRecordReservationKey(
    TenantId TenantId,
    UserId ActorUserId,
    string CommandCode,
    OperationId OperationId,
    string IntentFingerprint);

public sealed record TrashRecordReservation(
    TrashRecordReservationOutcome Outcome,
    ResourceId TrashRecordId,
    DateTimeOffset TrashedAtUtc,
    DateTimeOffset RetentionUntilUtc,
    string IntentFingerprint);
