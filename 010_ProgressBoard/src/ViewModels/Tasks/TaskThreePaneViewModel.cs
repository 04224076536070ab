/*
 * Wraps a task interaction adapter for a three-pane view. The four public commands funnel into one
 * private executor, which passes the current context, command kind, summary, artifact reference
 * and operation id to the adapter. The returned state is kept in Current. On success, the
 * context's expected version moves to the returned version, so the next command sends the version
 * the adapter last reported. A busy flag drops overlapping calls. An instance built by Disabled
 * has no adapter and returns its message without calling anything.
 */
using ProgressBoard.Application.Tasks;
using ProgressBoard.Core.Identity;
using ProgressBoard.Core.Session;
using ProgressBoard.Domain.Common;

namespace ProgressBoard.ViewModels.Tasks;

public sealed class TaskThreePaneViewModel
{
    private readonly TaskInteractionUiAdapter adapter;
    /// <summary>
    /// Not readonly, because both SetExpectedVersion and a successful command replace the record
    /// with a copy made by `with`.
    /// </summary>
    private TaskInteractionUiContext context;
    /// <summary>
    /// Null for instances built by the public constructor, so ExecuteAsync falls back to its
    /// built-in message.
    /// </summary>
    private readonly string? disabledMessage;

    public TaskThreePaneViewModel(TaskInteractionUiAdapter adapter, TaskInteractionUiContext context)
    {
        this.adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        // The initial state is unsuccessful, has no snapshot and carries the context's version, so
        // Current.Version starts equal to the expected version.
        Current = new TaskThreePaneUiState(false, "操作を選んでください。", TaskInteractionState.None, context.ExpectedVersion, Snapshot: null);
    }

    /// <summary>
    /// Leaves adapter null, which is the condition ExecuteAsync checks to short-circuit every
    /// command.
    /// </summary>
    private TaskThreePaneViewModel(TaskInteractionUiContext context, string disabledMessage)
    {
        this.context = context;
        this.disabledMessage = disabledMessage;
        Current = new TaskThreePaneUiState(false, disabledMessage, TaskInteractionState.None, context.ExpectedVersion, null);
    }

    /// <summary>
    /// Builds a placeholder context from an anonymous session, default key parts and version 0 that
    /// is never sent anywhere, because there is no adapter.
    /// </summary>
    public static TaskThreePaneViewModel Disabled(string message)
        => new(new TaskInteractionUiContext(ActiveSession.Anonymous, new ResourceKey(default, default, default), default, default, new EntityVersion(0)), message);

    public TaskThreePaneUiState Current { get; private set; }
    public bool IsBusy { get; private set; }

    /// <summary>
    /// Overrides the version sent by the next command; for example, SetExpectedVersion(7) makes the
    /// next call send version 7, whatever the last result was.
    /// </summary>
    public void SetExpectedVersion(long version) => context = context with { ExpectedVersion = new EntityVersion(version) };

    /// <summary>
    /// Request and Reply pass an empty artifact reference, MarkRead passes both texts empty, and
    /// only CompleteAsync forwards an artifact reference.
    /// </summary>
    public Task<TaskThreePaneUiState> RequestAsync(string summary, OperationId operationId, CancellationToken ct) => ExecuteAsync(TaskInteractionCommandKind.Request, summary, string.Empty, operationId, ct);
    public Task<TaskThreePaneUiState> MarkReadAsync(OperationId operationId, CancellationToken ct) => ExecuteAsync(TaskInteractionCommandKind.MarkRead, string.Empty, string.Empty, operationId, ct);
    public Task<TaskThreePaneUiState> ReplyAsync(string summary, OperationId operationId, CancellationToken ct) => ExecuteAsync(TaskInteractionCommandKind.Reply, summary, string.Empty, operationId, ct);
    public Task<TaskThreePaneUiState> CompleteAsync(string summary, string artifactReference, OperationId operationId, CancellationToken ct) => ExecuteAsync(TaskInteractionCommandKind.CompleteWithEvidence, summary, artifactReference, operationId, ct);

    private async Task<TaskThreePaneUiState> ExecuteAsync(TaskInteractionCommandKind kind, string summary, string artifactReference, OperationId operationId, CancellationToken ct)
    {
        if (adapter is null)
        {
            return Current with { Message = disabledMessage ?? "現在この機能を利用できません。" };
        }

        // A call made while an earlier one is still awaiting returns the unchanged state without
        // queuing it or calling the adapter.
        if (IsBusy)
        {
            return Current;
        }

        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so Current,
            // context and IsBusy are updated there.
            Current = await adapter.ExecuteAsync(context, kind, summary, artifactReference, operationId, ct).ConfigureAwait(true);
            // A failed result leaves the expected version unchanged, so a retry sends the same
            // version again.
            if (Current.IsSuccess)
            {
                context = context with { ExpectedVersion = Current.Version };
            }

            return Current;
        }
        finally
        {
            // Clears the flag even when the adapter throws or is cancelled; the exception then
            // reaches the caller and Current keeps its previous value.
            IsBusy = false;
        }
    }
}
