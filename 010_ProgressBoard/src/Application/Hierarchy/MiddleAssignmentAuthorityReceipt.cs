/*
 * Two immutable records hold snapshots scoped to a tenant and project: a user's membership, and a
 * middle item under a major item, each with a version, fingerprint, active flag and expiry time.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

/// <summary>
/// Record equality compares every field, so two receipts differing only in fingerprint or expiry
/// are unequal.
/// </summary>
public sealed record MiddleAssignmentMemberReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    UserId UserId,
    EntityVersion MembershipVersion,
    string Fingerprint,
    bool IsActive,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// CanAssign and HasAcceptedResponsible are separate flags; nothing here links them to IsActive or
/// to each other.
/// </summary>
public sealed record MiddleAssignmentAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    EntityVersion MiddleVersion,
    string Fingerprint,
    bool IsActive,
    bool CanAssign,
    bool HasAcceptedResponsible,
    DateTimeOffset ExpiresAtUtc);
