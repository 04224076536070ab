/*
 * One immutable, validated folder node; the constructor throws ArgumentException on any broken
 * rule.
 */
using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.File;

namespace ProgressBoard.Domain.Folder;

/// <summary>
/// One folder of a project's document tree. A root has no parent; every other kind hangs under a
/// parent folder. The constructor refuses a node that breaks these rules.
/// </summary>
public sealed class ProjectFolderNode
{
    public ProjectFolderNode(TenantId tenantId, ResourceId projectId, ResourceId nodeId, ProjectFolderNodeKind kind, ResourceId parentNodeId, ResourceId authorityEntityId, string authorityFingerprint, string displayName, string storageSegment, EntityVersion version)
    {
        // Names fold by the same rule as file versions, and a bad name throws before the node
        // checks run.
        CanonicalName = NonDestructiveFileVersion.ValidateDisplayName(displayName);
        // A ProjectRoot must have no parent, and every other kind must have one. A User node must
        // have an authority entity, and other kinds must not. Enum.IsDefined rejects kind values
        // cast from unnamed numbers.
        if (tenantId.IsNone || projectId.IsNone || nodeId.IsNone || !Enum.IsDefined(kind) || (kind == ProjectFolderNodeKind.ProjectRoot) != parentNodeId.IsNone ||
            (kind == ProjectFolderNodeKind.User) != authorityEntityId.IsNone || string.IsNullOrWhiteSpace(storageSegment) || version.Value < 1)
            throw new ArgumentException("folder node");
        TenantId = tenantId; ProjectId = projectId; NodeId = nodeId; Kind = kind; ParentNodeId = parentNodeId; AuthorityEntityId = authorityEntityId;
        // DisplayName is trimmed but not normalized, and a null fingerprint becomes an empty
        // string.
        AuthorityFingerprint = authorityFingerprint ?? ""; DisplayName = displayName.Trim(); StorageSegment = storageSegment; Version = version;
    }
    public TenantId TenantId { get; }
    public ResourceId ProjectId { get; }
    public ResourceId NodeId { get; }
    public ProjectFolderNodeKind Kind { get; }
    public ResourceId ParentNodeId { get; }
    public ResourceId AuthorityEntityId { get; }
    public string AuthorityFingerprint { get; }
    public string DisplayName { get; }
    public string CanonicalName { get; }
    public string StorageSegment { get; }
    public EntityVersion Version { get; }
}
