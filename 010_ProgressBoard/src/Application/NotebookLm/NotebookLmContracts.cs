/*
 * Immutable data passed to and from the NotebookLM panel: typed Guid ids, a snapshot of connection
 * state with flags for which actions are enabled, source preview items with a content hash and an
 * allowed flag, a manifest view grouping those items, and a launch descriptor with an expiry.
 */
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>
/// Each id wraps a Guid so the three kinds cannot be swapped by mistake.
/// </summary>
public readonly record struct NotebookLmManifestId(Guid Value);
public readonly record struct NotebookLmLinkId(Guid Value);
public readonly record struct NotebookLmImportId(Guid Value);

public sealed record NotebookLmPanelSnapshot(
    NotebookLmConnectionState ConnectionState,
    NotebookLmLinkId? LinkId,
    string RegisteredNotebookDisplay,
    string TargetFolderDisplay,
    string DetailMessage,
    bool CanPreviewSources,
    bool CanCreateManifest,
    bool CanRegister,
    bool CanOpen,
    bool CanImport);

public sealed record NotebookLmSourcePreviewItem(
    ResourceId SourceId,
    string DisplayName,
    string ContentSha256,
    bool Allowed);

public sealed record NotebookLmManifestView(
    NotebookLmManifestId ManifestId,
    string ManifestVersion,
    IReadOnlyList<NotebookLmSourcePreviewItem> Items);

public sealed record NotebookLmLaunchDescriptor(
    NotebookLmLinkId LinkId,
    string NavigationReferenceId,
    DateTimeOffset ExpiresAtUtc);
