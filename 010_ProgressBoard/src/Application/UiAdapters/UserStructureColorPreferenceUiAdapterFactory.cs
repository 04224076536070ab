/*
 * Builds a structure color preference view model wired to three async commands: preview, save and
 * reset. Each command calls the service with a context and request that the supplied factories
 * produce when the command runs. A successful view is applied to the view model, and any other
 * result is reduced to a failure code that the view model shows. The view model is created after
 * its commands, so the command closures capture a variable that is still null at that point. All
 * commands are handed to the returned handle together with a delegate that does nothing.
 */
using System.Collections.Generic;
using ProgressBoard.Application.Common;
using ProgressBoard.Application.Master;
using ProgressBoard.Domain.Master;
using ProgressBoard.ViewModels.UserPreferences;

namespace ProgressBoard.Application.UiAdapters;

/// <summary>
/// The factories are invoked at execution time, so each call sees current context and selection
/// rather than values captured at creation.
/// </summary>
public sealed record UserStructureColorUiCommandFactories(
    Func<QueryContext> QueryContext,
    Func<CommandContext> CommandContext,
    Func<StructureColorTarget> PreviewTarget,
    Func<SaveStructureColorPreferenceRequest> Save,
    Func<ResetStructureColorPreferenceRequest> Reset);

public static class UserStructureColorPreferenceUiAdapterFactory
{
    public static UiAdapterHandle<UserStructureColorPreferenceViewModel> Create(
        IUserStructureColorPreferenceService service,
        UserStructureColorUiCommandFactories commandFactories)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(commandFactories);

        // Declared before the commands so the local functions and lambdas can close over it, and
        // assigned only once the commands exist.
        UserStructureColorPreferenceViewModel? viewModel = null;
        var adapters = new List<AsyncUiCommand>();

        void Apply(UserStructureColorPreferenceView view)
        {
            viewModel!.Apply(view);
        }

        void Fail<T>(ServiceResult<T> result)
        {
            // Validation, conflict and authority-unavailable results carry their own code,
            // cancellation maps to "Cancelled", and any other non-success variant maps to
            // "OutcomeUnknown".
            var code = result switch
            {
                ServiceValidationFailed<T> validation => validation.Failure.Code,
                ServiceConflict<T> conflict => conflict.Failure.Code,
                ServiceAuthorityUnavailable<T> unavailable => unavailable.Failure.Code,
                ServiceCancelled<T> => "Cancelled",
                _ => "OutcomeUnknown"
            };

            viewModel!.ShowFailure(code);
        }

        AsyncUiCommand Command(
            Func<CancellationToken, Task<ServiceResult<UserStructureColorPreferenceView>>> execute,
            Func<bool> canExecute)
        {
            var command = new AsyncUiCommand(
                async (_, token) =>
                {
                    var result = await execute(token);
                    if (result is ServiceSucceeded<UserStructureColorPreferenceView> success)
                    {
                        Apply(success.Value);
                        return;
                    }

                    Fail(result);
                },
                _ => canExecute());

            adapters.Add(command);
            return command;
        }

        var preview = Command(
            token => service.PreviewAsync(commandFactories.QueryContext(), commandFactories.PreviewTarget(), token),
            () => viewModel?.SelectedTarget is not null);
        var save = Command(
            token => service.SaveAsync(commandFactories.CommandContext(), commandFactories.Save(), token),
            () => viewModel?.SelectedTarget is not null);
        var reset = Command(
            token => service.ResetAsync(commandFactories.CommandContext(), commandFactories.Reset(), token),
            () => viewModel?.SelectedTarget is not null);

        viewModel = new UserStructureColorPreferenceViewModel(preview, save, reset);
        return new UiAdapterHandle<UserStructureColorPreferenceViewModel>(
            viewModel,
            _ => Task.CompletedTask,
            adapters);
    }
}
