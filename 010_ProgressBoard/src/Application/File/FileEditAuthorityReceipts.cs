namespace ProgressBoard.Application.File;

using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

/// <summary>Immutable folder authority receipt with access flags, fingerprint and expiry.</summary>
public sealed record FileEditFolderAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FolderId,
    EntityVersion FolderVersion,
    string Fingerprint,
    bool CanRead,
    bool CanWrite,
    DateTimeOffset ExpiresAtUtc);

/// <summary>Immutable lease-policy authority receipt for a tenant and explicit expiry.</summary>
public sealed record FileEditLeasePolicyReceipt(TenantId TenantId, long PolicyVersion, string Fingerprint, TimeSpan LeaseDuration, DateTimeOffset ExpiresAtUtc);

/// <summary>Immutable lease-scoped authority receipt for a file, its base revision and the lease owner.</summary>
public sealed record FileEditLeaseAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FileId,
    ResourceId LeaseId,
    UserId OwnerUserId,
    EntityVersion BaseFileEntityVersion,
    ResourceId? BasePublishedVersionId,
    DateTimeOffset AcquiredAtUtc,
    DateTimeOffset ExpiresAtUtc,
    ProjectFileEditLeaseState State,
    EntityVersion LeaseVersion,
    string Fingerprint,
    DateTimeOffset ReceiptExpiresAtUtc);
