/*
 * Manages the per-user Apps list entry for the install, and the uninstall. Setup copies the
 * running executable into the root as the uninstaller; Register then writes the Uninstall key
 * values and reads one back to confirm them. Uninstall stops while apps run, then moves the whole
 * root into a time-stamped holding folder beside it, retrying while files are still held. Cleanup
 * then removes the desktop shortcut, the startup registration and the key, and returns labels for
 * whatever stayed. StoreFor picks the key store: the real key normally, or only a separately named
 * key when a test root is set.
 */
namespace DrabeRia;

/// <summary>「Windows の設定から外す」。［設定 → アプリ］の一覧に載せる欄を
/// CurrentUser の Uninstall キーへ書き、外す時はそれを片付ける。</summary>
public static class WindowsAppsEntry
{
    /// <summary>
    /// The key name is added to the per-user Uninstall path; Delete removes this subkey and
    /// everything under it.
    /// </summary>
    public const string KeyName = "IXVOFEN-CommonLogin";
    public const string UninstallKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + KeyName;

    public const string DisplayName = "IXVOFEN（AIメール・PC診断を含む）";
    public const string Publisher = "株式会社サンプル";
    /// <summary>
    /// UninstallString runs this file from the root with UninstallArg.
    /// </summary>
    public const string UninstallerFile = "ixvofen-uninstall.exe";
    public const string UninstallArg = "/uninstall";
    public const string LeftShortcut = "デスクトップの「IXVOFEN」";
    public const string LeftStartup = "Windows を起こした時に AIメールを自動で始める設定";
    /// <summary>
    /// These labels go into the Left list that Uninstall returns, and PartlyRemovedTextFor joins
    /// them.
    /// </summary>
    public const string LeftAppsEntry = "［設定 → アプリ］の IXVOFEN の行";

    public const string RemovedText = "IXVOFEN・AIメール・PC診断を外しました。会社のデータは残っています。入れ直す時は、もう一度 ixvofen-setup.exe を開いてください。";
    public const string NotInstalledText = "IXVOFEN は、このパソコンには入っていません。";
    public const string AppsRunningText = "IXVOFEN・AIメール・プロジェクト管理・PC 診断が開いています。全部閉じてから、もう一度お試しください（何も替えていません）。";
    public const string FailedText = "外せませんでした。IXVOFEN のアプリを全部閉じてから、もう一度お試しください。続く場合は、当社にご連絡ください。（support@vendor.example）";

    /// <summary>置く欄の中身。DisplayIcon は入る場所の中の図を指す。</summary>
    public static IReadOnlyDictionary<string, object> ValuesFor(string root, string version) =>
        new Dictionary<string, object>
        {
            ["DisplayName"] = DisplayName,
            ["DisplayVersion"] = version,
            ["Publisher"] = Publisher,
            ["InstallLocation"] = Path.GetFullPath(root).TrimEnd('\\'),
            ["DisplayIcon"] = Path.Combine(Path.GetFullPath(root), "IXVOFEN.ico"),
            ["UninstallString"] =
                $"\"{Path.Combine(Path.GetFullPath(root), UninstallerFile)}\" {UninstallArg}",
            ["NoModify"] = 1,
            ["NoRepair"] = 1,
        };

    /// <summary>欄を書いて読み直す。外し方の実体が無い時は書かない。
    /// 書けて読み直しが合えば true。</summary>
    public static bool Register(IKeyStore? store, string root, string version)
    {
        // Registering needs both a store and the uninstaller file, so the Apps entry never points
        // at a file that is not there.
        if (store is null)
            return false;
        if (!File.Exists(Path.Combine(root, UninstallerFile)))
            return false;
        try
        {
            store.Write(ValuesFor(root, version));
            var read = store.Read();
            // Only DisplayName is compared; a store that returns null because the key is absent
            // counts as failure.
            return read is not null
                && Equals(read.GetValueOrDefault("DisplayName"), DisplayName);
        }
        catch (Exception e) when (e is UnauthorizedAccessException
            or IOException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>外し方の実体として自分の複製を置く。置けたら true。</summary>
    public static bool PlaceUninstaller(string? selfPath, string root)
    {
        // A null or missing source path means there is nothing to copy.
        if (selfPath is null || File.Exists(selfPath) is false)
            return false;
        try
        {
            var outPath = Path.Combine(root, UninstallerFile);
            // When the uninstaller already runs from its installed place, source and target are
            // the same file, so copying is skipped; paths are compared without regard to case.
            if (string.Equals(Path.GetFullPath(selfPath), Path.GetFullPath(outPath),
                StringComparison.OrdinalIgnoreCase))
                return true;
            // The copy goes to a temp name and is then moved over any older uninstaller.
            var tmp = outPath + ".ixvofen-new";
            File.Copy(selfPath, tmp, overwrite: true);
            File.Move(tmp, outPath, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>外した物を残す場所。入る場所の一段上の「一時保存」の下。</summary>
    public static string KeepFor(string root, DateTime now)
    {
        var full = Path.GetFullPath(root).TrimEnd('\\');
        // Example: root C:\Apps\Tool gives C:\Apps\<holding folder>\<prefix>_<timestamp>. When the
        // root has no parent, the root itself is used.
        var parent = Path.GetDirectoryName(full) ?? full;
        var keep = Path.Combine(parent, "一時保存", "IXVOFEN_外した_" + now.ToString("yyyyMMdd_HHmmss"));
        var i = 2;
        // While the name exists, _2, _3 and so on are added, the same way
        // VersionedInstall.MoveAside names its folders.
        while (Directory.Exists(keep))
            keep = Path.Combine(parent, "一時保存",
                $"IXVOFEN_外した_{now:yyyyMMdd_HHmmss}_{i++}");
        return keep;
    }

    /// <summary>外す本体。入る場所を丸ごと残す場所へ動かしてから、デスクトップの
    /// 入口・自動起動・欄を片付ける。片付けられなかった物の名を返す。</summary>
    public static (UninstallOutcome Outcome, string? Keep, IReadOnlyList<string> Left) Uninstall(
        string root, DateTime now, Func<string, bool> appsRunning, IKeyStore? key,
        WindowsStartup.IRunKeyStore? run, string? desktopFolder,
        Action<string, string>? moveDirectory = null, Action<string, string>? moveFile = null)
    {
        // The defaults do real moves; callers can pass other delegates to watch or fake them.
        moveDirectory ??= Directory.Move;
        moveFile ??= (from, to) => File.Move(from, to, overwrite: true);
        var full = Path.GetFullPath(root).TrimEnd('\\');
        // With no install folder, leftovers are still cleaned. If nothing is left the result is
        // NotInstalled, otherwise PartlyRemoved, and Keep is null in both cases.
        if (!Directory.Exists(full))
        {
            var left = Cleanup(full, null, now, key, run, desktopFolder, moveFile);
            return (left.Count == 0 ? UninstallOutcome.NotInstalled : UninstallOutcome.PartlyRemoved,
                null, left);
        }

        // Running apps stop the uninstall before anything is moved.
        if (appsRunning(full))
            return (UninstallOutcome.AppsRunning, null, Array.Empty<string>());

        var keep = KeepFor(full, now);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(keep)!);
            // 閉じた直後はまだ掴まれていることがあるので、少し待って試し直す
            for (var tries = 0; ; tries++)
            {
                try
                {
                    moveDirectory(full, keep);
                    break;
                }
                catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && tries < 20)
                {
                    Thread.Sleep(500);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (UninstallOutcome.Failed, null, Array.Empty<string>());
        }

        // Cleanup runs only after the root has moved, and the shortcut goes into the same holding
        // folder.
        var remaining = Cleanup(full, keep, now, key, run, desktopFolder, moveFile);
        return (remaining.Count == 0 ? UninstallOutcome.Removed : UninstallOutcome.PartlyRemoved,
            keep, remaining);
    }

    private static List<string> Cleanup(string full, string? keep, DateTime now, IKeyStore? key,
        WindowsStartup.IRunKeyStore? run, string? desktopFolder, Action<string, string> moveFile)
    {
        var left = new List<string>();
        if (desktopFolder != null)
        {
            var shortcut = Path.Combine(desktopFolder, "IXVOFEN.lnk");
            try
            {
                if (File.Exists(shortcut))
                {
                    // With no holding folder (the root was missing), one is computed and created
                    // just for the shortcut.
                    var to = keep ?? KeepFor(full, now);
                    Directory.CreateDirectory(to);
                    moveFile(shortcut, Path.Combine(to, "デスクトップ_IXVOFEN.lnk"));
                }
                // Checking again after the move catches a move delegate that returned without
                // moving the file.
                if (File.Exists(shortcut))
                    left.Add(LeftShortcut);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                left.Add(LeftShortcut);
            }
        }

        // A false result from WindowsStartup.Unregister adds the startup label.
        if (!WindowsStartup.Unregister(run, full))
            left.Add(LeftStartup);

        try
        {
            // With a null store nothing is deleted and Read is not called, so no label is added.
            key?.Delete();
            if (key?.Read() != null)
                left.Add(LeftAppsEntry);
        }
        catch (Exception e) when (e is UnauthorizedAccessException
            or IOException or System.Security.SecurityException)
        {
            left.Add(LeftAppsEntry);
        }
        return left;
    }

    /// <summary>
    /// Joins the leftover labels into one message for the user.
    /// </summary>
    public static string PartlyRemovedTextFor(IReadOnlyList<string> left) =>
        "IXVOFEN のアプリは外しましたが、次の片付けができませんでした：" + string.Join("・", left)
        + "。もう一度 ixvofen-setup.exe を開いて入れ直してから、［設定 → アプリ］から外してください。続く場合は、当社にご連絡ください。（support@vendor.example）";

    /// <summary>自分が入る場所の中から動いているか。</summary>
    public static bool RunsFromInside(string? selfPath, string root)
    {
        if (selfPath is null)
            return false;
        var self = Path.GetFullPath(selfPath);
        // The trailing backslash makes the test exact: root C:\App contains C:\App\x.exe but not
        // C:\App2\x.exe.
        var inside = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        return self.StartsWith(inside, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>試しの置き場（IXVOFEN_SETUP_ROOT）の時は本物の外し欄へ触れない。
    /// 別のキーが名指しされていなければ欄を扱わない。</summary>
    public static IKeyStore? StoreFor(Func<string, string?> env)
    {
        var testRoot = env("IXVOFEN_SETUP_ROOT");
        // With no test root set, the real per-user Uninstall key is used.
        if (string.IsNullOrEmpty(testRoot))
            return new RegistryKeyStore(UninstallKeyPath);
        var testKey = env("IXVOFEN_SETUP_UNINSTALLKEY");
        // A test key that is missing, or that lies anywhere under the real Uninstall path, gives
        // null; Register then returns false and Cleanup leaves the key alone.
        if (string.IsNullOrEmpty(testKey)
            || testKey.Trim('\\').StartsWith(@"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                StringComparison.OrdinalIgnoreCase))
            return null;
        return new RegistryKeyStore(testKey.Trim('\\'));
    }

    public enum UninstallOutcome { Removed, NotInstalled, AppsRunning, Failed, PartlyRemoved }

    public interface IKeyStore
    {
        IReadOnlyDictionary<string, object>? Read();
        void Write(IReadOnlyDictionary<string, object> values);
        void Delete();
    }

    /// <summary>本物の置き場。CurrentUser だけを触る。</summary>
    public sealed class RegistryKeyStore : IKeyStore
    {
        public RegistryKeyStore(string subKey) => SubKey = subKey;
        public string SubKey { get; }

        public IReadOnlyDictionary<string, object>? Read()
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SubKey, false);
            if (key is null)
                return null;
            // Every value is returned by name; a key that is absent gives null.
            return key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n)!);
        }

        public void Write(IReadOnlyDictionary<string, object> values)
        {
            // CreateSubKey opens the key for writing, creating it if it does not exist.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SubKey, true);
            foreach (var (name, value) in values)
                key.SetValue(name, value, value is int
                    ? Microsoft.Win32.RegistryValueKind.DWord
                    : Microsoft.Win32.RegistryValueKind.String);
        }

        /// <summary>
        /// Passing false means a key that is already absent does not throw.
        /// </summary>
        public void Delete() => Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(SubKey, false);
    }
}
