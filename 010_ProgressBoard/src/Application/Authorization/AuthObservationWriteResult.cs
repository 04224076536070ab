/*
 * Represents the outcome of writing an auth observation. Each derived record passes a fixed
 * CommandOutcome to the abstract base, so choosing the subtype sets the outcome.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Authorization;

public abstract record AuthObservationWriteResult(
    CommandOutcome Outcome,
    EntityVersion EntityVersion);

public sealed record AuthObservationWritten(
    EntityVersion EntityVersion)
    : AuthObservationWriteResult(CommandOutcome.Success, EntityVersion);

public sealed record AuthObservationValidationFailed(
    EntityVersion EntityVersion,
    AuthObservationFailure Failure)
    : AuthObservationWriteResult(CommandOutcome.ValidationFailure, EntityVersion);

/// <summary>
/// Carries the same fields as AuthObservationValidationFailed, so only the Outcome value tells a
/// conflict apart from a validation failure.
/// </summary>
public sealed record AuthObservationConflict(
    EntityVersion EntityVersion,
    AuthObservationFailure Failure)
    : AuthObservationWriteResult(CommandOutcome.Conflict, EntityVersion);
