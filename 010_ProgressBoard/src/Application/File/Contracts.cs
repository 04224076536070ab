/*
 * Immutable records for staging a file version: a folder receipt, an optional receipt describing
 * an existing file, and a request that bundles them with the session, project scope, operation id,
 * display name, blob staging receipt and ingress policy receipt.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

public sealed record WritableFolderReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FolderNodeId,
    EntityVersion Version,
    Domain.Folder.ProjectFolderNodeKind Kind,
    string Fingerprint,
    bool CanRead,
    bool CanWrite,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// The published version and blob ids are nullable, so this receipt can be built when no published
/// version is recorded.
/// </summary>
public sealed record ExistingFileAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FolderNodeId,
    ResourceId FileId,
    EntityVersion FileVersion,
    long CurrentVersionNumber,
    ResourceId? CurrentPublishedVersionId,
    ResourceId? CurrentPublishedBlobId,
    string Fingerprint,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// ExistingFileReceipt is the only member declared nullable.
/// </summary>
public sealed record StageProjectFileVersionRequest(
    ActiveSession Session,
    ResourceKey ProjectScope,
    OperationId OperationId,
    string DisplayName,
    BlobStagingReceipt BlobReceipt,
    FileIngressPolicyReceipt IngressPolicyReceipt,
    WritableFolderReceipt FolderReceipt,
    ExistingFileAuthorityReceipt? ExistingFileReceipt);
