/*
 * Holds one trashed item's facts as a single immutable value: where it came from, who trashed it
 * and when, its retention and legal hold, version, state and linked counts.
 */
namespace ProgressBoard.Application.File;

using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

/// <summary>
/// Record equality compares every field, Fingerprint and ExpiresAtUtc included; both published ids
/// may be null.
/// </summary>
public sealed record HiddenTrashRecordAuthorityReceipt(TenantId TenantId, ResourceId ProjectId, ResourceId TrashRecordId, ResourceId ItemId, TrashItemKind Kind, ResourceId OriginalParentId, string OriginalDisplayName, string OriginalCanonicalName, UserId TrashedByUserId, DateTimeOffset TrashedAtUtc, DateTimeOffset RetentionUntilUtc, bool LegalHold, EntityVersion RecordVersion, ProjectTrashState State, string Fingerprint, long FileVersionCount, long BlobReferenceCount, ResourceId? CurrentPublishedVersionId, ResourceId? CurrentPublishedBlobId, DateTimeOffset ExpiresAtUtc);
