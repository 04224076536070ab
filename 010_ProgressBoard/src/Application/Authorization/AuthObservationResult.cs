/*
 * Models failed auth-observation writes, where each failure record pairs an entity version with a
 * code and message.
 */
namespace ProgressBoard.Application.Authorization;

public sealed record AuthObservationFailure(string Code, string SafeMessage);

/// <summary>
/// Passes EntityVersion to the base record and fixes its outcome as Cancelled.
/// </summary>
public sealed record AuthObservationCancelled(Domain.Common.EntityVersion EntityVersion, AuthObservationFailure Failure) : AuthObservationWriteResult(
    Domain.Common.CommandOutcome.Cancelled,
    EntityVersion);

public sealed record AuthObservationAuthorityUnavailable(Domain.Common.EntityVersion EntityVersion, AuthObservationFailure Failure) : AuthObservationWriteResult(
    Domain.Common.CommandOutcome.AuthorityUnavailable,
    EntityVersion);
