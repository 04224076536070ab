using ProgressBoard.Domain.Common;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>Initial edit lease acquisition outcome.</summary>
public abstract record ManageProjectFileEditLeaseResult;

/// <summary>Lease was acquired.</summary>
public sealed record ManageProjectFileEditLeaseReady(
    ResourceId LeaseId,
    ProjectFileEditLeaseState State,
    EntityVersion LeaseVersion,
    DateTimeOffset ExpiresAtUtc) : ManageProjectFileEditLeaseResult;

/// <summary>Authority denial.</summary>
public sealed record ManageProjectFileEditLeaseDenied(string Code) : ManageProjectFileEditLeaseResult;

/// <summary>Malformed or stale request.</summary>
public sealed record ManageProjectFileEditLeaseInvalid(string Code) : ManageProjectFileEditLeaseResult;

/// <summary>Another lease already owns the target file.</summary>
public sealed record ManageProjectFileEditLeaseConflict(string Code) : ManageProjectFileEditLeaseResult;

/// <summary>Lease infrastructure unavailable.</summary>
public sealed record ManageProjectFileEditLeaseUnavailable(string Code) : ManageProjectFileEditLeaseResult;

/// <summary>Commit persistence outcome was unknown.</summary>
public sealed record ManageProjectFileEditLeaseOutcomeUnknown(
    string Code,
    OperationId OperationId) : ManageProjectFileEditLeaseResult;

/// <summary>The acquisition request was cancelled.</summary>
public sealed record ManageProjectFileEditLeaseCancelled(string Code) : ManageProjectFileEditLeaseResult;
