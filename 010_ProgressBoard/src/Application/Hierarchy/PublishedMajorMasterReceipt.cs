/*
 * Immutable record bundling a master definition's tenant, identity and version with a fingerprint,
 * published and enabled flags, default palette token, palette version and expiry.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

public sealed record PublishedMajorMasterReceipt(
    TenantId TenantId,
    ResourceId MasterDefinitionId,
    EntityVersion MasterVersion,
    string Fingerprint,
    bool IsPublished,
    bool IsEnabled,
    string DefaultPaletteToken,
    string PaletteVersion,
    DateTimeOffset ExpiresAtUtc);
