using System.Text.Json;

namespace ProgressBoard.Domain.Master;

/// <summary>
/// One bundled neutral master-seed record.
/// </summary>
public sealed record PmMasterSeedRecord(
    PmMasterType MasterType,
    string ReservedSeedCode,
    Guid StableMasterId,
    string DisplayName,
    string ParentReservedSeedCode,
    int SortOrder,
    bool IsActive,
    bool IsDefault,
    string DefaultScope,
    int PayloadVersion,
    JsonElement TypedPayload);
