/*
 * Writes changes for one project to the ledger by re-reading the latest data, letting a
 * caller-supplied delegate edit that project's entry, and saving with a generation check.
 * ApplyAsync retries up to MaxAttempts times when the save throws DataFileChangedException. Read,
 * write and delegate failures end at once with a Result carrying a message. TryReloadBoard pulls a
 * project's latest state into an already held object and returns false instead of throwing on IO
 * or parse errors.
 */
using System.IO;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>掲示板の変更を台帳へ書き出す直列化。
///
/// 複数パソコンから同時に台帳を更新すると、片方の書き込みがもう片方を黙って消してしまう。
/// そこで変更は「最新を読む → その工程だけを直す → 世代照合保存」の1回に束ねる。
/// 今まで通りの上書き保存は <see cref="ProgressDataService.SaveAsync(string,BoardData)"/> に残してある。</summary>
public static class BoardCommit
{
    /// <summary>保存がすれ違ったときの再試行回数。</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// Returned only after every attempt ends in a save collision, with Attempts reported as
    /// MaxAttempts.
    /// </summary>
    public const string StillBusyText =
        "ほかの人の書き込みと重なり続けています。少し待ってから、もう一度お試しください（書いた内容は残しています）。";

    /// <summary>
    /// Used when the project id is no longer among the freshly loaded projects.
    /// </summary>
    public const string ProjectGoneText =
        "このプロジェクトは台帳に見つかりません（ほかのパソコンで消されたかもしれません）。書いた内容は残しています。";

    public const string ReloadFailedText =
        "掲示板の最新を読み直せませんでした。前に読んだ内容を出しています。少し待ってから、もう一度開いてください。";

    /// <summary>掲示板の表示を台帳の最新へ揃える。
    /// 台帳から最新を1つ取り、held を差し替える（<see cref="ProjectHierarchyCompatibility.ReplaceBoardFrom"/>）。
    ///
    /// 失敗は投げない。台帳を読み直せなかったとき、または台帳に見つからないときは false で、held には何もしない。
    ///
    /// <paramref name="serviceFactory"/> は再読込ごとに新しい <see cref="ProgressDataService"/> を作る
    /// （<see cref="ApplyAsync"/> と同じ理由で、サービスは再入しない）。</summary>
    public static bool TryReloadBoard(string dataPath, ProjectData held, ProgressStepSettings? steps,
        Func<ProgressDataService>? serviceFactory = null)
    {
        // 失敗は投げない。台帳を読み直せなかったなら false（掲示板の表示へは何もしない / 前に読んだ内容を出す）。
        try
        {
            // When the factory is null or returns null, a default service is created instead.
            var service = serviceFactory?.Invoke() ?? new ProgressDataService();
            var fresh = service.Load(dataPath).Projects
                .FirstOrDefault(p => p.ProjectId == held.ProjectId);
            // A project missing from the ledger returns false and leaves held untouched.
            if (fresh is null) return false;
            ProjectHierarchyCompatibility.ReplaceBoardFrom(held, fresh, steps);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidDataException or JsonException)
        {
            // Only these four exception types are swallowed; any other exception still reaches the
            // caller.
            return false;
        }
    }

    /// <summary>最新を読む → <paramref name="apply"/> で held を直す → 世代照合で保存する。
    /// すれ違ったら読み直して最大 <see cref="MaxAttempts"/> 回まで入り直す（もう一方は消えない）。</summary>
    /// <param name="apply">held を直す。<c>(成否, 人へのひとこと)</c> を返す — false なら書かずに終える。</param>
    /// <param name="serviceFactory">試行ごとの <see cref="ProgressDataService"/>。省略時は新規。</param>
    public static async Task<Result> ApplyAsync(
        string dataPath,
        Guid projectId,
        Func<ProjectData, (bool Ok, string Message)> apply,
        Func<ProgressDataService>? serviceFactory = null)
    {
        for (int attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            // Each attempt gets its own service and a full reload, so a retry never reuses state
            // from the save that collided.
            var service = serviceFactory?.Invoke() ?? new ProgressDataService();

            BoardData current;
            try
            {
                current = service.Load(dataPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // 読み直せないなら保存すると更に悪化する。書いた内容は残して、人に知らせて終える。
                return new Result(false, "台帳を読み直せませんでした。書いた内容は残しています。もう一度お試しください。", attempt, null);
            }

            var held = current.Projects.FirstOrDefault(p => p.ProjectId == projectId);
            if (held is null)
                return new Result(false, ProjectGoneText, attempt, null);

            // apply runs again on every attempt against a newly loaded object, so it must make the
            // same edit when repeated; Ok=false stops before any write.
            var (ok, message) = apply(held);
            if (!ok)
                return new Result(false, message, attempt, null);

            try
            {
                // Saves the whole board containing the edited project. On DataFileChangedException
                // the loop moves to the next attempt, so collisions on attempts 1 and 2 followed
                // by success on 3 give Attempts=3.
                await service.SaveAsync(dataPath, current).ConfigureAwait(false);
                return new Result(true, "", attempt, current);
            }
            catch (DataFileChangedException)
            {
                // すれ違い — もう一方の書き込みを巻き込まないよう、最新を読み直して入る。
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new Result(false, "台帳に書けませんでした。書いた内容は残しています。もう一度お試しください。", attempt, null);
            }
        }
        return new Result(false, StillBusyText, MaxAttempts, null);
    }

    /// <param name="Ok">台帳へ書けたか（false なら何も書いていない）。</param>
    /// <param name="Message">人へのひとこと。成功なら空。</param>
    /// <param name="Attempts">使った試行回数（1以上）。すれ違わなければ1。</param>
    /// <param name="Latest">保存した最新（書けなかったときは null = 何も書いていない）。</param>
    public sealed record Result(bool Ok, string Message, int Attempts, BoardData? Latest);
}
