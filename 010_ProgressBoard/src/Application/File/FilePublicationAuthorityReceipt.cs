/*
 * Immutable record describing one file's publication state for a tenant and project: current
 * published version and blob, version counts, folder and file read/write flags, a fingerprint and
 * an expiry time.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.File;

public sealed record FilePublicationAuthorityReceipt(TenantId TenantId, ResourceId ProjectId, ResourceId FolderNodeId, ResourceId FileId, EntityVersion FileVersion, ResourceId? CurrentPublishedVersionId, ResourceId? CurrentPublishedBlobId, long TotalVersionCount, long PublishedHistoryCount, bool CanReadFolder, bool CanWriteFolder, bool CanReadFile, bool CanWriteFile, string Fingerprint, DateTimeOffset ExpiresAtUtc);
