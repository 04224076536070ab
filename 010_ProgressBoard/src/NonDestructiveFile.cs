/*
 * Saves text without losing earlier data. WriteText serializes writers per full path with a named
 * Mutex and writes to a temporary .new_ file, which it can validate. It then moves any existing
 * file into 一時保存/<purpose> before moving the new file into place, and returns the backup path.
 * Capture records a file's prior state, and Restore later rewrites that content through WriteText,
 * or moves a file that was created since aside. CreateUniqueText instead writes a fresh file under
 * a random name.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ProgressBoard;

/// <summary>
/// 既存データを消さずに保存するための土台。
/// 上書きの前に元のファイルを「一時保存」へ移し、取り消しのときは控えた中身へ戻す。
/// </summary>
public static class NonDestructiveFile
{
    /// <summary>変更前の状態（ファイルがあったか、その中身）</summary>
    public sealed record Snapshot(string Path, bool Existed, string Content);

    /// <summary>いまの中身を控える。ファイルは作らない</summary>
    public static Snapshot Capture(string path)
    {
        // A missing file is recorded with Existed false and empty content, which Restore treats as
        // a file created later.
        if (!File.Exists(path))
            return new Snapshot(path, false, "");
        return new Snapshot(path, true, File.ReadAllText(path));
    }

    /// <summary>
    /// ファイル名の末尾に一意な文字を足して新しく作る。
    /// 既存ファイルを上書きしない
    /// </summary>
    public static string CreateUniqueText(string directory, string fileName, string content, Encoding? encoding = null)
    {
        Directory.CreateDirectory(directory);
        var extension = Path.GetExtension(fileName);
        var baseName = Path.GetFileNameWithoutExtension(fileName);

        // Each attempt uses a new GUID. After 20 name collisions the method gives up and throws.
        for (int i = 0; i < 20; i++)
        {
            var path = Path.Combine(directory, $"{baseName}_{Guid.NewGuid():N}{extension}");
            try
            {
                // CreateNew fails rather than opening a file that already exists at that name.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(false));
                writer.Write(content);
                return path;
            }
            catch (IOException) when (File.Exists(path))
            {
                // 同じ名前が先にできていたら、既存ファイルは開かず別の名前で続ける
            }
        }

        throw new IOException("新しい保存名を作れませんでした。入力は残したまま、もう一度お試しください。");
    }

    /// <summary>
    /// 取り消し。既存だったファイルは控えた中身に書き戻し、
    /// 新しく作られたファイルは消さずに一時保存へ移す
    /// </summary>
    public static void Restore(Snapshot snapshot, string purpose)
    {
        if (snapshot.Existed)
        {
            // Writing back goes through WriteText, so the content being undone is itself kept as a
            // backup under the purpose folder.
            WriteText(snapshot.Path, snapshot.Content, purpose);
            return;
        }

        if (!File.Exists(snapshot.Path)) return;

        var folder = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(snapshot.Path))!,
            "一時保存",
            SafeName(purpose));
        Directory.CreateDirectory(folder);
        File.Move(snapshot.Path, UniquePath(folder, Path.GetFileName(snapshot.Path)));
    }

    /// <summary>
    /// 一時ファイルに書いてから置き換える。既存ファイルは一時保存へ移し、その場所を返す（新規なら空文字）。
    /// 同じファイルへの保存は Mutex で順番にする
    /// </summary>
    public static string WriteText(
        string path,
        string content,
        string purpose,
        Action<string>? validate = null,
        Encoding? encoding = null,
        Action<string, string>? move = null,
        TimeSpan? waitTimeout = null)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new IOException("保存先フォルダを確認できません。");
        Directory.CreateDirectory(directory);

        var mutexName = MutexNameFor(fullPath);
        move ??= File.Move;

        // The Local\ name lets saves to the same path wait for each other across processes in the
        // same session.
        using var mutex = new Mutex(false, mutexName);
        if (!mutex.WaitOne(waitTimeout ?? TimeSpan.FromSeconds(5)))
            throw new IOException("ほかの保存が終わるまで待ってから、もう一度お試しください。");

        try
        {
            // The temporary file sits next to the target, so the later move stays within the same
            // folder.
            var tempPath = fullPath + ".new_" + Guid.NewGuid().ToString("N");
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(false)))
                    writer.Write(content);

                // validate can throw to reject the written content. The outer catch then moves the
                // temporary file to 保存失敗 and rethrows, and the target has not been touched yet.
                validate?.Invoke(tempPath);

                if (!File.Exists(fullPath))
                {
                    move(tempPath, fullPath);
                    return "";
                }

                var folder = Path.Combine(directory, "一時保存", SafeName(purpose));
                Directory.CreateDirectory(folder);
                var backupPath = UniquePath(folder, Path.GetFileName(fullPath));

                // The existing file is moved aside first and the new file moved in second. If the
                // second move fails and the target is still absent, the backup is moved back
                // before rethrowing.
                move(fullPath, backupPath);
                try
                {
                    move(tempPath, fullPath);
                }
                catch
                {
                    if (!File.Exists(fullPath) && File.Exists(backupPath))
                        move(backupPath, fullPath);
                    throw;
                }

                return backupPath;
            }
            catch
            {
                // 書きかけの `.new_*` は消さずに一時保存へ移す
                if (File.Exists(tempPath))
                {
                    var failedFolder = Path.Combine(directory, "一時保存", "保存失敗");
                    Directory.CreateDirectory(failedFolder);
                    File.Move(tempPath, UniquePath(failedFolder, Path.GetFileName(tempPath)));
                }
                throw;
            }
        }
        finally
        {
            // Running in finally releases the mutex on every exit after WaitOne succeeded,
            // including returns and rethrows.
            mutex.ReleaseMutex();
        }
    }

    public static string MutexNameFor(string path)
    {
        // フルパスの sha256 を英数字にして Mutex 名に使う
        var fullPath = Path.GetFullPath(path);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fullPath));
        // Keeping 24 hex characters keeps 96 bits of the hash.
        return @"Local\NWS_File_" + Convert.ToHexString(hash)[..24];
    }

    /// <summary>
    /// A null purpose becomes 更新前.
    /// </summary>
    private static string SafeName(string value)
        => string.Concat((value ?? "更新前").Select(c =>
            Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    private static string UniquePath(string folder, string name)
    {
        var baseName = $"{DateTime.Now:yyyy-MM-dd_HHmmss_fff}_{name}";
        var path = Path.Combine(folder, baseName);
        var number = 2;
        // A clashing name is prefixed with a counter, "2_<time>_<name>", then "3_…", until a free
        // name is found.
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{number}_{baseName}");
            number++;
        }
        return path;
    }
}
