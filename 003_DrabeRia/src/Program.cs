/*
 * Installs the program from a zip that is embedded in this executable, and also handles updates
 * and uninstalling. `Main` chooses the mode from the arguments. In an update run it places a wait
 * marker, polls `AppsRunning` until the apps close, and waits for locked files to clear. It then
 * calls `SetupCore.Install` and turns each outcome into a message box and an exit code. Only
 * installs into the fixed root get a shortcut, autostart and an apps entry, and the folder's
 * `EvbeVia.exe` is started again at the end. `FileLockers` asks Restart Manager which processes
 * hold a file, and `Main` clears the wait-marker path in its `finally` block so the marker is
 * never left behind.
 */
global using System;
global using System.IO;
global using System.Diagnostics;
global using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;
using System.Threading;

namespace DrabeRia;

// Windows のファイルを掴んでいるプロセスの名前を Restart Manager（rstrtmgr.dll）で取る。
public static class FileLockers
{
    /// <summary>
    /// `RmGetList` returns this code when the buffer it was given is too small, so the first call
    /// passes no buffer just to learn how many entries it needs.
    /// </summary>
    const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// Every session opened with `RmStartSession` must be closed with `RmEndSession`, which `Who`
    /// does in a `finally` block.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
    [DllImport("rstrtmgr.dll")]
    static extern int RmEndSession(uint pSessionHandle);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, IntPtr rgApplications, uint nServices, string[]? rgsServiceNames);
    [DllImport("rstrtmgr.dll")]
    static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In][Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    /// <summary>
    /// The field order and sizes must match the native structure exactly, or the array returned by
    /// `RmGetList` will be read at the wrong offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;
        /// <summary>
        /// The two name fields are fixed inline character buffers of 256 and 64 characters, not
        /// pointers.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string strServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TSSessionId;
        [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
    }

    /// <summary>Windows のパスを掴んでいるプロセスの名前（重複なし・最大 5）。Windows 以外では常に空。</summary>
    public static IReadOnlyList<string> Who(string path)
    {
        // Every early exit returns this same list, so callers get an empty list rather than null.
        var names = new List<string>();
        try
        {
            if (!OperatingSystem.IsWindows() || !File.Exists(path)) { return names; }
            // A new GUID in "N" format (32 hex digits) is used as the session key so that separate
            // calls do not share a session, and any non-zero return counts as failure.
            if (RmStartSession(out var handle, 0, Guid.NewGuid().ToString("N")) != 0) { return names; }
            try
            {
                // Exactly one file is registered, so the list only describes holders of `path`.
                if (RmRegisterResources(handle, 1, new[] { path }, 0, IntPtr.Zero, 0, null) != 0) { return names; }
                uint needed = 0, count = 0, reasons = 0;
                // The first call passes a count of 0 and no buffer. If nothing holds the file it
                // returns 0 with `needed` at 0 and the list stays empty. Otherwise it returns
                // `ERROR_MORE_DATA` with the required size.
                if (RmGetList(handle, out needed, ref count, null, ref reasons) == ERROR_MORE_DATA && needed > 0)
                {
                    var info = new RM_PROCESS_INFO[needed];
                    // `count` carries the buffer's capacity in. If another process grabs the file
                    // between the two calls, the second call fails again and no names are added.
                    count = needed;
                    if (RmGetList(handle, out needed, ref count, info, ref reasons) == 0)
                    {
                        // The loop stops at the reported count or at five distinct names. For
                        // example, seven entries where two share a process name give five names
                        // once five distinct ones have been seen.
                        for (var i = 0; i < (int)count && names.Count < 5; i++)
                        {
                            string? nm;
                            try
                            {
                                // The live process name is preferred. If the process has exited or
                                // cannot be opened, the name Restart Manager reported is used
                                // instead.
                                using var proc = Process.GetProcessById(info[i].Process.dwProcessId);
                                nm = proc.ProcessName;
                            }
                            catch { nm = info[i].strAppName; }
                            // `Contains` uses the default case-sensitive comparison, so names that
                            // differ only in case are both kept.
                            if (!string.IsNullOrWhiteSpace(nm) && !names.Contains(nm!)) { names.Add(nm!); }
                        }
                    }
                }
            }
            finally { RmEndSession(handle); }
        }
        catch { }
        // Any exception is swallowed, so the caller may get a partial list but never an exception.
        return names;
    }
}

/// <summary>
/// Entry point for install, update and `/uninstall`. Every outcome is logged to the temp log and
/// shown in a message box, and the process exits with 0 for success and 1 for failure.
/// </summary>
static class Program
{
    /// <summary>
    /// Used as the message box caption and the shortcut description. The log file name is written
    /// out separately.
    /// </summary>
    const string Title = "IXVOFEN";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// The return value is ignored. 0x30 adds the warning icon and 0x40 the information icon, with
    /// the default single OK button.
    /// </summary>
    static void Say(string text, bool warn = false) => MessageBoxW(IntPtr.Zero, text, Title, warn ? 0x30u : 0x40u);

    /// <summary>
    /// The log sits in the current user's temp folder, so a relaunched or elevated copy may write
    /// to a different file.
    /// </summary>
    static string LogPath => Path.Combine(Path.GetTempPath(), "IXVOFEN-setup.log");
    static void Log(string s)
    {
        // Only I/O and access errors are swallowed, so a failing log never stops setup. Any other
        // exception still propagates.
        try { File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}{Environment.NewLine}"); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // IXVOFEN のアプリが動いているか。
    static bool AppsRunning(string rootFull)
    {
        // The decision is made by `SetupCore.CountsAsRunning`, which also receives this session
        // id, so processes in other sessions can be judged differently.
        var mySession = Process.GetCurrentProcess().SessionId;
        var 入れ替え先の実行ファイルの集まり = SetupCore.ProgramsRoot;
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                // The installer itself is skipped so it never counts as a running app.
                if (proc.Id == Environment.ProcessId) { continue; }
                string? path = null;
                // Reading `MainModule` throws for processes of other users or with higher rights.
                // The path is then null and the check falls back to name and session.
                try { path = proc.MainModule?.FileName; }
                catch (System.ComponentModel.Win32Exception) { path = null; }
                // Stops at the first match, and each process is disposed in `finally` even on
                // early return.
                if (SetupCore.CountsAsRunning(proc.ProcessName, path, proc.SessionId, mySession, rootFull, 入れ替え先の実行ファイルの集まり)) { return true; }
            }
            catch (InvalidOperationException) { /* すでに終わっていた */ }
            finally { proc.Dispose(); }
        }
        return false;
    }

    /// <summary>
    /// COM objects such as `WScript.Shell` in `MakeShortcut` are created from this thread, so it
    /// runs as a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Null means there is no marker to remove. The local function below clears it after taking
        // it, so the `finally` block never takes it twice.
        string? 待ちの印の場所 = null;
        string 開き直す場所 = SetupCore.DefaultRoot;
        // Takes the marker before starting `EvbeVia.exe` again and returns whether the start
        // succeeded.
        bool 印を外して開き直す() { if (待ちの印の場所 != null) { SetupCore.TakeWaitMarker(待ちの印の場所); 待ちの印の場所 = null; Log("update: wait marker taken"); } return Reopen(開き直す場所); }
        try
        {
            // /uninstall：入れたものを外す。
            if (args.Any(a => string.Equals(a, "/uninstall", StringComparison.OrdinalIgnoreCase)))
            { return Uninstall(args); }

            // Null when no update root was given, in which case the default root is used.
            var updateRootArg = SetupCore.UpdateRoot(args);
            var root = updateRootArg ?? SetupCore.DefaultRoot;
            開き直す場所 = root;
            Log($"start root={root} given={updateRootArg != null}");
            // Checked before anything is changed, so a failing check exits with 1 and leaves the
            // folder untouched.
            if (!SetupCore.UpdateRootUsable(updateRootArg))
            {
                Log("update: no broker at given root → not installing");
                Say("この場所に IXVOFEN が見つからないので、新しい版を入れられませんでした。IXVOFEN.zip を入れ直してください。", true);
                return 1;
            }
            var installing = Assembly.GetExecutingAssembly();
            // The payload is a manifest resource named payload.zip, and the stream is disposed
            // when `Main` returns.
            using var payload = installing.GetManifestResourceStream("payload.zip");
            if (payload == null) { Log("no payload"); Say("入れる中身が見つかりません。ダウンロードし直してください。", true); return 1; }

            // 更新（/update）の時だけ、アプリが閉じるのを待つ。
            var doWait = SetupCore.IsUpdateRun(args);
            // The marker is placed on the full path, and setup continues even if placing it fails.
            if (doWait) { 待ちの印の場所 = Path.GetFullPath(root); Log(SetupCore.PutWaitMarker(待ちの印の場所) ? "update: wait marker put" : "update: wait marker NOT put (AI mail may keep running; will wait and fall back)"); }
            // Only update runs wait, polling once a second for up to 60 seconds. The `&&` operator
            // means non-update runs never call `AppsRunning` here.
            if (doWait && !SetupCore.WaitUntil(() => !AppsRunning(Path.GetFullPath(root)), TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(1)))
            {
                // 60 秒で閉じなかった：印を外して、前の版で開き直して知らせる。
                Log("update: apps still running → reopen previous");
                // The result is ignored because the warning below is shown either way.
                印を外して開き直す();
                Say("プロジェクト管理か PC 診断が開いていたので、新しい版を入れられませんでした。前の版で開き直しました。作業を保存し、プロジェクト管理と PC 診断を閉じてから、IXVOFEN の［今すぐ新しくする］を押してください。", true);
                return 1;
            }
            // 掴まれているファイルが残る時は、別の利用者が開いているとみて入れない。
            if (!SetupCore.WaitUntil(() => SetupCore.LockedFile(Path.GetFullPath(root)) == null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1)))
            {
                // Checked again after the 5-second wait runs out. If the lock cleared in between,
                // `others` is null and setup continues to install.
                var others = SetupCore.LockedFile(Path.GetFullPath(root));
                if (others != null)
                {
                    Log("in use by others: " + others + " → not installing");
                    // Only update runs have a marker and an app to start again.
                    if (doWait) { 印を外して開き直す(); }
                    Say("このパソコンの別の Windows の利用者が、IXVOFEN を開いているようです。その人に IXVOFEN を閉じるかサインアウトしてもらってから、もう一度お試しください（何も替えていません）。", true);
                    return 1;
                }
            }
            // The cast picks the delegate type for the method group so `Install` can recheck
            // running apps itself.
            var outcome = SetupCore.Install(payload, root, DateTime.Now, (Func<string, bool>)AppsRunning);
            Log($"result={outcome.Outcome} version={outcome.Version} files={outcome.Files} kept={outcome.KeptAt} {outcome.Detail}");
            // Any outcome not listed here falls through to the success path below.
            switch (outcome.Outcome)
            {
                case SetupCore.Outcome.AppsRunning:
                    Say("IXVOFEN のアプリ（IXVOFEN・プロジェクト管理・PC 診断）が開いています。全部閉じてから、もう一度お試しください。", true);
                    return 1;
                case SetupCore.Outcome.EmptyPayload:
                    Say("入れる中身が見つかりません。ダウンロードし直してください。", true);
                    return 1;
                case SetupCore.Outcome.NoWrite:
                    Say("NWSAIを入れられませんでした。当社にご連絡ください。（support@vendor.example）", true);
                    return 1;
                case SetupCore.Outcome.RolledBack:
                    Say(doWait ? "入れられませんでした。前の版のまま使えます。もう一度［今すぐ新しくする］を押してください。続く場合は、当社にご連絡ください。（support@vendor.example）" : "入れられませんでした。前の版のまま使えます。少し待ってから、もう一度インストーラーを開いてください。続く場合は、当社にご連絡ください。（support@vendor.example）", true);
                    return 1;
                case SetupCore.Outcome.Failed:
                    Say("NWSAIを入れられませんでした。当社にご連絡ください。（support@vendor.example）", true);
                    return 1;
            }

            // 入った。決まった場所に入れた時だけショートカットを置く。
            var installed = SetupCore.ShouldMakeShortcut(updateRootArg);
            // `installed` is the result of `ShouldMakeShortcut`, and it also gates autostart and
            // the apps entry below.
            if (installed)
            {
                MakeShortcut(root);
            }
            else
            {
                Log("shortcut: skipped (update root is not C:\\IXVOFEN)");
            }

            // Windows から自動で始める設定と、設定画面（アプリと機能）の項目も同じ時だけ置く。
            var autoStartOutcome = WindowsStartup.Outcome.Skipped;
            if (installed)
            {
                // The stores are built from `Environment.GetEnvironmentVariable`, so their
                // locations follow the current user's environment.
                autoStartOutcome = WindowsStartup.Register(WindowsStartup.StoreFor(Environment.GetEnvironmentVariable), root);
                Log("startup: " + autoStartOutcome);
                var uninstallerReady =
                    WindowsAppsEntry.PlaceUninstaller(Environment.ProcessPath, root);
                // The `&&` operator means the apps entry is only registered when the uninstaller
                // was placed. A null version is registered as an empty string.
                var appsEntryDone = uninstallerReady &&
                    WindowsAppsEntry.Register(WindowsAppsEntry.StoreFor(Environment.GetEnvironmentVariable),
                        root, outcome.Version ?? "");
                Log($"apps entry: uninstaller={uninstallerReady} registered={appsEntryDone}");
            }
            else
            {
                Log("startup: skipped (update root is not C:\\IXVOFEN)");
            }

            // After an update, a failed restart is reported with the information icon. A
            // non-update install warns instead when autostart failed.
            if (doWait)
            {
                // [今すぐ新しくする] からの更新。印を外して開き直す。
                if (!印を外して開き直す())
                {
                    Say(WindowsStartup.DoneTextFor(autoStartOutcome, "IXVOFEN を入れましたが、自動で開けませんでした。デスクトップの「IXVOFEN」を開いてください。"), false);
                }
                else if (autoStartOutcome == WindowsStartup.Outcome.Failed)
                {
                    Say("Windows を起こした時に AIメールを自動で始める設定ができませんでした。AIメールを使う時は、デスクトップの「IXVOFEN」から開いてください。続く場合は、当社にご連絡ください。（support@vendor.example）", true);
                }
                // Still exits with 0 when the restart failed, because the files themselves were
                // installed.
                return 0;
            }
            if (!印を外して開き直す())
            {
                Say(WindowsStartup.DoneTextFor(autoStartOutcome, "IXVOFEN を入れましたが、自動で開けませんでした。デスクトップの「IXVOFEN」を開いてください。"), autoStartOutcome == WindowsStartup.Outcome.Failed);
            }
            else if (autoStartOutcome == WindowsStartup.Outcome.Failed)
            {
                Say("Windows を起こした時に AIメールを自動で始める設定ができませんでした。AIメールを使う時は、デスクトップの「IXVOFEN」から開いてください。続く場合は、当社にご連絡ください。（support@vendor.example）", true);
            }
            return 0;
        }
        catch (UnauthorizedAccessException e)
        { Log("no write: " + e.GetType().Name); Say("NWSAIを入れられませんでした。当社にご連絡ください。（support@vendor.example）", true); return 1; }
        catch (Exception e)
        { Log("error: " + e); Say("NWSAIを入れられませんでした。当社にご連絡ください。（support@vendor.example）", true); return 1; }
        finally
        {
            // 印が取り残されないように。
            if (待ちの印の場所 != null) { SetupCore.TakeWaitMarker(待ちの印の場所); Log("update: wait marker taken"); }
        }
    }

    // <c>/uninstall</c>：入れたものを外す。置き場の中から走った時は、一時フォルダに写した自分を走らせ直す。
    static int Uninstall(string[] args)
    {
        // Always uses the default root, whatever arguments were given.
        var root = SetupCore.DefaultRoot;
        var exe = Environment.ProcessPath;
        var relaunched = args.Any(a => string.Equals(a, "/relaunched", StringComparison.OrdinalIgnoreCase));
        Log($"uninstall start root={root} relaunched={relaunched}");
        // A copy running from inside the root would hold its own file open. It copies itself to
        // temp, starts that copy with `/relaunched` and its own process id, and exits so the copy
        // can remove the folder.
        if (!relaunched && WindowsAppsEntry.RunsFromInside(exe, root))
        {
            try
            {
                // The folder is named to the second, so two runs in the same second reuse it and
                // the copy is overwritten.
                var staging = Path.Combine(Path.GetTempPath(), "IXVOFEN-uninstall", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                Directory.CreateDirectory(staging);
                var copy = Path.Combine(staging, "ixvofen-uninstall.exe");
                File.Copy(exe!, copy, overwrite: true);
                var psi = new ProcessStartInfo
                {
                    FileName = copy,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(copy)!,
                    ArgumentList = { "/uninstall", "/relaunched", "/parent", Environment.ProcessId.ToString() },
                };
                // A null result from `Process.Start` is turned into an `IOException` so the
                // handler below reports it.
                if (Process.Start(psi) == null) { throw new IOException("helper"); }
                Log("uninstall: relaunched from temp");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
            {
                Log("uninstall helper failed: " + e.GetType().Name);
                Say("外せませんでした。IXVOFEN のアプリを全部閉じてから、もう一度お試しください。続く場合は、当社にご連絡ください。（support@vendor.example）", true);
                return 1;
            }
            return 0;
        }
        // The copy moves its working directory into its own temp folder so it does not keep the
        // root in use.
        if (relaunched && exe != null)
        {
            var dir = Path.GetDirectoryName(exe);
            if (dir != null) { try { Environment.CurrentDirectory = dir; } catch (IOException) { } }
        }
        // The parent's process id is read from the argument after `/parent`, and a missing or
        // non-numeric value skips the wait.
        var p = Array.FindIndex(args, a => string.Equals(a, "/parent", StringComparison.OrdinalIgnoreCase));
        if (p >= 0 && p + 1 < args.Length && int.TryParse(args[p + 1], out var parentPid))
        {
            // Waits up to 30 seconds. `GetProcessById` throws `ArgumentException` when the parent
            // has already exited.
            try { using var parent = Process.GetProcessById(parentPid); parent.WaitForExit(30000); }
            catch (ArgumentException) { /* すでに終わっていた */ }
            catch (InvalidOperationException) { /* すでに終わっていた */ }
            // A short pause after the parent exits, before files are removed.
            Thread.Sleep(500);
        }
        var (outcome, kept, left) = WindowsAppsEntry.Uninstall(root, DateTime.Now,
            (Func<string, bool>)AppsRunning, WindowsAppsEntry.StoreFor(Environment.GetEnvironmentVariable),
            WindowsStartup.StoreFor(Environment.GetEnvironmentVariable), SetupCore.DesktopFolder(), null, null);
        Log($"uninstall result={outcome} kept={kept} left={string.Join(",", left)}");
        // Any outcome not named here, including failures, gets the general message and exit code
        // 1.
        switch (outcome)
        {
            case WindowsAppsEntry.UninstallOutcome.Removed:
                Say("IXVOFEN・AIメール・PC診断を外しました。会社のデータは残っています。入れ直す時は、もう一度 ixvofen-setup.exe を開いてください。", false);
                return 0;
            case WindowsAppsEntry.UninstallOutcome.PartlyRemoved:
                Say(WindowsAppsEntry.PartlyRemovedTextFor(left), true);
                return 1;
            case WindowsAppsEntry.UninstallOutcome.NotInstalled:
                Say("IXVOFEN は、このパソコンには入っていません。", false);
                return 0;
            case WindowsAppsEntry.UninstallOutcome.AppsRunning:
                Say("IXVOFEN・AIメール・プロジェクト管理・PC 診断が開いています。全部閉じてから、もう一度お試しください（何も替えていません）。", true);
                return 1;
            default:
                Say("外せませんでした。IXVOFEN のアプリを全部閉じてから、もう一度お試しください。続く場合は、当社にご連絡ください。（support@vendor.example）", true);
                return 1;
        }
    }

    // 置き場の EvbeVia.exe を起こす。起こせた時だけ true。
    static bool Reopen(string root)
    {
        try
        {
            // `EvbeVia.exe` is the program started again, and the working directory is set to the
            // root.
            var broker = Path.Combine(root, "EvbeVia.exe");
            if (!File.Exists(broker)) { Log("reopen: no broker"); return false; }
            // The process returned by `Process.Start` is not checked, so success means only that
            // no exception was thrown.
            Process.Start(new ProcessStartInfo(broker) { UseShellExecute = false, WorkingDirectory = root });
            Log("reopened");
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            Log("reopen failed " + e.GetType().Name);
            return false;
        }
    }

    // デスクトップに IXVOFEN のショートカットを置く。
    static void MakeShortcut(string root)
    {
        try
        {
            var lnk = Path.Combine(SetupCore.DesktopFolder(), "IXVOFEN.lnk");
            // `WScript.Shell` is resolved by ProgID at runtime and used through `dynamic`, so a
            // missing member shows up as a `RuntimeBinderException`.
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) { Log("shortcut: WScript.Shell が無い"); return; }
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(lnk);
            shortcut.TargetPath = Path.Combine(root, "NWSAI起動.cmd");
            shortcut.WorkingDirectory = root;
            // The ",0" suffix picks the first icon in the file.
            shortcut.IconLocation = Path.Combine(root, "IXVOFEN.ico") + ",0";
            // With a window style of 7 the target starts minimized.
            shortcut.WindowStyle = 7;
            shortcut.Description = Title;
            shortcut.Save();
            Log("shortcut ok " + lnk);
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // A failed shortcut is only logged and does not change the result of the install.
            Log("shortcut failed: " + e.GetType().Name);
        }
    }
}
