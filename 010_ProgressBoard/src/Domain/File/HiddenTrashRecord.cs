/*
 * An immutable description of one hidden trash entry, validated entirely in its constructor. Any
 * broken rule throws ArgumentException with the same message, "trash record", so the caller cannot
 * tell which check failed.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.File;

/// <summary>
/// The record that hides a trashed item from the normal view until it is restored. Nothing is
/// deleted or moved; the record keeps what a restore needs to put the item back where it was.
/// </summary>
public sealed record HiddenTrashRecord
{
    /// <summary>
    /// An explicit constructor whose parameter names match the properties, so every instance passes
    /// the checks below before any property is set.
    /// </summary>
    public HiddenTrashRecord(TenantId TenantId, ResourceId ProjectId, ResourceId TrashRecordId, ResourceId ItemId, TrashItemKind Kind, ResourceId OriginalParentId, string OriginalDisplayName, string OriginalCanonicalName, UserId TrashedByUserId, DateTimeOffset TrashedAtUtc, DateTimeOffset RetentionUntilUtc, bool LegalHold, EntityVersion RecordVersion, OperationId OperationId, long FileVersionCount, long BlobReferenceCount, ResourceId? CurrentPublishedVersionId, ResourceId? CurrentPublishedBlobId)
    {
        // Rules: every id is present and both original names are non-blank. Retention must end no
        // earlier than the trash time (equal is allowed), RecordVersion is at least 1, the
        // OperationId is valid and both counts are non-negative. The published version and blob
        // ids must be both null or both set; for example, a version id with a null blob id throws.
        if (TenantId.IsNone || ProjectId.IsNone || TrashRecordId.IsNone || ItemId.IsNone || OriginalParentId.IsNone || TrashedByUserId.IsNone ||
            string.IsNullOrWhiteSpace(OriginalDisplayName) || string.IsNullOrWhiteSpace(OriginalCanonicalName) || RetentionUntilUtc < TrashedAtUtc ||
            RecordVersion.Value < 1 || !OperationId.IsValid || FileVersionCount < 0 || BlobReferenceCount < 0 ||
            (CurrentPublishedVersionId is null) != (CurrentPublishedBlobId is null))
            throw new ArgumentException("trash record");
        // Values are stored as passed. Unlike the file and folder types, the names are not trimmed
        // or normalized here.
        this.TenantId = TenantId; this.ProjectId = ProjectId; this.TrashRecordId = TrashRecordId; this.ItemId = ItemId; this.Kind = Kind;
        this.OriginalParentId = OriginalParentId; this.OriginalDisplayName = OriginalDisplayName; this.OriginalCanonicalName = OriginalCanonicalName;
        this.TrashedByUserId = TrashedByUserId; this.TrashedAtUtc = TrashedAtUtc; this.RetentionUntilUtc = RetentionUntilUtc; this.LegalHold = LegalHold;
        this.RecordVersion = RecordVersion; this.OperationId = OperationId; this.FileVersionCount = FileVersionCount; this.BlobReferenceCount = BlobReferenceCount;
        this.CurrentPublishedVersionId = CurrentPublishedVersionId; this.CurrentPublishedBlobId = CurrentPublishedBlobId;
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId TrashRecordId { get; }
    public ResourceId ItemId { get; }
    public TrashItemKind Kind { get; }
    public ResourceId OriginalParentId { get; }
    public string OriginalDisplayName { get; }
    public string OriginalCanonicalName { get; }
    public UserId TrashedByUserId { get; }
    public DateTimeOffset TrashedAtUtc { get; }
    public DateTimeOffset RetentionUntilUtc { get; }
    public bool LegalHold { get; }
    public EntityVersion RecordVersion { get; }
    public OperationId OperationId { get; }
    public long FileVersionCount { get; }
    public long BlobReferenceCount { get; }
    public ResourceId? CurrentPublishedVersionId { get; }
    public ResourceId? CurrentPublishedBlobId { get; }
}
