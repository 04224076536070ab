namespace ProgressBoard.Domain.Common;

/// <summary>Safe, neutral outcome of a domain operation (no exceptions or internals as result values).</summary>
public enum CommandOutcome
{
    /// <summary>
    /// Succeeded is the zero value, so a default CommandOutcome reads as success.
    /// </summary>
    Succeeded,
    NotFound,
    ValidationFailed,
    Conflict,
    Deleted,
    Restored,
    PurgeImpactComputed,
    PurgeBlocked,
    Purged,
    AlreadyRestored,
    NoParentAssociationChange,
    SameParentAlreadyAssociated,
    /// <summary>Ordered children parameter drifted from persisted membership (scoped fail-closed).</summary>
    OrderingMembershipMismatch,
    /// <summary>Authorization layer denied the operation (protected mutation boundary).</summary>
    AuthorizationDenied,
    /// <summary>Requested behavior cannot be applied.</summary>
    InvalidOperation
}

/// <summary>Safe failure envelope mapping to Outcome; callers depend on stable semantics, not implementation outcomes.</summary>
public sealed record CommandFailure(CommandOutcome Outcome, string? Code, string? SafeMessage)
{
    /// <summary>
    /// Every outcome other than Succeeded counts as failure, including Deleted, Restored and
    /// Purged, so check Outcome itself for those.
    /// </summary>
    public bool IsFailure => Outcome != CommandOutcome.Succeeded;
}
