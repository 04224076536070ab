/*
 * Immutable record bundling a project's tenant, identity and version, its active major count with
 * that count's version, a fingerprint, read/write flags and an expiry.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

public sealed record MajorProjectAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    EntityVersion ProjectVersion,
    int ActiveMajorCount,
    EntityVersion HierarchyCountVersion,
    string Fingerprint,
    bool CanRead,
    bool CanWrite,
    DateTimeOffset ExpiresAtUtc);
