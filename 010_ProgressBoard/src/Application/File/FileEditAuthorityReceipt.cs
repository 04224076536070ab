/*
 * Immutable value record stating which file, at which version, its holder may read or write, under
 * a fingerprint, until an expiry instant.
 */
using ProgressBoard.Domain.Common;
using ProgressBoard.Core.Identity;
using System.Collections.Immutable;
namespace ProgressBoard.Application.File;
public sealed record FileEditAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FolderId,
    ResourceId FileId,
    EntityVersion FileVersion,
    ResourceId? PublishedVersionId,
    string Fingerprint,
    bool CanRead,
    bool CanWrite,
    DateTimeOffset ExpiresAtUtc);
