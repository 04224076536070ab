/*
 * Each NotebookLm integration command is asynchronous and wrapped in a ServiceResult: previewing
 * sources, creating a manifest, registering a link, opening, and importing a result.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.NotebookLm;

public interface INotebookLmIntegrationCommands
{
    Task<ServiceResult<IReadOnlyList<NotebookLmSourcePreviewItem>>> PreviewSourcesAsync(
        PreviewNotebookLmSourcesCommand command,
        CancellationToken cancellationToken);

    Task<ServiceResult<NotebookLmManifestView>> CreateManifestAsync(
        CreateNotebookLmManifestCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// This returns a panel snapshot, the same type ImportResultAsync returns and the panel query
    /// reads.
    /// </summary>
    Task<ServiceResult<NotebookLmPanelSnapshot>> RegisterLinkAsync(
        RegisterNotebookLmLinkCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Opening yields a launch descriptor rather than a snapshot.
    /// </summary>
    Task<ServiceResult<NotebookLmLaunchDescriptor>> OpenAsync(
        OpenNotebookLmCommand command,
        CancellationToken cancellationToken);

    Task<ServiceResult<NotebookLmPanelSnapshot>> ImportResultAsync(
        ImportNotebookLmResultCommand command,
        CancellationToken cancellationToken);
}
