/*
 * Turns a UI context and a command into a TaskInteractionRequest, awaits TaskInteractionService,
 * and maps the typed result to a TaskThreePaneUiState carrying a Japanese user message. A null
 * summary or artifact reference is sent as an empty string.
 */
using ProgressBoard.Domain.Common;

namespace ProgressBoard.Application.Tasks;

public sealed class TaskInteractionUiAdapter
{
    private readonly TaskInteractionService service;
    public TaskInteractionUiAdapter(TaskInteractionService service) => this.service = service;
    public async Task<TaskThreePaneUiState> ExecuteAsync(TaskInteractionUiContext context, TaskInteractionCommandKind kind, string? summary, string? artifactReference, OperationId operationId, CancellationToken cancellationToken)
    {
        var result = await service.ExecuteAsync(new TaskInteractionRequest(context.Session, context.ProjectScope, operationId, context.TaskId, kind, context.TargetUserId, summary ?? string.Empty, artifactReference ?? string.Empty, context.ExpectedVersion), cancellationToken);
        // Only a ready result carries a snapshot, state and version; each failure type gets its
        // own message, and any unrecognized result type falls through to a generic one.
        return result switch
        {
            TaskInteractionReady ready => new TaskThreePaneUiState(true, SuccessMessage(kind), ready.Snapshot.State, ready.Snapshot.Version, ready.Snapshot),
            TaskInteractionDenied => Fail(context, "この操作を行う権限がありません。"),
            TaskInteractionInvalid => Fail(context, "現在の状態ではこの操作を行えません。画面を更新して確認してください。"),
            TaskInteractionConflict => Fail(context, "ほかの更新が先に保存されました。画面を更新してもう一度お試しください。"),
            TaskInteractionUnavailable => Fail(context, "現在この機能を利用できません。しばらくしてからもう一度お試しください。"),
            TaskInteractionOutcomeUnknown => Fail(context, "保存結果を確認できません。再実行せず、画面を更新して確認してください。"),
            TaskInteractionCancelled => Fail(context, "操作を取り消しました。"),
            _ => Fail(context, "操作を完了できませんでした。")
        };
    }
    /// <summary>
    /// Command kinds not listed here get a generic saved message.
    /// </summary>
    private static string SuccessMessage(TaskInteractionCommandKind kind) => kind switch
    {
        TaskInteractionCommandKind.Request => "依頼を保存しました。",
        TaskInteractionCommandKind.MarkRead => "既読にしました。",
        TaskInteractionCommandKind.Reply => "返信を保存しました。",
        TaskInteractionCommandKind.CompleteWithEvidence => "完了報告と成果物参照を保存しました。",
        _ => "保存しました。"
    };
    /// <summary>
    /// A failure keeps the caller's expected version and clears the state and snapshot, so the
    /// returned version is the one the caller sent.
    /// </summary>
    private static TaskThreePaneUiState Fail(TaskInteractionUiContext context, string message) => new(false, message, TaskInteractionState.None, context.ExpectedVersion, null);
}
