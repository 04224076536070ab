/*
 * Returns a view model together with its load function and commands, so that disposing the handle
 * disposes every command. UiServiceResultRouter dispatches each ServiceResult variant to one of
 * four callbacks.
 */
using ProgressBoard.Application.Common;

namespace ProgressBoard.Application.UiAdapters;

public sealed record UiAdapterHandle<TViewModel>(
    TViewModel ViewModel,
    Func<CancellationToken, Task> LoadAsync,
    IReadOnlyList<AsyncUiCommand> Commands) : IDisposable
{
    /// <summary>
    /// Each command's Dispose cancels its running execution, if there is one.
    /// </summary>
    public void Dispose()
    {
        foreach (AsyncUiCommand command in Commands)
            command.Dispose();
    }
}

internal static class UiServiceResultRouter
{
    internal static void Apply<T>(
        ServiceResult<T> result,
        Action<T> succeeded,
        Action<string> authorityDenied,
        Action<string> failed,
        Action cancelled)
    {
        // Authority, validation and conflict failures pass their SafeMessage. Any unrecognised
        // variant falls to default and reaches failed with a fixed message.
        switch (result)
        {
            case ServiceSucceeded<T> { Value: var value }:
                succeeded(value);
                break;
            case ServiceAuthorityUnavailable<T> unavailable:
                authorityDenied(unavailable.Failure.SafeMessage);
                break;
            case ServiceCancelled<T>:
                cancelled();
                break;
            case ServiceValidationFailed<T> validation:
                failed(validation.Failure.SafeMessage);
                break;
            case ServiceConflict<T> conflict:
                failed(conflict.Failure.SafeMessage);
                break;
            default:
                failed("処理結果を確認できませんでした。自動再試行は行いません。");
                break;
        }
    }
}
