/*
 * Immutable records carry the input for creating a project folder: a request that bundles the
 * session, project scope, operation id, node kind and display name with two receipts, each tied to
 * a tenant, project, entity version, fingerprint and expiry time.
 */
using System;

using ProgressBoard.Core.Identity;
using ProgressBoard.Domain.Common;
using ProgressBoard.Domain.Folder;

namespace ProgressBoard.Application.Folder;

/// <summary>
/// Holds the read and write flags and the node kind for one folder node.
/// </summary>
public sealed record ParentFolderAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId FolderNodeId,
    EntityVersion Version,
    ProjectFolderNodeKind Kind,
    string Fingerprint,
    bool CanRead,
    bool CanWrite,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Unlike the parent receipt, it has no access flags and no node kind.
/// </summary>
public sealed record MajorFolderAuthorityReceipt(
    TenantId TenantId,
    ResourceId ProjectId,
    ResourceId MajorId,
    EntityVersion Version,
    string Fingerprint,
    DateTimeOffset ExpiresAtUtc);

public sealed record CreateProjectFolderRequest(
    ProgressBoard.Core.Session.ActiveSession Session,
    ProgressBoard.Core.Identity.ResourceKey ProjectScope,
    ProgressBoard.Domain.Common.OperationId OperationId,
    ProgressBoard.Domain.Folder.ProjectFolderNodeKind Kind,
    string DisplayName,
    ParentFolderAuthorityReceipt ParentReceipt,
    MajorFolderAuthorityReceipt MajorReceipt,
    bool UserExplicit);
