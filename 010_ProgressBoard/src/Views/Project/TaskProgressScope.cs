/*
 * Switches to a task's progress screen in the same window, or reports through a callback why it
 * could not. Open calls the settable Opener delegate. A true result ends quietly, false passes
 * NotFoundMessage, and an exception passes a message that includes its text.
 */
using System;
using System.Windows;

namespace ProgressBoard.Views.Project;

/// <summary>
/// ワークスペースのサブ画面から、同一ウィンドウ内でタスクの工程画面へ切り替える。
///  - 参照成功: 工程画面を開く。
///  - 参照失敗: 呼び出し元へ文言を渡して伝える。
/// </summary>
public static class TaskProgressScope
{
    /// <summary>遷移元画面へ出す文言。</summary>
    public const string NotFoundMessage = "この日報の画面からは、まだ工程画面を開けません。Lタスクの画面の［工程］から開いてください。";

    /// <summary>
    /// 開けなかった場合は<paramref name="onFallback"/>へNotFoundMessageを渡し、
    /// 例外時はその内容を含む文言を渡す。
    /// 工程画面を開いた場合はコールバックを呼ばない。
    /// </summary>
    public static void Open(Window owner, Guid projectId, Guid taskId, Action<string> onFallback)
    {
        try
        {
            if (Opener(projectId, taskId, owner)) return;
        }
        catch (Exception ex)
        {
            onFallback("工程画面を開けませんでした。" + ex.Message);
            return;
        }
        // Reached only when Opener returned false without throwing.
        onFallback(NotFoundMessage);
    }

    /// <summary>
    /// Because the property can be set, the opening step can be swapped out. By default, a null
    /// MainWindow.Instance counts as failure.
    /// </summary>
    public static Func<Guid, Guid, Window, bool> Opener { get; set; } =
        (projectId, taskId, owner) =>
            MainWindow.Instance?.TryOpenTaskProgress(projectId, taskId, owner) ?? false;
}
