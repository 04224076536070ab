/*
 * Builds the read-only project knowledge panel view model and three query commands that open
 * knowledge or preview Markdown, returned with a load delegate that does nothing. Each command
 * shows Loading, awaits its query, maps the result onto the view model and then refreshes command
 * availability. Which commands are enabled depends on the panel's display state.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.ViewModels.Markdown;

namespace ProgressBoard.Application.UiAdapters;

public sealed record ProjectKnowledgeReadView(
    string SelectedNodeSummary,
    string RelatedKnowledgeSummary,
    string ImpactMapSummary);

/// <summary>
/// One query delegate per command; each receives the command parameter and the cancellation token.
/// </summary>
public sealed record ProjectKnowledgeUiQueries(
    Func<object?, CancellationToken, Task<ServiceResult<ProjectKnowledgeReadView>>> OpenKnowledge,
    Func<object?, CancellationToken, Task<ServiceResult<ProjectKnowledgeReadView>>> PreviewMarkdownFile,
    Func<object?, CancellationToken, Task<ServiceResult<ProjectKnowledgeReadView>>> PreviewMarkdownAttachment);

public static class ProjectKnowledgeUiAdapterFactory
{
    public static UiAdapterHandle<ProjectKnowledgePanelViewModel> Create(ProjectKnowledgeUiQueries queries)
    {
        // Only the container is checked here; the three delegates inside it are used as given.
        ArgumentNullException.ThrowIfNull(queries);

        var adapters = new List<AsyncUiCommand>();
        ProjectKnowledgePanelViewModel? viewModel = null;

        // Success shows the three summaries. Permission-denied and error messages are discarded in
        // favour of fixed views, and the fourth outcome also shows the error view.
        void Apply(ServiceResult<ProjectKnowledgeReadView> result) =>
            UiServiceResultRouter.Apply(
                result,
                ShowReadOnlyKnowledge,
                _ => viewModel!.ShowPermissionDenied(),
                _ => viewModel!.ShowError(),
                viewModel!.ShowError);

        void ShowReadOnlyKnowledge(ProjectKnowledgeReadView view) =>
            viewModel!.ShowReadOnlyKnowledge(
                view.SelectedNodeSummary,
                view.RelatedKnowledgeSummary,
                view.ImpactMapSummary);

        AsyncUiCommand query(
            Func<object?, CancellationToken, Task<ServiceResult<ProjectKnowledgeReadView>>> execute,
            Func<object?, bool> canExecute)
        {
            var command = new AsyncUiCommand(
                async (parameter, token) =>
                {
                    viewModel!.ShowLoading();
                    Apply(await execute(parameter, token));
                    // Runs after the state change so the canExecute predicates, which read State,
                    // are evaluated again.
                    viewModel.RefreshCommands();
                },
                canExecute);
            adapters.Add(command);
            return command;
        }

        // Open is refused only while a query is Loading, so it stays available after an error or a
        // permission denial.
        var openKnowledge = query(queries.OpenKnowledge, _ => viewModel?.State != ProjectKnowledgeDisplayState.Loading);
        var previewMarkdownFile = query(queries.PreviewMarkdownFile, _ =>
            viewModel?.State is ProjectKnowledgeDisplayState.Empty or ProjectKnowledgeDisplayState.Ready);
        // An attachment preview needs a loaded Ready state. A file preview also allows Empty,
        // before anything has been opened.
        var previewMarkdownAttachment = query(queries.PreviewMarkdownAttachment, _ => viewModel?.State == ProjectKnowledgeDisplayState.Ready);

        viewModel = new ProjectKnowledgePanelViewModel(openKnowledge, previewMarkdownFile, previewMarkdownAttachment);
        return new UiAdapterHandle<ProjectKnowledgePanelViewModel>(
            viewModel,
            _ => Task.CompletedTask,
            adapters);
    }
}
