/*
 * Installs or updates a program folder from a ZIP stream and leaves the previous files in place
 * when writing fails. Install checks that the archive holds EvbeVia.exe at its top level and maps
 * every entry to a path under the root through Target. It asks the caller whether the apps are
 * running, then copies each file it will overwrite into a stamped folder under KeepFolder. Next it
 * writes the entries with retries while UpdatingMarker exists, and calls RollBack if a write fails
 * or if the broker or version file is missing afterwards. Other helpers read /update arguments,
 * decide on shortcuts, keep a wait marker checked by pid, time and image path, find locked
 * binaries and decide which processes count as running.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace DrabeRia;

public static class SetupCore
{
    public const string BrokerExe = "EvbeVia.exe";

    public const string VersionFile = "バージョン.txt";

    /// <summary>IXVOFEN を開く cmd。</summary>
    public const string LauncherCmd = "NWSAI起動.cmd";

    /// <summary>以前の IXVOFEN を残しておく所。</summary>
    public const string KeepFolder = "一時保存";

    /// <summary>
    /// Tries per entry: the catch filter retries only while attempt is below this, so the fifth
    /// IOException reaches the bare catch and is rethrown, after at most four sleeps.
    /// </summary>
    public const int WriteAttempts = 5;

    public const string UpdateRootMissingText =
        "この場所に IXVOFEN が見つからないので、新しい版を入れられませんでした。IXVOFEN.zip を入れ直してください。";

    public const string DoneText = "IXVOFEN を入れましたが、自動で開けませんでした。デスクトップの「IXVOFEN」を開いてください。";
    public const string AppsRunningText =
        "IXVOFEN のアプリ（IXVOFEN・プロジェクト管理・PC 診断）が開いています。全部閉じてから、もう一度お試しください。";

    /// <summary>入れ替えの間だけ置く印。</summary>
    public const string UpdatingMarker = "IXVOFEN_入れ替え中.txt";

    /// <summary>更新を待つ側が残す印。プロセスの番号・時刻・そのプロセスの image の道から為る。</summary>
    public const string UpdateWaitMarker = "IXVOFEN_更新待ち.txt";

    /// <summary>
    /// ValidWaitMarker treats a marker written longer ago than this as stale.
    /// </summary>
    public static readonly TimeSpan WaitMarkerLife = TimeSpan.FromMinutes(10);

    public const string InUseByOthersText =
        "このパソコンの別の Windows の利用者が、IXVOFEN を開いているようです。その人に IXVOFEN を閉じるかサインアウトしてもらってから、もう一度お試しください（何も替えていません）。";
    public const string FailedText = "NWSAIを入れられませんでした。当社にご連絡ください。（support@vendor.example）";

    public const string RolledBackText =
        "入れられませんでした。前の版のまま使えます。もう一度［今すぐ新しくする］を押してください。続く場合は、当社にご連絡ください。（support@vendor.example）";

    public const string RolledBackManualText =
        "入れられませんでした。前の版のまま使えます。少し待ってから、もう一度インストーラーを開いてください。続く場合は、当社にご連絡ください。（support@vendor.example）";
    public const string NoWriteText = "NWSAIを入れられませんでした。当社にご連絡ください。（support@vendor.example）";

    public const string EmptyText = "入れる中身が見つかりません。ダウンロードし直してください。";

    public const string UpdateBlockedText =
        "プロジェクト管理か PC 診断が開いていたので、新しい版を入れられませんでした。前の版で開き直しました。作業を保存し、プロジェクト管理と PC 診断を閉じてから、IXVOFEN の［今すぐ新しくする］を押してください。";

    /// <summary>入れ替えの書き込みに失敗した時、次に試すまで待つ時間。</summary>
    public static TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Names without the extension, compared ignoring case in CountsAsRunning.
    /// </summary>
    public static readonly string[] AppProcessNames = ["EvbeVia", "ProgressBoard", "A12.PcDiagnostic"];

    /// <summary>
    /// ショートカットを置くデスクトップ。IXVOFEN_SETUP_ROOT と IXVOFEN_SETUP_DESKTOP が両方あれば、そちらを使う。
    /// </summary>
    public static string DesktopFolder()
    {
        // The desktop override applies only when both variables are non-empty;
        // IXVOFEN_SETUP_DESKTOP alone is ignored.
        var s = Environment.GetEnvironmentVariable("IXVOFEN_SETUP_ROOT");
        if (!string.IsNullOrEmpty(s))
        {
            var d = Environment.GetEnvironmentVariable("IXVOFEN_SETUP_DESKTOP");
            if (!string.IsNullOrEmpty(d)) return d;
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// <summary>
    /// True whenever the switch appears, even with no path after it, so UpdateRoot can still return
    /// null.
    /// </summary>
    public static bool IsUpdateRun(string[] args) =>
        args.Any(a => string.Equals(a, "/update", StringComparison.OrdinalIgnoreCase));

    /// <summary>/update の次を 入れる先として受け取る。無ければ null。</summary>
    public static string? UpdateRoot(string[] args)
    {
        // The bound keeps args[i + 1] in range, so a trailing /update gives null. A following
        // value that starts with '/' counts as another switch, and the loop goes on to any later
        // /update. Example: "D:\X\ " is trimmed to "D:\X\" and then to "D:\X".
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], "/update", StringComparison.OrdinalIgnoreCase))
            {
                var v = args[i + 1];
                if (!string.IsNullOrEmpty(v) && !v.StartsWith('/')) return v.Trim().TrimEnd('\\');
            }
        return null;
    }

    /// <summary>入れに来た先に 中継アプリが有る時だけ使える。</summary>
    public static bool UpdateRootUsable(string? updateRoot) =>
        updateRoot == null || File.Exists(Path.Combine(updateRoot, BrokerExe));

    /// <summary>最初に入れる時と、既定の場所を新しくする時だけ、ショートカットを作る。</summary>
    public static bool ShouldMakeShortcut(string? updateRoot)
    {
        // With no update root, or with the test override of both variables set, a shortcut is
        // made. Otherwise one is made only when the root resolves to C:\IXVOFEN, and a path that
        // cannot be resolved gives no shortcut.
        if (updateRoot == null) return true;
        var s = Environment.GetEnvironmentVariable("IXVOFEN_SETUP_ROOT");
        if (!string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("IXVOFEN_SETUP_DESKTOP")))
            return true;
        try
        {
            return string.Equals(Path.GetFullPath(updateRoot).TrimEnd('\\'), @"C:\IXVOFEN", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>期限内に done になれば真。</summary>
    public static bool WaitUntil(Func<bool> done, TimeSpan limit, TimeSpan every)
    {
        // done is checked before the deadline, so a zero limit still calls it once, and the total
        // wait can exceed limit by one interval plus the cost of done.
        var end = DateTime.UtcNow + limit;
        while (true)
        {
            if (done()) return true;
            if (DateTime.UtcNow >= end) return false;
            System.Threading.Thread.Sleep(every);
        }
    }

    /// <summary>IXVOFEN 一式を置く所（既定 C:\IXVOFEN）。IXVOFEN_SETUP_ROOT で替えられる。</summary>
    public static string DefaultRoot =>
        Environment.GetEnvironmentVariable("IXVOFEN_SETUP_ROOT") is { Length: > 0 } r ? r : @"C:\IXVOFEN";

    /// <summary>
    /// 置いた ZIP を 書き出して入れる。
    /// 上書きする前の版は KeepFolder に写し、書けなかった時や確かめに通らなかった時は、その写しへ戻す。
    /// 書いている間は UpdatingMarker を置く。
    /// </summary>
    public static Result Install(
        Stream payload, string root, DateTime now,
        Func<string, bool> appsRunning,
        Action<ZipArchiveEntry, string>? extract = null)
    {
        // The writer can be swapped by the caller; by default each entry goes through a temp file
        // and a rename.
        extract ??= ExtractReplacing;

        using var za = new ZipArchive(payload, ZipArchiveMode.Read);
        // Entries with an empty Name are folder entries and are skipped; folders are created per
        // file when it is written.
        var entries = za.Entries.Where(e => e.Name.Length > 0).ToList();

        // 中身に EvbeVia.exe が無ければ先に進まない。
        if (!entries.Any(e => string.Equals(e.FullName, BrokerExe, StringComparison.OrdinalIgnoreCase)))
            return new Result(Outcome.EmptyPayload, Detail: "中身に " + BrokerExe + " が無い");

        var full = Path.GetFullPath(root);
        // Every destination is resolved before anything changes, so an entry naming a path outside
        // the root throws InvalidDataException out of Install with the folder untouched.
        var plan = entries.Select(e => (Entry: e, Dest: Target(full, e.FullName))).ToList();

        // --- ここまで 何も変えていない
        if (appsRunning(full))
            return new Result(Outcome.AppsRunning);

        // Only an existing EvbeVia.exe makes this an update. On a fresh install no copy is kept,
        // keptAt stays null, and a failed write ends as Failed rather than RolledBack.
        var fresh = !File.Exists(Path.Combine(full, BrokerExe));

        string? keptAt = null;
        List<(ZipArchiveEntry Entry, string Dest, bool Existed)> written;
        try
        {
            Directory.CreateDirectory(full);
            if (!fresh)
            {
                // The name is stamped to the second; if that folder already exists, suffixes _2,
                // _3 and so on are tried until a free name is found.
                keptAt = Path.Combine(full, KeepFolder, "前の版_" + now.ToString("yyyyMMdd_HHmmss"));
                var n = 2;
                while (Directory.Exists(keptAt))
                {
                    keptAt = Path.Combine(full, KeepFolder, $"前の版_{now:yyyyMMdd_HHmmss}_{n}");
                    n++;
                }
                // Only files the payload will overwrite are copied; files in the root that are not
                // in the ZIP are neither copied nor touched.
                foreach (var (entry, dest) in plan)
                {
                    if (!File.Exists(dest)) continue;
                    var copy = Target(keptAt, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    File.Copy(dest, copy, overwrite: false);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // A failure here may leave a partial copy, but no installed file has been written yet,
            // so no rollback is needed.
            return new Result(Outcome.NoWrite, KeptAt: keptAt, Detail: ex.GetType().Name);
        }
        catch (Exception ex)
        {
            return new Result(Outcome.Failed, KeptAt: keptAt, Detail: "前の版を写せなかった（何も変えていない）: " + ex.GetType().Name);
        }

        written = [];
        // The marker exists only while entries are written; it is removed on both the failure and
        // the success path, and errors writing it are ignored.
        PutMarker(full);
        var retries = 0;
        string? failedEntry = null;
        try
        {
            foreach (var (entry, dest) in plan)
            {
                // existed is captured before the write and the entry is recorded before extract
                // runs, so RollBack also handles the entry whose write failed.
                var existed = File.Exists(dest);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                written.Add((entry, dest, existed));
                // IOException or UnauthorizedAccessException on attempts 1 to 4 sleeps RetryDelay
                // and tries again. Any other exception, or the fifth failure, records failedEntry
                // and rethrows. Example: a file that stays locked gives retries=4 and then a
                // failure.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        extract(entry, dest);
                        break;
                    }
                    catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < WriteAttempts)
                    {
                        retries++;
                        System.Threading.Thread.Sleep(RetryDelay);
                    }
                    catch
                    {
                        failedEntry = entry.FullName;
                        throw;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // failedEntry tells RollBack to skip copying back the file whose replacement failed.
            // RolledBack is reported only when there was a previous version and every entry was
            // restored.
            var rollbackError = RollBack(full, keptAt, written, now, failedEntry);
            TakeMarker(full);
            // failedEntry is null when the failure came before extract, for example while creating
            // the folder, and then no lock holders are looked up.
            var lockers = failedEntry == null ? "" : string.Join("・", FileLockers.Who(Target(full, failedEntry)));
            return new Result(
                rollbackError == null && !fresh ? Outcome.RolledBack : Outcome.Failed,
                KeptAt: keptAt, Files: written.Count,
                Detail: (ex is UnauthorizedAccessException ? "書けない" : ex.GetType().Name)
                    + (failedEntry == null ? "" : " " + failedEntry)
                    + (lockers.Length > 0 ? " 掴んでいた=" + lockers : "")
                    + $" retries={retries}"
                    + (rollbackError == null ? "（前の版へ戻した）" : "（戻せなかった：" + rollbackError + "）"));
        }

        TakeMarker(full);
        string? version = null;
        try
        {
            // Surrounding whitespace and a byte order mark are removed; an unreadable file leaves
            // version null, which counts as missing.
            version = File.ReadAllText(Path.Combine(full, VersionFile)).Trim().Trim('\uFEFF');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The broker and a non-blank version file must both exist after writing; otherwise every
        // written entry is rolled back, with none skipped.
        if (!File.Exists(Path.Combine(full, BrokerExe)) || string.IsNullOrWhiteSpace(version))
        {
            var rollbackError = RollBack(full, keptAt, written, now);
            return new Result(
                rollbackError == null && !fresh ? Outcome.RolledBack : Outcome.Failed,
                version, keptAt, written.Count,
                "入れた後に " + BrokerExe + " か " + VersionFile + " が無い"
                    + (rollbackError == null ? "（前の版へ戻した）" : "（戻せなかった：" + rollbackError + "）"));
        }
        // Files counts entries that were written, and the copy under KeepFolder is left in place
        // on success.
        return new Result(fresh ? Outcome.Installed : Outcome.Updated, version, keptAt, written.Count);
    }

    /// <summary>
    /// 書いたものを前の版の写しへ戻す。新しく足したものと書きかけは KeepFolder の「入れかけ_」へ退ける。
    /// 戻せなかった最初の理由を返す（全部戻せたら null）。
    /// </summary>
    private static string? RollBack(string full, string? kept,
        List<(ZipArchiveEntry Entry, string Dest, bool Existed)> written, DateTime now, string? unchanged = null)
    {
        // Errors do not stop the loop; each entry is still tried and only the first error is
        // returned.
        string? error = null;
        // New files and leftover temp files are moved here rather than deleted, under the same
        // time stamp as the copy.
        var aside = Path.Combine(full, KeepFolder, "入れかけ_" + now.ToString("yyyyMMdd_HHmmss"));
        foreach (var (entry, dest, existed) in written)
        {
            try
            {
                // A temp file left by an extraction that threw before the rename is moved aside.
                if (File.Exists(dest + ".ixvofen-new"))
                {
                    var to = Target(aside, entry.FullName + ".ixvofen-new");
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Move(dest + ".ixvofen-new", to, overwrite: true);
                }
                // The entry whose replacement failed still holds the old file, so it is not copied back.
                if (existed && entry.FullName == unchanged) continue;
                if (existed)
                {
                    // This case arises on a fresh install over a folder that already held some
                    // payload files: they existed, but no copy was kept.
                    if (kept == null)
                    {
                        error ??= "前の版の写しが無い";
                        continue;
                    }
                    var copy = Target(kept, entry.FullName);
                    // A file that had no copy in the kept folder is left as it is, without an
                    // error.
                    if (File.Exists(copy))
                        File.Copy(copy, dest, overwrite: true);
                }
                else if (File.Exists(dest))
                {
                    var to = Target(aside, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Move(dest, to, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                error ??= ex.GetType().Name + " " + entry.FullName;
            }
        }
        return error;
    }

    /// <summary>横に書き出してから置き換える。置き換えられなければ書き出したものを消す。</summary>
    public static void ExtractReplacing(ZipArchiveEntry e, string to)
    {
        // The entry is written next to the target and then renamed over it, so a failed extraction
        // leaves the target unchanged.
        var tmp = to + ".ixvofen-new";
        e.ExtractToFile(tmp, overwrite: true);
        try
        {
            File.Move(tmp, to, overwrite: true);
        }
        catch (Exception)
        {
            try { File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>entry の書き出し先。root の外を指す名前は受け付けない。</summary>
    private static string Target(string root, string entryName)
    {
        // Slashes are turned into the platform separator and GetFullPath resolves "..", so
        // "../x.dll" under C:\IXVOFEN becomes C:\x.dll and fails the prefix check.
        var full = Path.GetFullPath(Path.Combine(root, entryName.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator makes the check a true folder prefix. For root C:\IXVOFEN, the
        // path C:\IXVOFEN2\x is rejected.
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("入れる先の外を指す名前: " + entryName);
        return full;
    }

    private static void PutMarker(string full)
    {
        try
        {
            // Contents are the pid and a round-trip UTC time; write errors are ignored so the
            // install goes on without a marker.
            File.WriteAllText(Path.Combine(full, UpdatingMarker), $"{Environment.ProcessId}\n{DateTime.UtcNow:O}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TakeMarker(string full)
    {
        try
        {
            File.Delete(Path.Combine(full, UpdatingMarker));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The third line is selfPath, then ProcessPath, then empty; an empty path makes
    /// ValidWaitMarker reject the marker. The result is whether the file exists after writing, and
    /// false on the listed errors.
    /// </summary>
    public static bool PutWaitMarker(string full, string? selfPath = null)
    {
        try
        {
            Directory.CreateDirectory(full);
            var marker = Path.Combine(full, UpdateWaitMarker);
            File.WriteAllText(marker, $"{Environment.ProcessId}\n{DateTime.UtcNow:O}\n{selfPath ?? Environment.ProcessPath ?? ""}");
            return File.Exists(marker);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// 更新待ちの印が今も生きているか。番号のプロセスの image が印の道と同じで、書いた時刻が寿命の内なら真。
    /// </summary>
    public static bool ValidWaitMarker(string? text, DateTime nowUtc, Func<int, string?> exeOfPid)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Carriage returns are removed so markers with CRLF line ends parse too.
        var lines = text.Replace("\r", "").Split('\n');
        if (lines.Length < 3 || !int.TryParse(lines[0], out var pid) || pid <= 0) return false;
        if (!DateTime.TryParse(lines[1], null, DateTimeStyles.RoundtripKind, out var at)) return false;
        at = at.ToUniversalTime();
        // Up to one minute in the future is accepted; older than WaitMarkerLife is stale. Example:
        // written 9 minutes ago is valid, 11 minutes ago is not.
        if (at > nowUtc.AddMinutes(1) || nowUtc - at > WaitMarkerLife) return false;
        // The caller maps the pid to its image path; null fails the check, and so does a pid
        // reused by a different program, because the full paths must match ignoring case.
        var exe = exeOfPid(pid);
        try
        {
            return exe != null && lines[2].Length > 0
                && string.Equals(Path.GetFullPath(exe), Path.GetFullPath(lines[2]), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }

    public static void TakeWaitMarker(string full)
    {
        try
        {
            // Errors deleting the marker are ignored.
            File.Delete(Path.Combine(full, UpdateWaitMarker));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
    }

    /// <summary>排他で開けない exe／dll を一つ返す（root からの相対の道）。無ければ null。</summary>
    public static string? LockedFile(string rootFull)
    {
        if (!Directory.Exists(rootFull)) return null;
        // Only exe and dll files at the top of the root and one level under apps\ are checked, not
        // deeper folders.
        IEnumerable<string> files = Directory.EnumerateFiles(rootFull, "*.exe")
            .Concat(Directory.EnumerateFiles(rootFull, "*.dll"));
        var apps = Path.Combine(rootFull, "apps");
        if (Directory.Exists(apps))
            foreach (var appDir in Directory.EnumerateDirectories(apps))
                files = files.Concat(Directory.EnumerateFiles(appDir, "*.exe"))
                             .Concat(Directory.EnumerateFiles(appDir, "*.dll"));
        // Opening for read and write with no sharing fails with IOException while another process
        // holds the file; the first such file is returned relative to the root.
        // UnauthorizedAccessException is skipped, not counted as locked.
        foreach (var f in files)
            try { using var _ = new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return Path.GetRelativePath(rootFull, f); }
            catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// Second place where the apps can run from: LocalApplicationData\Programs\IXVOFEN.
    /// </summary>
    public static string ProgramsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IXVOFEN");

    /// <summary>
    /// そのプロセスを「IXVOFEN が動いている」と数えるか。
    /// 道が分かれば root の下か（IXVOFEN のアプリなら ProgramsRoot の下も）、分からなければ同じセッションの IXVOFEN のアプリか。
    /// </summary>
    public static bool CountsAsRunning(string processName, string? path, int sessionId, int mySessionId,
                                       string rootFull, string programsRoot)
    {
        // The trailing backslash makes this a true folder prefix, as in Target.
        static bool Under(string p, string root) =>
            Path.GetFullPath(p).StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

        var ixvoFen = AppProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase);

        // With a known path, any process under the root counts, but under ProgramsRoot only the
        // listed app names count.
        if (path is not null)
            return Under(path, rootFull) || (ixvoFen && Under(path, programsRoot));

        // With no path, only a listed app in this session counts, so an unknown-path app in
        // another session is not counted here.
        return sessionId == mySessionId && ixvoFen;
    }

    /// <summary>
    /// Files includes the entry whose write failed; Detail holds the exception type, file name,
    /// retries and rollback state.
    /// </summary>
    public sealed record Result(
        SetupCore.Outcome Outcome,
        string? Version = null,
        string? KeptAt = null,
        int Files = 0,
        string? Detail = null);

    /// <summary>
    /// Installed or Updated is chosen by whether EvbeVia.exe existed before; AppsRunning and
    /// EmptyPayload are returned before any change.
    /// </summary>
    public enum Outcome
    {
        Installed = 0,
        Updated = 1,
        AppsRunning = 2,
        EmptyPayload = 3,
        NoWrite = 4,
        RolledBack = 5,
        Failed = 6,
    }
}
