/*
 * Domain types for the project hierarchy: major items, middle items and proposals of middle-item
 * responsibility. Each is immutable and validated in its constructor, which throws
 * ArgumentException on a broken rule. The major and middle constructors assign first and check
 * afterwards, so a null palette token or version becomes an empty string and is then refused as
 * blank. Every name passes through HierarchyName.Check. State is fixed per type, so these types
 * describe only newly created items.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Hierarchy;

/// <summary>
/// A major (L) item of a project, created from a published master with that master's default
/// colour. The constructor refuses an item that breaks its rules.
/// </summary>
public sealed class MajorAggregate
{
    public MajorAggregate(TenantId tenantId, ResourceId projectId, ResourceId majorId, string name, int displayOrder, ResourceId masterDefinitionId, EntityVersion masterVersion, string defaultPaletteToken, string defaultPaletteVersion, UserId createdBy, DateTimeOffset createdAtUtc, OperationId operationId)
    {
        // Check runs during assignment, so a bad name throws "name" before the remaining checks
        // can throw "major".
        TenantId = tenantId; ProjectId = projectId; MajorId = majorId; Name = HierarchyName.Check(name); DisplayOrder = displayOrder;
        MasterDefinitionId = masterDefinitionId; MasterVersion = masterVersion; DefaultPaletteToken = defaultPaletteToken ?? "";
        DefaultPaletteVersion = defaultPaletteVersion ?? ""; CreatedBy = createdBy; CreatedAtUtc = createdAtUtc; OperationId = operationId;
        // Rules: all ids are present, displayOrder and the master version are at least 1, and the
        // palette token and version are non-blank. The creation time must not be default, and the
        // OperationId must be valid.
        if (tenantId.IsNone || projectId.IsNone || majorId.IsNone || masterDefinitionId.IsNone || createdBy.IsNone || displayOrder < 1 ||
            masterVersion.Value < 1 || DefaultPaletteToken.Trim().Length == 0 || DefaultPaletteVersion.Trim().Length == 0 || createdAtUtc == default || !operationId.IsValid)
            throw new ArgumentException("major");
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId MajorId { get; }
    public string Name { get; }
    public int DisplayOrder { get; }
    public ResourceId MasterDefinitionId { get; }
    public EntityVersion MasterVersion { get; }
    public string DefaultPaletteToken { get; }
    public string DefaultPaletteVersion { get; }
    public UserId CreatedBy { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public OperationId OperationId { get; }
    /// <summary>
    /// Always Active; the type holds no state of its own that could change.
    /// </summary>
    public MajorLifecycleState State => MajorLifecycleState.Active;
}

/// <summary>
/// A middle (M) item under a major, created from a published master with that master's default
/// colour. The constructor refuses an item that breaks its rules.
/// </summary>
public sealed class MiddleAggregate
{
    public MiddleAggregate(TenantId tenantId, ResourceId projectId, ResourceId majorId, ResourceId middleId, string name, int displayOrder, ResourceId masterDefinitionId, EntityVersion masterVersion, string defaultPaletteToken, string defaultPaletteVersion, UserId createdBy, DateTimeOffset createdAtUtc, OperationId operationId)
    {
        // Same order as MajorAggregate: a bad name throws "name" first, then the remaining checks
        // throw "middle".
        TenantId = tenantId; ProjectId = projectId; MajorId = majorId; MiddleId = middleId; Name = HierarchyName.Check(name); DisplayOrder = displayOrder;
        MasterDefinitionId = masterDefinitionId; MasterVersion = masterVersion; DefaultPaletteToken = defaultPaletteToken ?? "";
        DefaultPaletteVersion = defaultPaletteVersion ?? ""; CreatedBy = createdBy; CreatedAtUtc = createdAtUtc; OperationId = operationId;
        // Same rules as a major, plus a required majorId for the major it sits under.
        if (tenantId.IsNone || projectId.IsNone || majorId.IsNone || middleId.IsNone || masterDefinitionId.IsNone || createdBy.IsNone || displayOrder < 1 ||
            masterVersion.Value < 1 || DefaultPaletteToken.Trim().Length == 0 || DefaultPaletteVersion.Trim().Length == 0 || createdAtUtc == default || !operationId.IsValid)
            throw new ArgumentException("middle");
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId MajorId { get; }
    public ResourceId MiddleId { get; }
    public string Name { get; }
    public int DisplayOrder { get; }
    public ResourceId MasterDefinitionId { get; }
    public EntityVersion MasterVersion { get; }
    public string DefaultPaletteToken { get; }
    public string DefaultPaletteVersion { get; }
    public UserId CreatedBy { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public OperationId OperationId { get; }
    public MiddleLifecycleState State => MiddleLifecycleState.Active;
}

/// <summary>
/// A proposal that one member becomes responsible for a middle item; it is in force only once the
/// member accepts it before it expires.
/// </summary>
public sealed class MiddleResponsibilityAssignment
{
    public MiddleResponsibilityAssignment(TenantId tenantId, ResourceId projectId, ResourceId majorId, ResourceId middleId, ResourceId assignmentId, UserId targetUserId, UserId proposedBy, DateTimeOffset proposedAtUtc, DateTimeOffset expiresAtUtc, OperationId operationId, string reasonCode)
    {
        // Expiry must be strictly later than the proposal, so equal times throw; reasonCode must
        // be non-blank.
        if (tenantId.IsNone || projectId.IsNone || majorId.IsNone || middleId.IsNone || assignmentId.IsNone || targetUserId.IsNone || proposedBy.IsNone ||
            proposedAtUtc == default || expiresAtUtc <= proposedAtUtc || !operationId.IsValid || string.IsNullOrWhiteSpace(reasonCode))
            throw new ArgumentException("assignment");
        TenantId = tenantId; ProjectId = projectId; MajorId = majorId; MiddleId = middleId; AssignmentId = assignmentId; TargetUserId = targetUserId;
        ProposedBy = proposedBy; ProposedAtUtc = proposedAtUtc; ExpiresAtUtc = expiresAtUtc; OperationId = operationId; ReasonCode = reasonCode;
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId MajorId { get; }
    public ResourceId MiddleId { get; }
    public ResourceId AssignmentId { get; }
    public UserId TargetUserId { get; }
    public UserId ProposedBy { get; }
    public DateTimeOffset ProposedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public OperationId OperationId { get; }
    public string ReasonCode { get; }
    /// <summary>
    /// State and version are constants, so an instance always describes a fresh proposal that has
    /// not been accepted.
    /// </summary>
    public MiddleResponsibilityAssignmentState State => MiddleResponsibilityAssignmentState.Proposed;
    public EntityVersion Version => new(1);
}

/// <summary>
/// The shared name rule for majors and middles; unlike file names, no normalization or case folding
/// is applied.
/// </summary>
internal static class HierarchyName
{
    /// <summary>A name is trimmed and holds 1 to 100 characters with no control character.</summary>
    public static string Check(string? name)
    {
        // A null name is treated as empty, so it throws.
        var value = (name ?? "").Trim();
        // Length is checked after trimming: "  工程A  " becomes "工程A", with length 3. A name of 101
        // characters, or one with a tab inside, throws.
        if (value.Length is < 1 or > 100 || value.Any(char.IsControl)) throw new ArgumentException("name");
        return value;
    }
}
