/*
 * Immutable record that groups a middle task's tenant, project and parent ids, its version and
 * fingerprint, active and create flags, accepted responsible user data and an expiry instant.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

public sealed record MiddleTaskAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    EntityVersion MiddleVersion,
    string Fingerprint,
    bool IsActive,
    bool CanCreate,
    UserId AcceptedResponsibleUserId,
    int AcceptedResponsibleCount,
    EntityVersion ResponsibilityVersion,
    string ResponsibilityFingerprint,
    DateTimeOffset ExpiresAtUtc);
