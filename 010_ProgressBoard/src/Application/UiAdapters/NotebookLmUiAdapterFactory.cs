/*
 * Builds the NotebookLm panel view model, the async commands behind its actions and a load
 * delegate, and returns them together as one handle. All commands and the refresh share one view
 * model variable. That variable is assigned only after the commands exist, so the closures read it
 * when they run. Each command sets Loading, calls a service and maps the result onto the view
 * model. Commands whose result is not a panel snapshot then reload the panel through the query.
 */
using ProgressBoard.Application.Common;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.ViewModels.NotebookLm;

namespace ProgressBoard.Application.UiAdapters;

public static class NotebookLmUiAdapterFactory
{
    public static UiAdapterHandle<NotebookLmPanelViewModel> Create(
        INotebookLmIntegrationQuery query,
        INotebookLmIntegrationCommands commands,
        Func<QueryContext> queryContext,
        NotebookLmUiCommandFactories commandFactories,
        Action<IReadOnlyList<NotebookLmSourcePreviewItem>>? previewReady = null,
        Action<NotebookLmManifestView>? manifestReady = null,
        Action<NotebookLmLaunchDescriptor>? launchReady = null)
    {
        // Collects every command built by the two helpers below so the returned handle receives
        // all of them.
        var adapters = new List<AsyncUiCommand>();
        // Stays null until the constructor call near the end, because that constructor needs the
        // commands first. Execute lambdas dereference it with !, while canExecute predicates use
        // ?. so they return false while it is still null.
        NotebookLmPanelViewModel? viewModel = null;
        // Wraps a service call whose success value is not a snapshot. The value goes to the
        // optional onSuccess callback, and the panel is then reloaded so its state reflects the
        // change.
        AsyncUiCommand oneShot<T>(
            Func<object?, CancellationToken, Task<ServiceResult<T>>> execute,
            Action<T>? onSuccess,
            Func<object?, bool> canExecute)
        {
            var command = new AsyncUiCommand(
                async (parameter, token) =>
                {
                    viewModel!.DisplayState = NotebookLmPanelDisplayState.Loading;
                    var result = await execute(parameter, token);
                    // Set only inside the success branch, so a permission or error outcome leaves
                    // that state showing and skips the reload.
                    var completed = false;
                    UiServiceResultRouter.Apply(
                        result,
                        value =>
                        {
                            onSuccess?.Invoke(value);
                            completed = true;
                        },
                        message =>
                        {
                            viewModel.ErrorMessage = message;
                            viewModel.DisplayState = NotebookLmPanelDisplayState.PermissionDenied;
                        },
                        message =>
                        {
                            viewModel.ErrorMessage = message;
                            viewModel.DisplayState = NotebookLmPanelDisplayState.Error;
                        },
                        () => viewModel.DisplayState = NotebookLmPanelDisplayState.Ready);

                    if (completed)
                    {
                        // The reload reuses the command's token, so cancelling the command also
                        // cancels the reload.
                        await RefreshAsync(token);
                    }
                },
                canExecute);
            adapters.Add(command);
            return command;
        }

        // Evaluates queryContext on every call, so each fetch uses the current context. It routes
        // the outcome the same way the commands do, but it never sets Loading, so callers must set
        // it first.
        async Task RefreshAsync(CancellationToken token)
        {
            var result = await query.GetPanelAsync(queryContext(), token);
            UiServiceResultRouter.Apply(
                result,
                snapshot => viewModel!.ApplySnapshot(snapshot),
                message =>
                {
                    viewModel!.ErrorMessage = message;
                    viewModel.DisplayState = NotebookLmPanelDisplayState.PermissionDenied;
                },
                message =>
                {
                    viewModel!.ErrorMessage = message;
                    viewModel.DisplayState = NotebookLmPanelDisplayState.Error;
                },
                () => viewModel!.DisplayState = NotebookLmPanelDisplayState.Ready);
        }

        // Wraps a service call that already returns a panel snapshot, so the snapshot is applied
        // directly and no second fetch is made.
        AsyncUiCommand snapshotCommand(
            Func<object?, CancellationToken, Task<ServiceResult<NotebookLmPanelSnapshot>>> execute,
            Func<object?, bool> canExecute)
        {
            var command = new AsyncUiCommand(
                async (parameter, token) =>
                {
                    viewModel!.DisplayState = NotebookLmPanelDisplayState.Loading;
                    var result = await execute(parameter, token);
                    UiServiceResultRouter.Apply(
                        result,
                        value => viewModel.ApplySnapshot(value),
                        message =>
                        {
                            viewModel.ErrorMessage = message;
                            viewModel.DisplayState = NotebookLmPanelDisplayState.PermissionDenied;
                        },
                        message =>
                        {
                            viewModel.ErrorMessage = message;
                            viewModel.DisplayState = NotebookLmPanelDisplayState.Error;
                        },
                        () => viewModel.DisplayState = NotebookLmPanelDisplayState.Ready);
                }, canExecute);
            adapters.Add(command);
            return command;
        }

        // Preview and open ignore the command parameter. Manifest, register and import pass it to
        // their factories with !, asserting it is non-null.
        var previewCommand = oneShot<IReadOnlyList<NotebookLmSourcePreviewItem>>(
            (_, ct) => commands.PreviewSourcesAsync(commandFactories.PreviewSources(), ct),
            previewReady,
            _ => viewModel?.CanPreviewSources == true);
        var manifestCommand = oneShot<NotebookLmManifestView>(
            (parameter, ct) => commands.CreateManifestAsync(commandFactories.CreateManifest(parameter!), ct),
            manifestReady,
            _ => viewModel?.CanCreateManifest == true);
        var registerCommand = snapshotCommand(
            (parameter, ct) => commands.RegisterLinkAsync(commandFactories.RegisterLink(parameter!), ct),
            _ => viewModel?.CanRegister == true);
        var openCommand = oneShot<NotebookLmLaunchDescriptor>(
            (_, ct) => commands.OpenAsync(commandFactories.Open(), ct),
            launchReady,
            _ => viewModel?.CanOpen == true);
        var importCommand = snapshotCommand(
            (parameter, ct) => commands.ImportResultAsync(commandFactories.ImportResult(parameter!), ct),
            _ => viewModel?.CanImport == true);

        // Assigned last; from here on the captured closures see this instance.
        viewModel = new NotebookLmPanelViewModel(
            previewCommand,
            manifestCommand,
            registerCommand,
            openCommand,
            importCommand);

        // The load delegate sets Loading before fetching, because RefreshAsync leaves that step to
        // its caller.
        return new UiAdapterHandle<NotebookLmPanelViewModel>(
            viewModel,
            async token =>
            {
                viewModel.DisplayState = NotebookLmPanelDisplayState.Loading;
                await RefreshAsync(token);
            },
            adapters);
    }
}
