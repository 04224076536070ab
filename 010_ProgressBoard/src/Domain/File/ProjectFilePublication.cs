/*
 * Captures a request to publish a staged file version, together with the file version and version
 * counts the caller expects to find. The constructor stores every argument and then validates them
 * together, throwing ArgumentException on any inconsistency. A separate record describes a journal
 * entry for a published version.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.File;

public sealed class ProjectFilePublication
{
    public ProjectFilePublication(TenantId tenantId, ResourceId projectId, ResourceId folderNodeId, ResourceId fileId, ResourceId stagedVersionId, long stagedVersionNumber, ResourceId blobObjectId, string blobSha256, ResourceId? previousPublishedVersionId, ResourceId? previousPublishedBlobId, EntityVersion expectedFileVersion, long expectedTotalVersionCount, long expectedPublishedHistoryCount, OperationId operationId)
    {
        TenantId = tenantId;
        ProjectId = projectId;
        FolderNodeId = folderNodeId;
        FileId = fileId;
        StagedVersionId = stagedVersionId;
        StagedVersionNumber = stagedVersionNumber;
        BlobObjectId = blobObjectId;
        BlobSha256 = blobSha256;
        PreviousPublishedVersionId = previousPublishedVersionId;
        PreviousPublishedBlobId = previousPublishedBlobId;
        ExpectedFileVersion = expectedFileVersion;
        ExpectedTotalVersionCount = expectedTotalVersionCount;
        ExpectedPublishedHistoryCount = expectedPublishedHistoryCount;
        OperationId = operationId;
        // Validation runs last because it reads the assigned properties, not the parameters.
        Validate();
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId FolderNodeId { get; }
    public ResourceId FileId { get; }
    public ResourceId StagedVersionId { get; }
    public long StagedVersionNumber { get; }
    public ResourceId BlobObjectId { get; }
    public string BlobSha256 { get; }
    public ResourceId? PreviousPublishedVersionId { get; }
    public ResourceId? PreviousPublishedBlobId { get; }
    public EntityVersion ExpectedFileVersion { get; }
    public long ExpectedTotalVersionCount { get; }
    public long ExpectedPublishedHistoryCount { get; }
    public OperationId OperationId { get; }
    private void Validate()
    {
        // The hash must be exactly 64 characters of digits or uppercase A–F, so lowercase hex
        // fails. The two previous-published ids are either both set or both null, and they are
        // null exactly when the expected history count is 0. For example, a first publication
        // passes 0 with both ids null, while a history count of 2 needs both ids and a total count
        // of at least 2.
        if (TenantId.IsNone || ProjectId.IsNone || FolderNodeId.IsNone || FileId.IsNone || StagedVersionId.IsNone || StagedVersionNumber < 1 || BlobObjectId.IsNone || ExpectedFileVersion.Value < 1 || ExpectedTotalVersionCount < 1 || ExpectedPublishedHistoryCount < 0 || ExpectedPublishedHistoryCount > ExpectedTotalVersionCount || !OperationId.IsValid || BlobSha256.Length != 64 || !BlobSha256.All(c => char.IsDigit(c) || (c >= 'A' && c <= 'F')) || (PreviousPublishedVersionId is null) != (PreviousPublishedBlobId is null) || (PreviousPublishedVersionId is null) != (ExpectedPublishedHistoryCount == 0))
            throw new ArgumentException("publication");
    }
}

public sealed record ProjectFilePublicationJournalEvent(ResourceId EventId, TenantId TenantId, ResourceId ProjectId, ResourceId FileId, ResourceId VersionId, ResourceId? PreviousPublishedVersionId, OperationId OperationId, EntityVersion Version);
