/*
 * Two immutable records hold authority-check results for a trash item and its parent, each tied to
 * a tenant, project, version and fingerprint, with read and write flags and an expiry time.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Application.File;

/// <summary>
/// Positional record, so equality compares every field, including the counts and the nullable
/// published ids.
/// </summary>
public sealed record TrashItemAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId ItemId,
    TrashItemKind Kind,
    ResourceId ParentId,
    EntityVersion Version,
    string Fingerprint,
    bool CanRead,
    bool CanWrite,
    ProjectTrashState State,
    string DisplayName,
    string CanonicalName,
    long ChildCount,
    long ReferenceCount,
    long FileVersionCount,
    long BlobReferenceCount,
    ResourceId? CurrentPublishedVersionId,
    ResourceId? CurrentPublishedBlobId,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Also records whether the parent is active and whether the checked canonical name was available.
/// </summary>
public sealed record TrashParentAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId ParentId,
    EntityVersion Version,
    string Fingerprint,
    bool IsActive,
    bool CanRead,
    bool CanWrite,
    string CheckedCanonicalName,
    bool CanonicalNameAvailable,
    DateTimeOffset ExpiresAtUtc);
