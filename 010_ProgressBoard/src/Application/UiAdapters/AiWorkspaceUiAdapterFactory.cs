/*
 * Builds the AI workspace view model, wires each of its commands to a service call, and returns it
 * with a load function and every command created here. The commands are made before the view model
 * exists, so they capture the local variable. They only read it when they run or are checked. Each
 * command sets the Loading state, awaits a service call and routes the outcome through
 * UiServiceResultRouter into the view model's error message and display state. Snapshot results
 * replace the workspace content, and other results go to optional callbacks.
 */
using ProgressBoard.Application.Ai;
using ProgressBoard.Application.Common;
using ProgressBoard.ViewModels.Ai;

namespace ProgressBoard.Application.UiAdapters;

public static class AiWorkspaceUiAdapterFactory
{
    public static
        UiAdapterHandle<AiWorkspaceViewModel>
        Create(
            IAiWorkspaceQuery query,
            IAiWorkspaceCommands commands,
            Func<QueryContext> queryContext,
            AiWorkspaceUiCommandFactories commandFactories,
            Action close,
            Action<ReadOnlyMemory<byte>>? downloadReady = null,
            Action<string>? copyReady = null)
    {
        // Stays null until it is assigned below, after the commands exist; every canExecute check
        // uses null-conditional access, so commands report disabled until then.
        AiWorkspaceViewModel? viewModel = null;
        // Collects each command, including close, so the returned handle can dispose all of them
        // together.
        List<AsyncUiCommand> adapters = [];

        // Maps outcomes onto view state: a snapshot is applied, authority failure shows
        // PermissionDenied, other failures show Error, and cancellation returns to Ready.
        void Apply(ServiceResult<AiWorkspaceSnapshot> result) =>
            UiServiceResultRouter.Apply(
                result,
                snapshot => viewModel!.ApplySnapshot(snapshot),
                message =>
                {
                    viewModel!.ErrorMessage = message;
                    viewModel.DisplayState = AiWorkspaceDisplayState.PermissionDenied;
                },
                message =>
                {
                    viewModel!.ErrorMessage = message;
                    viewModel.DisplayState = AiWorkspaceDisplayState.Error;
                },
                () => viewModel!.DisplayState = AiWorkspaceDisplayState.Ready);

        // ConfigureAwait(true) resumes on the captured context, so Apply updates the view model
        // where the await began.
        AsyncUiCommand Execute(
            Func<object?, CancellationToken, Task<ServiceResult<AiWorkspaceSnapshot>>> execute,
            Func<object?, bool> canExecute)
        {
            AsyncUiCommand command = new(
                async (parameter, token) =>
                {
                    viewModel!.DisplayState = AiWorkspaceDisplayState.Loading;
                    Apply(await execute(parameter, token).ConfigureAwait(true));
                },
                canExecute);
            adapters.Add(command);
            return command;
        }

        // Used when the service returns a plain value instead of a snapshot: the value goes to
        // onSuccess and the display state is restored to its earlier value, so a Ready workspace
        // is Ready again after the call.
        AsyncUiCommand ExecuteWithResult<T>(
            Func<object?, CancellationToken, Task<ServiceResult<T>>> execute,
            Action<T>? onSuccess,
            Func<object?, bool> canExecute)
        {
            AsyncUiCommand command = new(
                async (parameter, token) =>
                {
                    // Captured before switching to Loading so that success and cancellation can
                    // restore it.
                    AiWorkspaceDisplayState previous = viewModel!.DisplayState;
                    viewModel.DisplayState = AiWorkspaceDisplayState.Loading;
                    UiServiceResultRouter.Apply(
                        await execute(parameter, token).ConfigureAwait(true),
                        value =>
                        {
                            onSuccess?.Invoke(value);
                            viewModel.DisplayState = previous;
                        },
                        message =>
                        {
                            viewModel.ErrorMessage = message;
                            viewModel.DisplayState = AiWorkspaceDisplayState.PermissionDenied;
                        },
                        message =>
                        {
                            viewModel.ErrorMessage = message;
                            viewModel.DisplayState = AiWorkspaceDisplayState.Error;
                        },
                        () => viewModel.DisplayState = previous);
                },
                canExecute);
            adapters.Add(command);
            return command;
        }

        // The command parameter is passed to the factory, which builds the typed service command.
        AsyncUiCommand selectProvider = Execute(
            (p, ct) => commands.SelectProviderAsync(commandFactories.SelectProvider(p), ct),
            _ => viewModel?.CanSelectProvider == true);
        // The prompt is read from the view model when the command runs, not from the command
        // parameter.
        AsyncUiCommand sendPrompt = Execute(
            (_, ct) => commands.SendPromptAsync(commandFactories.SendPrompt(viewModel!.PromptText), ct),
            _ => viewModel?.CanSendPrompt == true);
        AsyncUiCommand cancel = Execute(
            (_, ct) => commands.CancelAsync(commandFactories.Cancel(), ct),
            _ => viewModel?.CanCancelRun == true);
        AsyncUiCommand compare = Execute(
            (_, ct) => commands.CompareAsync(commandFactories.Compare(), ct),
            _ => viewModel?.CanCompareAnswers == true);
        AsyncUiCommand preview = Execute(
            (_, ct) => commands.PreviewAsync(commandFactories.Preview(), ct),
            _ => viewModel?.CanUseGeneratedDraft == true);
        AsyncUiCommand save = Execute(
            (p, ct) => commands.SaveAsync(commandFactories.Save(p), ct),
            _ => viewModel?.CanSaveGeneratedDraft == true);
        // With no downloadReady callback, success only restores the previous display state.
        AsyncUiCommand download = ExecuteWithResult(
            (_, ct) => commands.DownloadAsync(commandFactories.Download(), ct),
            downloadReady,
            _ => viewModel?.CanUseGeneratedDraft == true);
        AsyncUiCommand copy = ExecuteWithResult(
            (p, ct) => commands.CopyAsync(commandFactories.Copy(p), ct),
            copyReady,
            _ => viewModel?.CanCopyAnswer == true);
        // Close calls no service and has no predicate, so it is enabled whenever it is not already
        // running.
        AsyncUiCommand closeCommand = new((_, _) => { close(); return Task.CompletedTask; });
        adapters.Add(closeCommand);

        viewModel = new(
            selectProvider,
            sendPrompt,
            cancel,
            compare,
            preview,
            save,
            download,
            copy,
            closeCommand);

        // queryContext is invoked on every load, so each query uses the context current at that
        // moment.
        async Task LoadAsync(CancellationToken token)
        {
            viewModel.DisplayState = AiWorkspaceDisplayState.Loading;
            Apply(await query.GetAsync(queryContext(), token).ConfigureAwait(true));
        }

        return new(viewModel, LoadAsync, adapters);
    }
}
