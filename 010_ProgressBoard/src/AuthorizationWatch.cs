/*
 * Runs an authorization check off the caller's thread with at most one check in flight. CheckAsync
 * returns null when it skips a call or a read fails, false once access is denied (which stops the
 * watch for good), and true when allowed (which clears the read-failure state). InputBlocked stays
 * true while a check runs, after a stop, or while a read failure remains uncleared.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard;

/// <summary>
/// 継続中の認可確認を安全に扱う小さな監視部品。
/// 陳腐化した結果でログアウトしないよう、排他と停止状態、読み取り失敗状態を
/// 呼出し側のタイマー周期から分離している。
/// </summary>
public sealed class AuthorizationWatch
{
    private int busy;
    private int stopped;
    private int readFailure;
    private string lastReadErrorType = "";

    public bool IsChecking => Volatile.Read(ref busy) != 0;
    public bool IsStopped => Volatile.Read(ref stopped) != 0;
    public bool HasReadFailure => Volatile.Read(ref readFailure) != 0;
    public string LastReadErrorType => Volatile.Read(ref lastReadErrorType);

    /// <summary>返答を受けるまで入力結果を使わない画面内状態。</summary>
    public bool InputBlocked => IsChecking || IsStopped || HasReadFailure;

    public void Stop() => Interlocked.Exchange(ref stopped, 1);

    /// <summary>
    /// 認可確認は別タスクで走る。読み取りの失敗を拒否と混ぜると
    /// ログアウトと誤って扱うため、失敗種別は拒否とは別の状態で保持する。
    /// </summary>
    public async Task<bool?> CheckAsync(Func<bool> check)
    {
        // The compare-exchange claims busy, so overlapping calls return null at once instead of
        // queueing.
        if (IsStopped || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return null;
        try
        {
            bool allowed;
            try { allowed = await Task.Run(check).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // The failure is recorded apart from denial and does not stop the watch. The flag
                // persists until a later allowed result.
                Volatile.Write(ref lastReadErrorType, ex.GetType().Name);
                Volatile.Write(ref readFailure, 1);
                return null;
            }
            // A stop that arrived during the check discards its result.
            if (IsStopped) return null;
            if (!allowed) Stop();
            else
            {
                Volatile.Write(ref readFailure, 0);
                Volatile.Write(ref lastReadErrorType, "");
            }
            return allowed;
        }
        finally { Volatile.Write(ref busy, 0); }
    }
}
