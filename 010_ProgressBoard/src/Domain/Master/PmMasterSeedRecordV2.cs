/*
 * Immutable seed record holding a type, reserved code, stable ID, display and ordering data,
 * default flags, and a payload with its schema and version.
 */
using System.Text.Json;

namespace ProgressBoard.Domain.Master;

public sealed record PmMasterSeedRecordV2(
    PmMasterType MasterType,
    string ReservedSeedCode,
    Guid StableMasterId,
    string DisplayName,
    string? ParentReservedSeedCode,
    int SortOrder,
    bool IsActive,
    bool IsDefault,
    string DefaultScope,
    string PayloadSchema,
    int PayloadVersion,
    JsonElement TypedPayload);
