/*
 * Names the master record types and the failure codes for seeding masters. The seed service
 * previews the seed state for a tenant and ensures a seed from a request. Both methods are
 * asynchronous and cancellable.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ProgressBoard.Domain.Master;

public enum PmMasterType
{
    ProjectAttribute,
    BusinessType,
    Importance,
    Priority,
    MajorDefinition,
    MiddleDefinition,
    ProjectTemplate,
    ProgressRule,
    WarningColor,
    NotificationRule
}

public enum PmMasterSeedFailureCode
{
    None,
    InvalidManifest,
    ContentHashMismatch,
    ReservedIdentityConflict,
    Conflict,
    AuthorityUnavailable,
    Cancelled
}

public interface IPmMasterSeedService
{
    Task<PmMasterSeedPreview> PreviewAsync(
        Guid tenantId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Previewing needs only the tenant id, while ensuring takes a full request object.
    /// </summary>
    Task<EnsurePmMasterSeedResult> EnsureAsync(
        EnsurePmMasterSeedRequest request,
        CancellationToken cancellationToken);
}
