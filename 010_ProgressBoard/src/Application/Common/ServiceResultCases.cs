/*
 * Each case passes its own fixed CommandOutcome to ServiceResult<T>. Success carries the value and
 * its entity version, and each failure case carries a ServiceFailure.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Common;

public sealed record ServiceSucceeded<T>(T Value, EntityVersion EntityVersion)
    : ServiceResult<T>(CommandOutcome.Success);

public sealed record ServiceValidationFailed<T>(ServiceFailure Failure)
    : ServiceResult<T>(CommandOutcome.ValidationFailure);

/// <summary>
/// A conflict also returns the entity's current version.
/// </summary>
public sealed record ServiceConflict<T>(ServiceFailure Failure, EntityVersion CurrentVersion)
    : ServiceResult<T>(CommandOutcome.Conflict);

public sealed record ServiceAuthorityUnavailable<T>(ServiceFailure Failure)
    : ServiceResult<T>(CommandOutcome.AuthorityUnavailable);

public sealed record ServiceCancelled<T>(ServiceFailure Failure)
    : ServiceResult<T>(CommandOutcome.Cancelled);

public sealed record UnitValue
{
    /// <summary>
    /// The private constructor allows no other instance, so this is the only UnitValue.
    /// </summary>
    public static readonly UnitValue Value = new();

    private UnitValue() { }
}
