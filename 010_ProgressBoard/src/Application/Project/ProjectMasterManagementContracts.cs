/*
 * Defines two immutable records that capture a selection of a master item or a customer authority,
 * each bound to a tenant, an entity version, a fingerprint string and an expiry time.
 */
using System;
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Project;

namespace ProgressBoard.Application.Project;

public sealed record ProjectMasterSelectionReceipt(
    TenantId TenantId,
    ResourceId MasterItemId,
    EntityVersion MasterVersion,
    string Fingerprint,
    DateTimeOffset ExpiresAtUtc);

public sealed record CustomerAuthoritySelectionReceipt(
    TenantId TenantId,
    string CustomerAuthorityId,
    EntityVersion CustomerVersion,
    string Fingerprint,
    bool IsActive,
    DateTimeOffset ExpiresAtUtc);
