/*
 * Immutable receipt of a create-middle store call, holding an outcome, the tenant, project, major
 * and middle ids, paired previous and new values for the major version and the count, and several
 * row tallies.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Hierarchy;
/// <summary>
/// As a positional record it has value equality, so two receipts match only when every field
/// matches, including the fingerprint string.
/// </summary>
public sealed record CreateMiddleStoreReceipt(
    CreateMiddleStoreOutcome Outcome,
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    ResourceId MiddleId,
    EntityVersion PreviousMajorVersion,
    EntityVersion NewMajorVersion,
    int PreviousCount,
    int NewCount,
    EntityVersion PreviousCountVersion,
    EntityVersion NewCountVersion,
    int DisplayOrder,
    EntityVersion MiddleVersion,
    OperationId OperationId,
    string IntentFingerprint,
    int MiddleRows,
    int MiddleEvents,
    int ParentUpdateCount,
    int AssignmentRows,
    int TaskRows,
    int ExternalOrderRows,
    int UserColorPreferences);
