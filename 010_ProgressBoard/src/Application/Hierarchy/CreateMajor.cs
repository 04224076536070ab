/*
 * Defines the outcome records for a major-creation request, plus a store receipt that pairs
 * before-and-after project, major-count and hierarchy-count values with counts of what was
 * written.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;

public sealed record CreateMajorReady(ResourceId MajorId, int DisplayOrder, EntityVersion Version, string DefaultPaletteToken, string PaletteVersion) : CreateMajorResult;
/// <summary>
/// Denied and Invalid carry only a code string, so callers tell them apart by type.
/// </summary>
public sealed record CreateMajorDenied(string Code) : CreateMajorResult;
public sealed record CreateMajorInvalid(string Code) : CreateMajorResult;
public abstract record CreateMajorResult;
/// <summary>
/// Each changed quantity appears as a Previous/New pair, for example active majors going from 3 to
/// 4.
/// </summary>
public sealed record CreateMajorStoreReceipt(CreateMajorStoreOutcome Outcome, TenantId TenantId, ResourceId ProjectId, ResourceId MajorId, EntityVersion PreviousProjectVersion, EntityVersion NewProjectVersion, int PreviousActiveMajorCount, int NewActiveMajorCount, EntityVersion PreviousHierarchyCountVersion, EntityVersion NewHierarchyCountVersion, int DisplayOrder, EntityVersion MajorVersion, OperationId OperationId, string IntentFingerprint, int MajorRowCount, int MajorEventCount, int OtherRowCount, int AclGrantCount, int UserColorPreferenceCount);
