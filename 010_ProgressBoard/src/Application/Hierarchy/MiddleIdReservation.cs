using System;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Result of a middle-ID reservation.
///
/// <see cref="Outcome"/> distinguishes a fresh allocation
/// (<see cref="MiddleIdReservationOutcome.Created"/>) from a replay
/// of an earlier successful reservation
/// (<see cref="MiddleIdReservationOutcome.Replayed"/>).
/// </summary>
public sealed record MiddleIdReservation(
    MiddleIdReservationOutcome Outcome,
    ResourceId MiddleId,
    DateTimeOffset CreatedAtUtc,
    string IntentFingerprint);
