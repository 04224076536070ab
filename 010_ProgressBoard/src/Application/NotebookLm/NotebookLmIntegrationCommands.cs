/*
 * Input records for each step of the manual NotebookLM workflow, each carrying a CommandContext.
 * Later steps refer to what earlier steps produced by manifest id and link id.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Core.Identity;

namespace ProgressBoard.Application.NotebookLm;

/// <summary>Manual NotebookLM workflow commands: sources → manifest → link → open → import.</summary>
public sealed record PreviewNotebookLmSourcesCommand(CommandContext Context);

public sealed record CreateNotebookLmManifestCommand(
    CommandContext Context,
    IReadOnlyCollection<ResourceId> SelectedSourceIds);

public sealed record RegisterNotebookLmLinkCommand(
    CommandContext Context,
    NotebookLmManifestId ManifestId,
    string UserEnteredNotebookReference);

public sealed record OpenNotebookLmCommand(CommandContext Context, NotebookLmLinkId LinkId);

/// <summary>
/// The result arrives as raw bytes together with their SHA-256 text.
/// </summary>
public sealed record ImportNotebookLmResultCommand(
    CommandContext Context,
    NotebookLmLinkId LinkId,
    string ResultDisplayName,
    ReadOnlyMemory<byte> ResultBytes,
    string ContentSha256);
