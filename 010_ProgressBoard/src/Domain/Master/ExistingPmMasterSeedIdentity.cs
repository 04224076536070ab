using System.Text.Json;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Master;

/// <summary>
/// One local, non-deleted, non-replaced ProgressManagement master identity that already exists at
/// seed-transaction start. Fields are the storage-authored snapshot ProgressBoard can observe
/// without reinterpreting lifecycle, activation, ownership, visibility, workflow, or policy rules.
/// </summary>
public sealed record ExistingPmMasterSeedIdentity(
    string ReservedSeedCode,
    Guid StableMasterId,
    bool IsActive,
    string DisplayName,
    EntityVersion Version);
