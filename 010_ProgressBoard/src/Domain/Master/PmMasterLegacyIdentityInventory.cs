/*
 * Immutable snapshot of legacy master identities: each item links a reserved seed code to a stable
 * ID, parent and referenced codes, and payload schema, version and hash.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ProgressBoard.Domain.Master;

public sealed record PmMasterLegacyIdentityInventoryItem(
    string ReservedSeedCode,
    System.Guid StableMasterId,
    string? ParentReservedSeedCode,
    IReadOnlyList<string> ReferencedReservedSeedCodes,
    string PayloadSchema,
    int PayloadVersion,
    string PayloadHash
);

/// <summary>
/// Groups the items under the detected seed set version, with one hash for the whole inventory.
/// </summary>
public sealed record PmMasterLegacyIdentityInventory(
    string DetectedSeedSetVersion,
    IReadOnlyList<PmMasterLegacyIdentityInventoryItem> Items,
    string InventoryHash
);
