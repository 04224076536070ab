/*
 * Provides a cross-process exclusive lock for a data folder by creating "data.lock" with CreateNew
 * beside the data file. The open FileStream, shared with nothing, holds the lock while the guard
 * lives. Callers acquire a guard, do their write, then dispose it, which moves the lock file into
 * an archive folder. Before each attempt, a lock older than StaleAge is archived as abandoned.
 * OrganizeBackups separately moves older backups aside within a time budget.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ProgressBoard
{
    /// <summary>claim/complete型の短期排他。保存完了時に退避し、古いロック・控えも回収する。</summary>
    public sealed class SharedFileGuard : IDisposable
    {
        /// <summary>この時間より古いロックは残骸として退避する。</summary>
        public static readonly TimeSpan StaleAge = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Ten attempts with a wait after each failure but the last give nine waits, 9 × 300 ms =
        /// 2.7 s plus attempt time.
        /// </summary>
        public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(300);
        public const int RetryCount = 10; // 3秒で諦める

        private readonly string lockPath;
        /// <summary>
        /// Non-null while the lock is held; Dispose swaps it to null.
        /// </summary>
        private FileStream stream;

        private SharedFileGuard(string lockPath, FileStream stream)
        {
            this.lockPath = lockPath; this.stream = stream;
        }

        /// <summary>
        /// Blocks the calling thread until the lock is taken or the busy exception is thrown; the
        /// async path resumes with ConfigureAwait(false).
        /// </summary>
        public static SharedFileGuard Acquire(string dataPath)
        {
            var task = AcquireAsync(dataPath, default);
            return task.GetAwaiter().GetResult();
        }

        /// <summary>非同期版。UIロック中から呼んでもUIスレッドを塞がない。</summary>
        public static async Task<SharedFileGuard> AcquireAsync(string dataPath, CancellationToken cancellationToken = default)
        {
            // The lock is per folder: every data path in the same folder shares one "data.lock".
            var folder = Path.GetDirectoryName(Path.GetFullPath(dataPath));
            var lockPath = Path.Combine(folder, "data.lock");
            for (var attempt = 0; attempt < RetryCount; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Run before every attempt, so a lock left behind past 30 seconds is cleared and
                // the following CreateNew can succeed.
                TryRemoveStaleLock(lockPath);
                try
                {
                    // CreateNew throws IOException when the file already exists, which is the
                    // signal that another holder has it.
                    var fs = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write,
                        FileShare.None, 1, FileOptions.WriteThrough);
                    // The machine, process ID and UTC time are written as the lock's contents;
                    // staleness uses the file's last write time, not this text.
                    var bytes = Encoding.UTF8.GetBytes(
                        $"{Environment.MachineName} {Environment.ProcessId} {DateTime.UtcNow:O}");
                    fs.Write(bytes);
                    fs.Flush(true);
                    return new SharedFileGuard(lockPath, fs);
                }
                catch (IOException) when (attempt + 1 < RetryCount)
                {
                    // 共有フォルダで固まらないよう、待機中もUIスレッドを明け渡す。
                    await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // 再試行はここで終わらせ、外部へ渡す例外は待機完了経路で一つだけにする。
                    break;
                }
            }
            // Reached after the last attempt's IOException breaks the loop; cancellation raises
            // OperationCanceledException instead.
            throw new SharedFileBusyException("いま別の方が保存中です。少し待ってからもう一度押してください");
        }

        // 古いロックがAcquire経路に残らないよう、作成前にこの共通処理を入れる。
        private static void TryRemoveStaleLock(string lockPath)
        {
            try
            {
                // Age is measured from the file's last write time in UTC.
                if (File.Exists(lockPath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(lockPath) > StaleAge)
                    ArchiveLock(lockPath, "期限切れ");
            }
            catch (IOException) { /* 取得競合ではこの回の詳細回収を諦め、再試行へ戻す。 */ }
            catch (UnauthorizedAccessException) { /* 共有フォルダの一時権限差でも共通入口を継続する。 */ }
        }

        public static void OrganizeBackups(string directory, TimeSpan? timeLimit = null)
        {
            var watch = Stopwatch.StartNew();
            // Without a limit, the cleanup stops after about 95 ms.
            var limit = timeLimit ?? TimeSpan.FromMilliseconds(95);
            System.IO.FileInfo[] backups;
            // Backups are sorted newest first; if the folder cannot be listed, cleanup is skipped
            // silently.
            try { backups = new DirectoryInfo(directory).GetFiles("data_backup_*.json").OrderByDescending(x => x.LastWriteTimeUtc).ToArray(); }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }
            // The 30 newest backups are always kept.
            var keep = new System.Collections.Generic.HashSet<string>(backups.Take(30).Select(x => x.FullName), StringComparer.OrdinalIgnoreCase);
            // 直近30世代が30分未満に集中しても、少なくとも30日の復元点を守る。
            foreach (var day in backups.GroupBy(x => x.LastWriteTime.Date).OrderByDescending(x => x.Key).Take(30))
                keep.Add(day.OrderBy(x => x.LastWriteTimeUtc).First().FullName);
            var archive = Path.Combine(directory, "古い控え");
            // Oldest go first, so when the budget runs out the newer ones wait for a later call.
            foreach (var old in backups.OrderBy(x => x.LastWriteTimeUtc))
            {
                // 古い退避の回収が保存体感を止め続けない。残りは次回保存で続ける。
                if (watch.Elapsed >= limit) return;
                if (keep.Contains(old.FullName)) continue;
                try
                {
                    Directory.CreateDirectory(archive);
                    File.Move(old.FullName, UniquePath(archive, old.Name));
                }
                catch (IOException) { /* 他端末の回収と競合しても、本データの読込・保存は続ける。 */ }
                catch (UnauthorizedAccessException) { /* 控えは復元補助。退避失敗時もdata.jsonの本番状態を残す。 */ }
            }
        }

        /// <summary>
        /// An existing name gets a numeric suffix, e.g. "a.json" then "a_2.json", "a_3.json".
        /// </summary>
        private static string UniquePath(string directory, string name)
        {
            var path = Path.Combine(directory, name);
            if (!File.Exists(path)) return path;
            var stem = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            for (var n = 2; ; n++)
            {
                path = Path.Combine(directory, $"{stem}_{n}{ext}");
                if (!File.Exists(path)) return path;
            }
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose return at once.
            var existing = Interlocked.Exchange(ref stream, null);
            if (existing == null) return;
            // The stream is closed first, releasing the handle before the file is moved.
            existing.Dispose();
            try
            {
                if (File.Exists(lockPath)) ArchiveLock(lockPath, "終了");
            }
            catch (IOException) { /* 正本は完了済みで、ロック回収の失敗だけ残る。 */ }
            catch (UnauthorizedAccessException) { /* 共有フォルダの一時権限差で、保存済み本体を巻き添えにしない。 */ }
        }

        private static void ArchiveLock(string path, string reason)
        {
            // Locks go to 一時保存/lock beside the lock file, named with the reason and local time to
            // the millisecond; errors here reach the caller's catch.
            var dir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), "一時保存", "lock");
            Directory.CreateDirectory(dir);
            File.Move(path, UniquePath(dir, $"data_{reason}_{DateTime.Now:yyyy-MM-dd_HHmmss_fff}.lock"));
        }
    }

    /// <summary>共有ファイルが編集・検査中のとき返る入力起因の失敗。呼出し画面がここだけを入力不備として扱う。</summary>
    /// <remarks><see cref="IOException"/>を継承し、共有完了・退避以外は従来どおりディスク障害として例外防護へ残す。</remarks>
    public sealed class SharedFileBusyException : IOException
    {
        /// <summary>
        /// As an IOException subtype, it is also caught by handlers written for plain IOException.
        /// </summary>
        public SharedFileBusyException(string message) : base(message) { }
    }
}
