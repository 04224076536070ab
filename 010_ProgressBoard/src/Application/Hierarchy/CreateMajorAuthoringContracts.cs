/*
 * Declares immutable records for a create-major request and for the key and result of reserving
 * its identifier.
 */
namespace ProgressBoard.Application.Hierarchy;

using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;


/// <summary>
/// As a record, the key compares by value, so keys match only when all five components are equal.
/// </summary>
public sealed record MajorIdReservationKey(TenantId TenantId, UserId Actor, string Command, OperationId OperationId, string IntentFingerprint);
public sealed record MajorIdReservation(MajorIdReservationOutcome Outcome, ResourceId MajorId, DateTimeOffset CreatedAtUtc, string IntentFingerprint);

public sealed record CreateMajorRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    string Name,
    PublishedMajorMasterReceipt SelectedMaster,
    EntityVersion ExpectedProjectVersion,
    EntityVersion ExpectedHierarchyCountVersion);
