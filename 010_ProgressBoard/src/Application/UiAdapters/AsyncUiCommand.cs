/*
 * Adapts an async delegate to ICommand, disabling itself while a run is in progress and giving
 * each run its own cancellation source.
 */
using System.Windows.Input;

namespace ProgressBoard.Application.UiAdapters;

public sealed class AsyncUiCommand(
    Func<object?, CancellationToken, Task> execute,
    Func<object?, bool>? canExecute = null) : ICommand, IDisposable
{
    private readonly Func<object?, CancellationToken, Task> _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<object?, bool> _canExecute = canExecute ?? (_ => true);
    private CancellationTokenSource? _execution;
    private bool _isRunning;

    public event EventHandler? CanExecuteChanged;
    public bool IsRunning => _isRunning;

    /// <summary>
    /// A running command reports false whatever the predicate says, which blocks re-entry.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        !_isRunning && _canExecute(parameter);

    /// <summary>
    /// ICommand.Execute returns void; exceptions other than handled cancellation escape this async
    /// void method rather than reaching a caller.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        _isRunning = true;
        CancellationTokenSource execution = new();
        _execution = execution;
        RaiseCanExecuteChanged();
        try
        {
            // Cancellation is swallowed only when this run's own token was cancelled; other
            // OperationCanceledExceptions still propagate.
            await _execute(parameter, execution.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (execution.IsCancellationRequested)
        {
        }
        finally
        {
            execution.Dispose();
            // Dispose may already have cleared the field, so it is reset only if it still holds
            // this run's source.
            if (ReferenceEquals(_execution, execution))
                _execution = null;
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void CancelExecution() => _execution?.Cancel();
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Cancels any running execution; that run's finally block still resets the running flag.
    /// </summary>
    public void Dispose()
    {
        _execution?.Cancel();
        _execution?.Dispose();
        _execution = null;
    }
}
