/*
 * Acts as the WPF application object: OnStartup sorts the command line into proof, diagnostic and
 * screenshot runs that end with an exit code, applies a per-user single-instance mutex and a
 * release-gate check, then signs in, shows the menu and opens the main window. SignIn resolves the
 * handed-off common login, pins the company data folder, and fills static composition points that
 * other screens read later. For a common login it also starts a two-second authorization poll that
 * disables windows while the check cannot be read and shuts down when access is denied. A
 * lifecycle journal, opened after sign-in, writes one JSON line per window, HWND and dispatcher
 * event into the session folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using ProgressBoard.Application;
using ProgressBoard.Application.Folder;
using ProgressBoard.Application.Tasks;
using ProgressBoard.Application.Ai;
using ProgressBoard.Application.Options;
using ProgressBoard.Application.Release;
using ProgressBoard.Application.Shell;
using ProgressBoard.Application.SyntheticNws;
using ProgressBoard.Application.Mobile;
using ProgressBoard.Core.Session;
using ProgressBoard.ViewModels.Tasks;
using ProgressBoard.Infrastructure.Auth;
using ProgressBoard.Application.Kaishitsu;
using ProgressBoard.Controls;

namespace ProgressBoard;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Starts as an allowed decision and is replaced in OnStartup by the validated gate; the broker
    /// AI chat sender reads it through a closure, so it sees the replaced value.
    /// </summary>
    internal static ReleaseGateDecision CurrentReleaseGate { get; private set; } =
        new(true, "RELEASE_GATE_NOT_REQUIRED", null, "NORMAL");

    /// <summary>
    /// Curried factory: project and data folder first, then the task. Until a
    /// ConfigureTaskInteractionComposition overload replaces it, every task gets a disabled view
    /// model with a fixed notice.
    /// </summary>
    public static Func<ProjectData, string, Func<TaskData, TaskThreePaneViewModel>> TaskInteractionWindowFactoryProvider { get; private set; } =
        (_, _) => _ => TaskThreePaneViewModel.Disabled("正式な利用者確認ができないため、タスク連携は現在利用できません。");

    /// <summary>
    /// Null means the journal is off; WriteLifecycle returns at once in that state.
    /// </summary>
    string? lifecycleJournalPath;
    StreamWriter? lifecycleJournalWriter;
    /// <summary>
    /// Serialises writes, because AppDomain and ProcessExit handlers can run off the UI thread.
    /// </summary>
    readonly object lifecycleJournalLock = new();
    /// <summary>
    /// Captured when the journal is prepared, so each line can compare the observing thread with
    /// the UI thread.
    /// </summary>
    int uiManagedThreadId;
    uint uiNativeThreadId;
    /// <summary>
    /// Strong references to each observed source and its hook, so the hook delegates stay alive
    /// while WPF holds window hooks only weakly.
    /// </summary>
    readonly List<System.Windows.Interop.HwndSource> observedHwndSources = [];
    readonly List<System.Windows.Interop.HwndSourceHook> observedHwndHooks = [];

    /// <summary>
    /// Does nothing for a null or blank root. The file name combines millisecond time, process id
    /// and a new GUID, and FileMode.CreateNew throws rather than overwrite if a name ever repeats.
    /// AutoFlush pushes each line to disk at once, so the last events survive a crash.
    /// </summary>
    void PrepareLifecycleJournal(string? dataRoot)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        try
        {
            string directory = Path.Combine(dataRoot.Trim(), "_diagnostic");
            Directory.CreateDirectory(directory);
            lifecycleJournalPath = Path.Combine(directory,
                $"lifecycle-{DateTime.Now:yyyyMMdd-HHmmssfff}-{Environment.ProcessId}-{Guid.NewGuid():N}.jsonl");
            lifecycleJournalWriter = new StreamWriter(new FileStream(lifecycleJournalPath,
                FileMode.CreateNew, FileAccess.Write,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            { AutoFlush = true };
            // Must run on the UI thread, because this thread's managed and native ids are recorded
            // as the UI thread's ids.
            uiManagedThreadId = Environment.CurrentManagedThreadId;
            uiNativeThreadId = GetCurrentThreadId();
            // Writes the Exit line and then disposes the writer. Events that fire later, such as
            // ProcessExit, still reach WriteLifecycle, whose own catch absorbs the write on the
            // closed writer.
            Exit += (_, _) =>
            {
                WriteLifecycle("App.Exit");
                try { lifecycleJournalWriter?.Dispose(); } catch (Exception) { }
            };
            Dispatcher.ShutdownStarted += (_, _) => WriteLifecycle("Dispatcher.ShutdownStarted");
            Dispatcher.ShutdownFinished += (_, _) => WriteLifecycle("Dispatcher.ShutdownFinished");
            DispatcherUnhandledException += (_, e) => WriteLifecycle("DispatcherUnhandledException", exceptionType: e.Exception.GetType());
            // ExceptionObject is an object and may be null, so its type is taken with a
            // null-conditional.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                WriteLifecycle("AppDomain.UnhandledException", exceptionType: e.ExceptionObject?.GetType());
            AppDomain.CurrentDomain.ProcessExit += (_, _) => WriteLifecycle("AppDomain.ProcessExit");
        }
        catch (Exception)
        {
            /* 起動手順の疎通を優先するため、診断用ログだけを停止する。 */
            lifecycleJournalPath = null;
        }
    }

    /// <summary>
    /// Only subscribes; the HWND hook waits for SourceInitialized, because the window has no native
    /// handle before that.
    /// </summary>
    void ObserveLifecycle(Window window)
    {
        window.SourceInitialized += (_, _) =>
        {
            WriteLifecycle("SourceInitialized", window);
            ObserveHwnd(window);
        };
        window.Loaded += (_, _) => WriteLifecycle("Loaded", window);
        window.IsVisibleChanged += (_, _) => WriteLifecycle("IsVisibleChanged", window);
        window.StateChanged += (_, _) => WriteLifecycle("StateChanged", window);
        // The cancel flag shows what earlier Closing handlers decided when this handler runs.
        window.Closing += (_, e) => WriteLifecycle("Closing(cancel=" + e.Cancel.ToString().ToLowerInvariant() + ")", window);
        window.Closed += (_, _) => WriteLifecycle("Closed", window);
    }

    /// <summary>
    /// Returns quietly when the window has no HwndSource. The handle is copied while the source is
    /// alive, because the Disposed line is written after the handle is gone.
    /// </summary>
    void ObserveHwnd(Window window)
    {
        try
        {
            if (PresentationSource.FromVisual(window) is not System.Windows.Interop.HwndSource source) return;
            long originalHandle = source.Handle.ToInt64();
            source.Disposed += (_, _) => WriteLifecycle("HwndSource.Disposed", window, handleOverride: originalHandle);
            var hook = new System.Windows.Interop.HwndSourceHook((IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // Only the four listed window messages map to an event name; every other message
                // gives null and is not logged.
                string? type = message switch
                {
                    0x0018 => "HWND.WM_SHOWWINDOW",
                    0x0047 => "HWND.WM_WINDOWPOSCHANGED",
                    0x0002 => "HWND.WM_DESTROY",
                    0x0082 => "HWND.WM_NCDESTROY",
                    _ => null,
                };
                if (type is not null) WriteLifecycle(type, window, handleOverride: hwnd.ToInt64());
                // Returns zero and leaves handled untouched, so WPF and later hooks still process
                // every message.
                return IntPtr.Zero;
            });
            observedHwndSources.Add(source);
            observedHwndHooks.Add(hook);
            source.AddHook(hook);
        }
        catch (Exception)
        {
            /* WndProcの観測はWPF本流へ副作用を与えず、読取不能なHWNDだけを省く。 */
        }
    }

    /// <summary>
    /// Native thread id of the caller; used only for the journal's uiNativeThread field.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Called with -1 (attach to the parent process) so that Console output from this GUI process
    /// reaches the terminal that started it.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>
    /// Handle comes from handleOverride first, else the window's interop handle (0 before
    /// SourceInitialized), else 0 without a window. The anonymous object's member names become the
    /// JSON keys, giving lines such as {"at":…,"eventName":"Loaded","handle":…,"windows":1,…}.
    /// </summary>
    void WriteLifecycle(string eventName, Window? window = null, Type? exceptionType = null,
        long? handleOverride = null)
    {
        if (lifecycleJournalPath is null) return;
        try
        {
            long handle = handleOverride ?? (window is null ? 0 :
                new System.Windows.Interop.WindowInteropHelper(window).Handle.ToInt64());
            string line = System.Text.Json.JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.Now.ToString("o"),
                pid = Environment.ProcessId,
                eventName,
                state = window?.WindowState.ToString() ?? "",
                visibility = window?.Visibility.ToString() ?? "",
                handle,
                windows = Windows.Count,
                observedThread = Environment.CurrentManagedThreadId,
                uiThread = uiManagedThreadId,
                uiNativeThread = uiNativeThreadId,
                exception = exceptionType?.FullName ?? "",
            });
            // The writer may be null after a failed setup; the null-conditional then skips the
            // write.
            lock (lifecycleJournalLock) lifecycleJournalWriter?.WriteLine(line);
        }
        catch (Exception)
        {
            /* 診断記録の書込失敗は本流の遷移を副作用なく継続する。 */
        }
    }

    /// <summary>
    /// Set in SignIn from the resolved common login; stays null when sign-in stops early.
    /// </summary>
    public static LandeRia.Storage.StoredUser? User { get; private set; }

    /// <summary>
    /// Returns null when there is no central session, the server URL is blank, or the session is
    /// unusable at the current UTC time. Otherwise it builds one port for all screens and returns a
    /// function that makes a per-screen identity; a blank screen id falls back to a generic screen
    /// label.
    /// </summary>
    internal static Func<string, (JalvoVo.ReleaseImproveIdentity Identity, JalvoVo.IReleaseImprovePort Port)?>? QuestionSenderFor(
        LandeRia.Wpf.CentralSessionContext? central, string serverUrl)
    {
        if (central is null || string.IsNullOrWhiteSpace(serverUrl) || !central.IsUsable(DateTimeOffset.UtcNow)) return null;
        string version = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
        var port = new JalvoVo.A00ImprovePort(new JalvoVo.A00ImproveSession(
            serverUrl, central.SessionHandle, central.TenantId, central.UserId, central.DeviceId),
            "プロジェクト管理", version);
        return screen =>
        {
            var identity = new JalvoVo.ReleaseImproveIdentity(
                central.TenantId, central.UserId, "project-management", string.IsNullOrWhiteSpace(screen) ? "画面" : screen);
            return (identity, port);
        };
    }

    /// <summary>
    /// The menu window always maps to SCR-002. Any other window is looked up by its full type name
    /// in ScreenRegistry, and only one distinct match yields an id; zero or two or more give null.
    /// </summary>
    internal static string? ResolveQuestionScreenId(Window window)
    {
        if (window is IxvoFenMenuWindow)
            return "SCR-002";
        string[] candidates = ScreenRegistry.All
            .Where(entry => entry.SurfaceTypes.Contains(window.GetType().FullName ?? "")).Select(entry => entry.ScreenId).Distinct().ToArray();
        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// True only while no common login was resolved.
    /// </summary>
    public static bool LegacyScreensAllowed => BrokerLogin is null;

    /// <summary>
    /// Returns false without any message when legacy screens are allowed. Otherwise it shows the
    /// notice, owned by the given window when one is passed, and returns true so the caller stops
    /// opening the screen.
    /// </summary>
    public static bool RefuseLegacyScreen(Window? owner)
    {
        if (LegacyScreensAllowed) return false;
        if (owner is not null)
            MessageBox.Show(owner, "この項目は古い形式のため、ここからは開けません。プロジェクトの L・M・S の画面から開いてください。", "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show("この項目は古い形式のため、ここからは開けません。プロジェクトの L・M・S の画面から開いてください。", "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    public static LandeRia.Wpf.ResolvedLogin? BrokerLogin { get; private set; }

    public static SevenConsultationSessionService? SevenConsultation { get; private set; }

    /// <summary>
    /// Passes BrokerLogin as it stands, which may still be null when this runs.
    /// </summary>
    public static void ConfigureTaskInteractionComposition(ActiveSession session, ICommonUserTaskIdentityResolver identities)
    {
        TaskInteractionWindowFactoryProvider =
            new TaskInteractionCompositionRoot(BrokerLogin, session, identities, null, null).CreateTaskWindowFactory;
    }

    /// <summary>
    /// Applies only when the given login is the same object that was resolved at startup, so a
    /// login from elsewhere leaves the current factory in place.
    /// </summary>
    public static void ConfigureTaskInteractionComposition(LandeRia.Wpf.ResolvedLogin session, IProjectTaskIdentityResolver identities)
    {
        /* 起動時に決まった共通ログインと別のものからは組み立てない。 */
        if (BrokerLogin is null || !ReferenceEquals(BrokerLogin, session)) return;
        TaskInteractionWindowFactoryProvider =
            TaskInteractionCompositionRoot.FromBroker(session, identities, null).CreateTaskWindowFactory;
    }

    /// <summary>
    /// Reads TaskInteractionWindowFactoryProvider at call time, so windows made before composition
    /// is configured receive the disabled view model.
    /// </summary>
    public static TaskWindow CreateTaskWindow(ProjectData project, string stepId, ProgressStepSettings steps, string dataFolder,
        string openTaskId = "", Func<Task<bool>>? persistAsync = null)
        => new TaskWindow(project, stepId, steps, dataFolder, openTaskId, persistAsync,
            TaskInteractionWindowFactoryProvider(project, dataFolder), null);

    /// <summary>
    /// Result depends on hasBrokerLogin alone: true exactly when no common login was resolved.
    /// </summary>
    public static bool MustComeFromCommonLogin(bool hasBrokerLogin, bool isDeveloperPc)
        => !hasBrokerLogin;

    public const string MustComeFromCommonLoginMessage = "このアプリは共通ログインから開きます。デスクトップの「IXVOFEN」から開き直してください。";

    /// <summary>
    /// True only for a common login, on a machine without a developer folder, with a blank folder;
    /// e.g. (true, "", false) waits, while (true, "", true) and (false, "", false) do not.
    /// </summary>
    public static bool MustWaitForCompanyFolder(bool hasBrokerLogin, string? companyFolder, bool isDeveloperPc)
        => hasBrokerLogin && !isDeveloperPc && string.IsNullOrWhiteSpace(companyFolder);

    /// <summary>
    /// Administrators are told how to set and save the location; other users are told to wait for
    /// an administrator.
    /// </summary>
    public static string CompanyFolderNotSetMessage(bool isAdministrator)
        => isAdministrator
            ? "IXVOFEN のデータを保管する場所が、まだ決まっていません。\n共通ログインの「IXVOFEN 設定」で場所を決めて［保存］し、共通ログインに入り直してから開いてください。"
            : "IXVOFEN のデータを保管する場所が、まだ決まっていないため使えません。\n管理者が置き場を準備するまでお待ちください。管理者に連絡してください。";

    internal static bool IsTestOnlyPreview { get; private set; }

    /// <summary>
    /// &amp;&amp; binds before ||, so this is true when the first argument is a proof, screenshot
    /// or chain switch, or when the diagnose or gate-validate switch appears anywhere. An empty
    /// array gives false.
    /// </summary>
    internal static bool IsSingleInstanceGuardBypassed(string[] args)
        => args.Length > 0 && args[0] is "--画面"
            or "--kaishitsu-runtime-proof"
            or "--synthetic-nws-chain"
            or "--pm-v6-restart-proof" or "--pm-v6-restart-readback"
            or "--pm-gui-action-proof"
           || args.Contains("--diagnose-preview-gate", StringComparer.Ordinal)
           || args.Contains("--release-gate-validate", StringComparer.Ordinal);

    /// <summary>
    /// The Local\ prefix scopes the mutex to the logon session. Adding the user SID and the first
    /// 12 hex characters of a SHA-256 of the lowercased base directory lets separate install
    /// folders run side by side, while the same folder in a different letter case shares one name.
    /// </summary>
    internal static string SingleInstanceMutexName(string userSid, string baseDirectory)
        => @"Local\IXVOFEN_A03_ProgressBoard_" + userSid + "_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(baseDirectory.ToLowerInvariant())))[..12];

    /// <summary>
    /// Kept in a static field so the mutex stays referenced and owned for the life of the process.
    /// </summary>
    static System.Threading.Mutex? singleInstance;

    /// <summary>
    /// Falls back to the user name when the SID is missing or cannot be read.
    /// </summary>
    static string CurrentUserSid()
    {
        try { return System.Security.Principal.WindowsIdentity.GetCurrent()?.User?.Value ?? Environment.UserName; }
        catch (Exception) { return Environment.UserName; }
    }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
    const int SW_RESTORE = 9;

    /// <summary>既に開いている本画面を前面へ出す（二重起動を黙って捨てない）。</summary>
    static void BringExistingInstanceToFront()
    {
        // Scans processes with this executable's name, skips itself, and acts on the first one
        // that has a main window: it restores that window if minimised, brings it forward and
        // stops. Processes without a main window are passed over.
        try
        {
            var current = Process.GetCurrentProcess();
            foreach (var other in Process.GetProcessesByName(current.ProcessName))
            {
                if (other.Id == current.Id) continue;
                nint handle = other.MainWindowHandle;
                if (handle != nint.Zero)
                {
                    if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
                    SetForegroundWindow(handle);
                    return;
                }
            }
        }
        catch (Exception) { /* 気づけない場合も起動を止めない。 */ }
    }

    /// <summary>
    /// Order matters: the diagnostic refusal and single-instance guard run first, then global
    /// handlers, then proof runs that exit, then the release gate, then window setup, and only then
    /// sign-in and the menu.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        /* 配布版では起動先解析の診断を受け付けない。 */
        if (e.Args.Contains("--diagnose-preview-gate", StringComparer.Ordinal))
        {
            // Rejected before the mutex or any window setup, and the process ends at once.
            AttachConsole(-1);
            Console.Error.WriteLine("PREVIEW_GATE_DIAG_UNSUPPORTED_IN_RELEASE");
            Environment.Exit(74);
            return;
        }

        /* 全体点検（tools）はアプリを起動し、自身を1体させて計測する。単体起動として
           二重起動を弾く処理の対象に含め、起動を「壊れた」と判定させてはならない。 */
        if (!IsSingleInstanceGuardBypassed(e.Args))
        {
            // initiallyOwned is true, so first is false when another process already holds a mutex
            // of this name; that process then takes the place of this one.
            singleInstance = new System.Threading.Mutex(true,
                SingleInstanceMutexName(CurrentUserSid(), AppContext.BaseDirectory),
                out bool first);
            if (!first)
            {
                BringExistingInstanceToFront();
                // Environment.Exit ends the process right away; the return only satisfies the
                // compiler's flow.
                Environment.Exit(0);
                return;
            }
        }

        /* 持ち主のある窓は、表示されたときに前面へ出す。 */
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is Window w && w.Owner is not null)
            {
                try { w.Activate(); w.Topmost = true; w.Topmost = false; w.Focus(); }
                catch (Exception) { /* 前面化に失敗しても、開いた窓は表示されたまま使える。 */ }
            }
        }));

        // Appends the exception to a daily file under local user data, warns the user, and sets
        // Handled so the dispatcher keeps running. Failures while logging or showing the message
        // are swallowed for the same reason.
        DispatcherUnhandledException += (_, ex) =>
        {
            /* 予期せぬ例外でアプリを止めない。止まる原因は隠さず、気づく位置へ記録し
               画面でも案内する。 */
            try
            {
                string dir = Path.Combine(A03LocalUserData.Root(), "IXVOFEN", "A03_エラー");
                Directory.CreateDirectory(dir);
                File.AppendAllText(
                    Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    $"{DateTime.Now:HH:mm:ss} {ex.Exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch (Exception) { /* 記録を書けない場合も、アプリを止めない。 */ }
            // While ReloginWatch.Seen is true, the dialog is skipped and only the log line is
            // written.
            if (!ReloginWatch.Seen)
            {
                try { MessageBox.Show("うまく処理できませんでした。画面は閉じずにそのまま使えます。もう一度お試しください。続く場合は「質問」から知らせてください。", "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Warning); }
                catch (Exception) { /* 案内を出せなくても、表示済みの画面の操作は妨げない。 */ }
            }
            ex.Handled = true;
        };
        /* 企業設定（LMS削除等）は画面を開く前に本文を隠し、編集可能な状態で見えない欠陥を作らない。 */
        CompanyOptions.HideEntriesEverywhere();
        base.OnStartup(e);

        // The list pattern matches exactly three arguments; any other count falls through to the
        // next branches.
        if (e.Args is ["--pm-v6-restart-proof", var restartOutput, var restartSha])
        {
            AttachConsole(-1);
            int exit;
            try { exit = PmV6RestartProofHost.WriteAndRestart(Environment.ProcessPath, restartOutput, restartSha); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); exit = 86; }
            Shutdown(exit);
            Environment.Exit(exit);
            return;
        }
        // Needs exactly seven arguments. Every GUID and the pid are checked with TryParse first,
        // so malformed input skips the branch and the Parse calls inside cannot fail on format.
        if (e.Args is ["--pm-v6-restart-readback", var restartArtifact, var restartBundle, var prior, var session, var generation, var expectedPid]
            && Guid.TryParse(prior, out _) && Guid.TryParse(session, out _)
            && Guid.TryParse(generation, out _) && int.TryParse(expectedPid, out _))
        {
            AttachConsole(-1);
            int exit;
            try { exit = PmV6RestartProofHost.ReadBack(restartArtifact, restartBundle,
                Guid.Parse(prior), Guid.Parse(session), Guid.Parse(generation), int.Parse(expectedPid)); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); exit = 86; }
            Shutdown(exit);
            Environment.Exit(exit);
            return;
        }

        // Accepts one or two arguments; with one, the output path comes from the environment
        // variable. A blank path is turned into an exception, so it ends with the same failure
        // exit code as a failed run.
        if (e.Args is ["--pm-gui-action-proof", _] or ["--pm-gui-action-proof"])
        {
            AttachConsole(-1);
            int exit;
            string? output = e.Args.Length == 2
                ? e.Args[1]
                : Environment.GetEnvironmentVariable("NWS_PM_GUI_ACTION_PROOF_OUTPUT");
            try
            {
                if (string.IsNullOrWhiteSpace(output))
                    throw new InvalidOperationException("GUI_ACTION_PROOF_OUTPUT_MISSING");
                exit = PmGuiActionProofHost.Run(output);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                exit = 91;
            }
            Shutdown(exit);
            Environment.Exit(exit);
            return;
        }

        // With two arguments, the root is the second one and the context defaults to
        // admin-logical; with three, the second is the context and the third is the root. The
        // build id falls back to UNSEALED when the metadata is absent.
        if (e.Args is ["--kaishitsu-runtime-proof", _] or ["--kaishitsu-runtime-proof", _, _])
        {
            AttachConsole(-1);
            string buildId = typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .SingleOrDefault(x => x.Key == "NwsBuildId")?.Value ?? "UNSEALED";
            string argumentRoot = e.Args.Length == 2 ? e.Args[1] : e.Args[2];
            string evidenceContext = e.Args.Length == 2 ? "admin-logical" : e.Args[1];
            try
            {
                var proof = KaishitsuRuntimeProofHost.Run(buildId, argumentRoot, evidenceContext);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { status = "PASS", registryCount = proof.RegistryCount }));
                Shutdown();
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                Shutdown(121);
                Environment.Exit(121);
            }
            return;
        }

        // Every later branch, including the synthetic chain and screenshot runs, has passed this
        // gate; the proof branches above run before it.
        var releaseGate = ReleaseRuntimeGate.ValidateCurrentInstallation(typeof(App).Assembly, AppContext.BaseDirectory, DateTimeOffset.UtcNow);
        if (!releaseGate.Allowed)
        {
            // With the validate switch, a blocked gate is reported as JSON on the console instead
            // of a dialog; both cases shut down with the same code.
            if (e.Args.Contains("--release-gate-validate", StringComparer.Ordinal))
            {
                AttachConsole(-1);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new { status = "BLOCKED", code = releaseGate.Code }));
                Shutdown(78);
                return;
            }
            MessageBox.Show(
                "この配布版の利用確認ができませんでした。データは削除していません。\n" +
                "コード: " + releaseGate.Code + "\n" + "管理者へ再認証または更新を依頼してください。",
                "NWS AI 利用確認", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(78);
            return;
        }
        // A passing gate under the validate switch prints the code and effective expiry, then
        // stops without signing in.
        if (e.Args.Contains("--release-gate-validate", StringComparer.Ordinal))
        {
            AttachConsole(-1);
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
            {
                status = "PASS",
                code = releaseGate.Code,
                expiresAtUtc = releaseGate.EffectiveExpiresAtUtc,
            }));
            Shutdown(0);
            return;
        }
        /* 本流（ログイン成功の後に本画面を開く経路）へ合流する。 */
        CurrentReleaseGate = releaseGate;
        // These global window set-ups run before the synthetic and screenshot branches, so those
        // runs render with the same rules as normal use.
        WindowRule.Initialize();
        ScreenFit.EnableForAllWindows();
        CommonHeaderBar.InitializeForScreens();
        ScreenHelpCorner.InitializeForScreens();
        if (e.Args is ["--synthetic-nws-chain", var syntheticRoot, var syntheticOutput])
        {
            AttachConsole(-1);
            int syntheticExit = SyntheticNwsChainProofHost.Run(syntheticRoot, syntheticOutput);
            Shutdown(syntheticExit);
            return;
        }
        // Explicit shutdown keeps the process alive when the menu dialog closes;
        // EnterProjectManagement later switches to OnMainWindowClose once the main window exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Arguments: screen name, output PNG path and an optional project name; any further
        // arguments are ignored.
        if (e.Args is ["--画面", var shotScreen, var shotOut, ..])
        {
            /* 画面確認用のPNGを出す特別な起動経路でも、表示可能権限のない操作を本番へ出さない。 */
            VisibilityLogic.SignedInUser = "画面確認用";
            AttachConsole(-1);
            int shotExit = RenderToPng(shotScreen, shotOut,
                e.Args.Length >= 4 ? e.Args[3] : null);
            Shutdown(shotExit);
            return;
        }
        WhoAmI.EnvironmentUser();
        // SignIn returns false after it has already shown its own message, so startup only has to
        // shut down.
        if (!SignIn(e.Args)) { Shutdown(); return; }
        // The journal opens only after SignIn, so it uses the company folder chosen there as its
        // root.
        PrepareLifecycleJournal(AltaRo.NwsPaths.SessionRoot);

        bool fromCommonLogin = BrokerLogin is not null;
        bool isUserAdministrator = User?.Role == LandeRia.UserRole.Admin;
        // General users from the common login skip the menu and go straight to the board.
        if (FromCommonLoginAsGeneralUser(fromCommonLogin, isUserAdministrator))
        {
            EnterProjectManagement();          /* 開く画面を聴かず、入口へ1回だけ直行（画面の再生成をしない）。 */
            return;
        }
        var menu = new IxvoFenMenuWindow();
        ObserveLifecycle(menu);
        WireMenu(menu);
        // Read here but acted on only through OpenMasterOnStart, which requires an administrator.
        string? openEnv = Environment.GetEnvironmentVariable("IXVOFEN_A03_OPEN");

        /* 管理者だけが入口の開く先を決められる。通常の利用者へ管理者の入口を触れさせない。 */
        if (OpenMasterOnStart(openEnv, User?.Role == LandeRia.UserRole.Admin))
            menu.Loaded += (_, _) => menu.OpenProjectMaster();

        // ShowDialog blocks until the menu closes; ContinueAfterMenu then acts on the choice
        // recorded on the menu.
        menu.ShowDialog();
        ContinueAfterMenu(menu);
    }

    /// <summary>
    /// メニューの［ヘルプ］［カレンダー］［AI］［AI の使い方の決まり］［ログアウト］と AI 相談・相談室の欄を、それぞれの
    /// 画面へつなぐ。起動時のメニューも、一覧の［メニュー］から開くメニューも、ここを通す。
    /// </summary>
    internal static void WireMenu(IxvoFenMenuWindow menu)
    {
        menu.HelpRequested += (_, _) => ScreenHelp.Open(menu, "SCR-002");
        menu.CalendarRequested += (_, _) =>
        {
            // Data is loaded on each click. Read, access, format and JSON failures show a warning
            // and return; any other exception reaches the dispatcher handler.
            string dataPath = ProgressBoard.MainWindow.FindDataPath();
            BoardData data;
            try { data = new ProgressDataService().Load(dataPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
            {
                MessageBox.Show(menu, "プロジェクト管理のデータを開けませんでした。", "カレンダー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            new CalendarView(data, ProgressStepSettings.Load(Path.GetDirectoryName(dataPath) ?? "."), null, "月表示") { Owner = menu }.ShowDialog();
        };
        menu.AiPolicyRequested += (_, _) => new AiUserPolicyWindow(Path.GetDirectoryName(ProgressBoard.MainWindow.FindDataPath()) ?? ".",
            ProgressBoard.MainWindow.CurrentPerson) { Owner = menu }.ShowDialog();
        // Logging out ends the application, from the start-up menu and from the board's menu alike.
        menu.LogoutRequested += (_, _) => { menu.Close(); Current.Shutdown(); };
        // Opens an empty workspace; AiWorkspaceOpenRequested instead carries the text typed in the
        // menu's chat box.
        menu.AiRequested += (_, _) => OpenScreenAiWorkspace(menu, "SCR-002", "");
        // Waits for the screen AI's reply and shows it in the menu's chat box.
        menu.AiChatSendRequested += async (_, text) => menu.MenuAiChatBox.ShowMessage(await ScreenAiSender.SendAsync("SCR-002", text));
        menu.AiWorkspaceOpenRequested += (_, text) => OpenScreenAiWorkspace(menu, "SCR-002", text);
    }

    /// <summary>
    /// 画面の相談室：プロジェクトに属さない画面から開く AI ワークスペース。送る先はその画面の AI（ScreenAiSender）、
    /// 添える物はデータの横の AIワークスペース/画面ID に置く。
    /// </summary>
    internal static void OpenScreenAiWorkspace(Window owner, string screenId, string? prompt)
    {
        // Attachments live beside the data file in a per-screen folder, so each screen keeps its
        // own set.
        string folder = Path.Combine(Path.GetDirectoryName(ProgressBoard.MainWindow.FindDataPath()) ?? ".", "AIワークスペース", screenId);
        // Placeholder task description for a screen that has no project: the owner's title serves
        // as project and task name, and the current person as owner.
        var task = new ProgressBoard.Views.Ai.AiWorkspaceTaskInfo("画面", owner.Title, owner.Title, ProgressBoard.MainWindow.CurrentPerson, "", 0, "", Array.Empty<string>(), null!, "本人");
        new ProgressBoard.Views.Ai.ProjectAiWorkspaceWindow(new ProjectData { Name = owner.Title }, null, task, prompt, null,
            text => ScreenAiSender.SendAsync(screenId, text), folder).ShowHidingOwner(owner);
    }

    /// <summary>起動指定を書き換えない。master は管理者だけ。</summary>
    internal static bool OpenMasterOnStart(string? openTarget, bool isUserAdministrator)
        => isUserAdministrator && string.Equals(openTarget?.Trim(), "master", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for a common-login user who is not an administrator; that user skips the menu.
    /// </summary>
    internal static bool FromCommonLoginAsGeneralUser(bool fromCommonLogin, bool isUserAdministrator)
        => fromCommonLogin && !isUserAdministrator;

    /// <summary>
    /// A common login is always admitted; otherwise the project-management roster decides from the
    /// user id and role.
    /// </summary>
    internal static bool CanEnterProjectManagement(bool fromCommonLogin, int commonUserId, bool isUserAdministrator,
        string? rosterPath = null)
        => fromCommonLogin || ProjectManagementUsers.CanEnter(commonUserId, isUserAdministrator, rosterPath);

    private void ContinueAfterMenu(IxvoFenMenuWindow menu)
    {
        // Any choice other than project management, including closing the menu, ends the
        // application.
        if (menu.Choice != IxvoFenMenuChoice.ProjectManagement)
        {
            Shutdown();
            return;
        }

        EnterProjectManagement();
    }

    /// <summary>入口から開くべき画面を求めて開く。ログインしていなければ開かない。</summary>
    void EnterProjectManagement()
    {
        // With a common login the roster is not consulted, so only a missing user is refused on
        // that path.
        if (User is null
            || !CanEnterProjectManagement(
                !(BrokerLogin is null),
                User.Id,
                User.Role == LandeRia.UserRole.Admin))
        {
            MessageBox.Show("プロジェクト管理の利用者としてまだ登録されていません。\nユーザー管理者へ登録を依頼してください。",
                "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        if (BrokerLogin is not null)
        {
            // Registers the common-login user; when a member id comes back, that member's
            // placeholder id in the board data is replaced with the real user id.
            if (ProjectManagementUsers.RegisterFromCommonLogin(
                    User.Id, User.UserName, User.DisplayName, User.Role.ToString(), out var memberId) && memberId is not null)
                ReplacePlaceholderMember(memberId.Value, User.Id);
        }

        var mainWindow = new MainWindow();
        ObserveLifecycle(mainWindow);
        // MainWindow is assigned before the shutdown mode is switched, so closing this window is
        // what ends the application.
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
    }

    /// <summary>
    /// 管理者が社員の追加の段階で決めた値を、ログインして出会えた実値へ置き換え、社員の置き場へ保存する。
    /// </summary>
    private static void ReplacePlaceholderMember(int from, int to)
    {
        // Nothing happens when the data file does not exist, and the file is saved only when at
        // least one id was replaced. Any failure is swallowed so startup continues.
        try
        {
            string path = ProgressBoard.MainWindow.FindDataPath();
            if (!File.Exists(path)) return;
            var service = new ProgressDataService();
            BoardData data = service.Load(path);
            if (ProjectMemberIds.Replace(data, from, to) > 0) service.Save(path, data, null, false);
        }
        catch (Exception)
        {
            /* 置き換えに失敗しても、起動は止めない。 */
        }
    }

    /// <summary>
    /// Returns false to stop startup, each time after showing a message. The checks run in order:
    /// login resolved, company folder known, folder reachable, folder not moved, company mark
    /// matching; only then is the folder made the session root.
    /// </summary>
    private bool SignIn(string[] args)
    {
        /* 入口のメニューはログインしていないと開けないため、ここで入る。 */
        AltaRo.NwsPaths.CopyAuthOnce("プロジェクト管理");
        string shared = AltaRo.NwsPaths.AuthFolder;
        BrokerLogin = LandeRia.Wpf.HandoffLoginResolver.Resolve(args, "brilevio.progressboard", shared);
        if (MustComeFromCommonLogin(BrokerLogin is not null, AltaRo.NwsPaths.FindDeveloperFolder() is not null))
        {
            MessageBox.Show(MustComeFromCommonLoginMessage, "プロジェクト管理",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /* 表示は共通ログインで決めた会社のフォルダーへ従わせる。ここが効いていないと、
           ログインした会社と違う保管先の内容が出る。 */
        string? company = BrokerLogin?.CentralSession?.DataFolder;
        // The environment variable counts only for the wait check; only the folder from the common
        // login becomes the session root below.
        string? effectiveCompany = string.IsNullOrWhiteSpace(company)
            ? Environment.GetEnvironmentVariable("NWS_AI_DATA") : company;
        if (MustWaitForCompanyFolder(BrokerLogin is not null, effectiveCompany,
                AltaRo.NwsPaths.FindDeveloperFolder() is not null))
        {
            var admin = BrokerLogin?.User?.Role == LandeRia.UserRole.Admin;
            MessageBox.Show(CompanyFolderNotSetMessage(admin),
                "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (!string.IsNullOrWhiteSpace(company))
        {
            string folder = company.Trim();
            /* 届かないフォルダーで止まらないよう、8秒で見切る。 */
            bool reachable = false;
            try
            {
                // Wait only says whether the background probe finished in time, not what it found,
                // so the folder is checked again after it returns true. A probe that times out
                // keeps running in the background.
                reachable = Task.Run(() => Directory.Exists(folder)).Wait(TimeSpan.FromSeconds(8))
                    && Directory.Exists(folder);
            }
            catch (Exception) { /* 届かないものとして扱う。 */ }
            if (!reachable)
            {
                MessageBox.Show($"会社のフォルダー（{folder}）に届きません。" +
                    "社内のネットワークにつないでから、もう一度開いてください。",
                    "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            /* 保管先が変わっていたら開かない。 */
            if (AltaRo.NwsPaths.MovedTo(folder) is not null)
            {
                MessageBox.Show("会社のデータの置き場が変わりました。\n保存はしていません。" +
                    "共通ログインを閉じて、もう一度ログインしてください。",
                    "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            /* 刻印が会社と合わなければ開かない。 */
            string? mismatch = CompanyMarkGuard.Check(folder, BrokerLogin?.CentralSession?.OrganizationCode);
            if (mismatch is not null)
            {
                MessageBox.Show(mismatch, "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            AltaRo.NwsPaths.SessionRoot = folder;
        }

        // Without a user from the common login, sign-in fails here without any further message.
        User = BrokerLogin?.User;
        if (User is null) return false;

        /* 共通ログインが認可台帳から受け取った権限コードを、入口での可視判定へ渡す。
           受け取れない経路では null を渡す。 */
        ProgressBoard.Views.Project.DailyReportScope.GrantedPermissionCodes =
            BrokerLogin?.GrantedPermissionCodes is { } gp
                ? new HashSet<string>(gp, StringComparer.Ordinal) : null;
        // Deleting and restoring a project copies and purges its daily-report rows in this database.
        ProjectDeletion.DailyReportDatabase = () => ProgressBoard.Views.Project.DailyReportScope.DatabasePath();

        // Null when there is no usable central session or server URL, and question buttons are
        // attached to windows only when a sender exists.
        JalvoVo.ImproveButtons.ReleaseFor = QuestionSenderFor(BrokerLogin?.CentralSession, AltaRo.NwsSettings.ServerUrlFromLauncher());
        JalvoVo.ImproveButtons.ScreenIdFor = ResolveQuestionScreenId;
        if (JalvoVo.ImproveButtons.ReleaseFor is not null)
            JalvoVo.ImproveButtons.AttachToEveryWindow("プロジェクト管理");
        if (BrokerLogin is not null)
        {
            // One auth database and identity resolver are shared by the actor contexts, task
            // composition and AI chat set up below.
            var authDb = new LandeRia.Storage.AuthDatabase(shared, "landeria.db");
            var identityResolver = new SqliteCommonUserTaskIdentityResolver(
                new LandeRia.Storage.SqliteApplicationIdentityMappingStore(authDb), "brilevio.progressboard");
            var brokerLogin = BrokerLogin!;
            ProjectManagementActorReceiptSources.Configure(
                new CommonLoginProjectManagementActorReceiptSource(null));
            NewProjectActorContexts.Configure(ProjectManagementActorReceiptSources.CreateProvider(brokerLogin));
            ProjectExplorerActorContexts.Configure(
                project => new BrokerProjectExplorerActorContextProvider(
                    brokerLogin, identityResolver, project));
            var expenseAuthority = new BrokerExpenseClaimAuthority(brokerLogin);
            ProgressBoard.Application.DailyReports.ExpenseClaimAuthorizations.Current = expenseAuthority;
            ProgressBoard.Application.DailyReports.ExpenseClaimAuthorizations.CurrentSession = expenseAuthority.Session;
            ConfigureTaskInteractionComposition(BrokerLogin, (IProjectTaskIdentityResolver)identityResolver);
            var central = BrokerLogin.CentralSession;
            string? aiServerUrl = AltaRo.NwsSettings.ServerUrlFromLauncher();
            // Uses the server sender when both a central session and a server URL exist; otherwise
            // the broker sender, which loads the project from the shared data file on each lookup
            // and reads CurrentReleaseGate lazily.
            if (central is not null && aiServerUrl is not null)
                ProjectAiChatComposition.Configure(new A00ProjectAiChatSender(
                    aiServerUrl, central.SessionHandle, null));
            else
                ProjectAiChatComposition.Configure(new BrokerProjectAiChatSender(
                    BrokerLogin, identityResolver, null, null,
                    id => new ProgressDataService()
                        .Load(AltaRo.NwsPaths.SharedFile("プロジェクト管理", "data.json"))
                        .Projects.SingleOrDefault(p => p.ProjectId == id),
                    new LandeRia.Storage.SqliteAiAccessPolicyStore(authDb),
                    () => CurrentReleaseGate));
            SevenConsultation = new SevenConsultationSessionService(
                new BrokerSevenConsultationAuthority(BrokerLogin),
                new AiGateSevenConsultationProvider(),
                () => DateTimeOffset.UtcNow);
            /* 読込の一時失敗は即時に閉めず、最後の現役結果を保ちつつ観測を継続する。 */
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            var authorizationWatch = new AuthorizationWatch();
            Window[] blockedWindows = Array.Empty<Window>();
            DateTimeOffset? readFailureSince = null;
            bool readFailureWarned = false, authorizationUiClosing = false;
            // Cancels every input event while the watch reports input as blocked, including events
            // already queued.
            var blockPendingInput = new System.Windows.Input.PreProcessInputEventHandler((_, input) =>
            {
                if (authorizationWatch.InputBlocked) input.Cancel();
            });
            System.Windows.Input.InputManager.Current.PreProcessInput += blockPendingInput;
            // The flag stops a tick that is still awaiting CheckAsync from touching windows after
            // Exit.
            Exit += (_, _) => { authorizationUiClosing = true; authorizationWatch.Stop(); timer.Stop();
                System.Windows.Input.InputManager.Current.PreProcessInput -= blockPendingInput; };
            timer.Tick += async (_, _) =>
            {
                // Skips while a check is in flight or the watch is stopped, so slow reads never
                // overlap.
                if (authorizationWatch.IsChecking || authorizationWatch.IsStopped) return;
                bool? result = await authorizationWatch.CheckAsync(() => BrokerLogin.IsStillAuthorized("brilevio.progressboard"));
                if (authorizationUiClosing) return;
                if (result == true)
                {
                    foreach (Window w in blockedWindows.Where(w => w.IsLoaded))
                        w.SetCurrentValue(UIElement.IsEnabledProperty, true);
                    blockedWindows = Array.Empty<Window>();
                    readFailureSince = null; readFailureWarned = false;
                }
                else if (result is null)
                {
                    // A null result without a recorded read failure changes nothing.
                    if (!authorizationWatch.HasReadFailure) return;
                    /* 記録には読取失敗の種類だけを残す。 */
                    if (readFailureSince is null)
                    {
                        readFailureSince = DateTimeOffset.UtcNow;
                        LogAuthorizationEvent("AUTHORIZATION_READ_FAILED " + authorizationWatch.LastReadErrorType);
                        // Snapshot of the windows enabled right now, so windows that were already
                        // disabled are not switched on during recovery.
                        blockedWindows = Windows.Cast<Window>().Where(w => w.IsEnabled).ToArray();
                        foreach (Window w in blockedWindows) w.SetCurrentValue(UIElement.IsEnabledProperty, false);
                    }
                    else if (!readFailureWarned && DateTimeOffset.UtcNow - readFailureSince.Value >= TimeSpan.FromMinutes(5))
                    {
                        readFailureWarned = true;
                        LogAuthorizationEvent("AUTHORIZATION_READ_FAILED_5MIN " + authorizationWatch.LastReadErrorType);
                        /* 案内表示中は監視を止め、画面は閉じず、案内を閉じたら監視を再開する。 */
                        timer.Stop();
                        System.Windows.Input.InputManager.Current.PreProcessInput -= blockPendingInput;
                        try
                        {
                            MessageBox.Show("共通ログインの利用確認を5分間読み取れません。安全のため操作を一時停止しています。\nネットワークとNASを確認してください。接続が戻れば操作を再開します。\n確認コード: AUTHORIZATION_READ_FAILED", "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch (Exception ex) { LogAuthorizationEvent("AUTHORIZATION_WARNING_FAILED " + ex.GetType().Name); }
                        finally
                        {
                            System.Windows.Input.InputManager.Current.PreProcessInput += blockPendingInput;
                            if (!authorizationWatch.IsStopped) timer.Start();
                        }
                    }
                    return;
                }
                else
                {
                    // Denied: consultation state is cleared and polling stops before the exit
                    // notice.
                    SevenConsultation?.Clear();
                    timer.Stop();
                    /* 終了の案内を出す前に、入力の遮蔽を解き戻す。 */
                    CommonHeaderBar.AppEnding = true;
                    System.Windows.Input.InputManager.Current.PreProcessInput -= blockPendingInput;
                    // Re-enables the snapshot windows so the exit notice and closing windows are
                    // not left in a disabled state.
                    foreach (Window w in blockedWindows.Where(w => w.IsLoaded))
                        w.SetCurrentValue(UIElement.IsEnabledProperty, true);
                    NotifyAuthorizationExit(BrokerLogin);
                    MainWindow?.Close();
                    Shutdown();
                }
            };
            timer.Start();
            // These watches run only with a common login, all using the same server URL and
            // session handle.
            ProgressBoard.Application.UpdateHoldWatch.Start(AltaRo.NwsSettings.ServerUrlFromLauncher(),
                BrokerLogin.CentralSession?.SessionHandle, User.Role == LandeRia.UserRole.Admin);
            ProgressBoard.Application.ReloginWatch.Start(AltaRo.NwsSettings.ServerUrlFromLauncher(),
                BrokerLogin.CentralSession?.SessionHandle);
            ProgressBoard.Application.Options.CompanyOptions.LoadFromServer(
                AltaRo.NwsSettings.ServerUrlFromLauncher(), BrokerLogin.CentralSession?.SessionHandle);
        }
        else
        {
            /* 共通ログイン参加前に残った本人解決の設定は使わない。 */
            NewProjectActorContexts.Clear();
            ProjectManagementActorReceiptSources.Clear();
        }

        /* 記録に残す人には、ログイン時に決まっている本人の呼び名を使う。 */
        string loggedInDisplay = User.DisplayName.Trim();
        VisibilityLogic.SignedInUser = loggedInDisplay is { Length: > 0 } && loggedInDisplay != "名前未設定"
            ? loggedInDisplay : User.UserName;
        ReadMarks.SignedInPersonName = VisibilityLogic.SignedInUser;
        /* 会社をまたいでも変わらない利用者の識別IDを鍵にする。無ければ利用者IDを使う。 */
        ReadMarks.SignedInUserKey = BrokerLogin?.CentralSession?.UserId is { } centralUserId && centralUserId != Guid.Empty
            ? centralUserId.ToString("N")
            : "local" + User.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Permission.SignedInIsAdmin = User.Role == LandeRia.UserRole.Admin;
        AltaRo.Wpf.BrilevioRoleMark.Enable(Permission.SignedInIsAdmin);

        // Prefers the central session handle when it is non-empty, else the token from the last
        // direct login window.
        AiGate.用意するAsync(User.UserName,
            BrokerLogin?.CentralSession?.SessionHandle is { Length: > 0 } handle ? handle : LandeRia.Wpf.BrilevioLoginWindow.LastSessionToken);

        AltaRo.BackupRunReporter.SessionHandle = BrokerLogin?.CentralSession?.SessionHandle;

        // Backup settings sync runs only when RunsOn allows it for this role.
        if (BackupSettingsSync.RunsOn(User.Role == LandeRia.UserRole.Admin))
            BackupSettingsSync.開いたときに写してから見る("プロジェクト管理",
                BrokerLogin?.CentralSession?.SessionHandle, AltaRo.NwsSettings.ServerUrlFromLauncher());

        try
        {
            // Runs last; a failure to start is ignored.
            ProgressBoard.Application.Mobile.A03MobileRuntime.Start(ProgressBoard.MainWindow.FindDataPath());
        }
        catch (Exception) { /* モバイル連携を始められなくても、起動は止めない。 */ }

        return true;
    }

    void NotifyAuthorizationExit(LandeRia.Wpf.ResolvedLogin login)
    {
        // PARENT_CLOSED when the launching process has exited, PARENT_MISSING when it cannot be
        // looked up. While it still runs, the authority is asked again: SESSION_CHECK_CHANGED if
        // it now allows, its reason if it denies, or SESSION_CHECK_ERROR_ plus the exception type
        // if the call fails.
        string code;
        try
        {
            using var parent = Process.GetProcessById(login.ParentPid);
            code = parent.HasExited ? "PARENT_CLOSED" : "SESSION_DENIED";
        }
        catch (Exception)
        {
            code = "PARENT_MISSING";
        }
        if (code == "SESSION_DENIED")
        {
            try
            {
                var authoritative = login.Authority.Reauthorize(new LandeRia.Storage.ReauthorizeRequest(
                    login.Session.Handle, login.Session.UserId, login.Session.Generation, "brilevio.progressboard"));
                code = authoritative.Allowed ? "SESSION_CHECK_CHANGED" : authoritative.Reason;
            }
            catch (Exception ex)
            {
                code = "SESSION_CHECK_ERROR_" + ex.GetType().Name;
            }
        }
        LogAuthorizationEvent("AUTHORIZATION_EXIT " + code);
        string message = "プロジェクト管理を閉じます。共通ログインが閉じたか、ログインの利用確認ができなくなりました。" +
            "\nデスクトップの「IXVOFEN」から開き直してください。入力中の内容は保存されていない場合があります。" +
            "\n確認コード: " + code;
        // Both watches may rewrite the notice before it is shown.
        message = UpdateHoldWatch.ExitMessage(message, code);
        message = ReloginWatch.ExitMessage(message);
        // Shown through UpdateHoldWatch, with a plain message box as fallback; exit continues even
        // if both fail.
        try { UpdateHoldWatch.ShowExitNoticeAndWait(message, "プロジェクト管理"); }
        catch (Exception)
        {
            try { MessageBox.Show(message, "プロジェクト管理", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception) { /* 終了処理は止めない */ }
        }
    }

    /// <summary>
    /// Writes to the same daily error file as the dispatcher handler, one time-stamped line per
    /// event code.
    /// </summary>
    static void LogAuthorizationEvent(string eventCode)
    {
        try
        {
            string dir = Path.Combine(A03LocalUserData.Root(), "IXVOFEN", "A03_エラー");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                $"{DateTime.Now:HH:mm:ss} {eventCode}{Environment.NewLine}");
        }
        catch (Exception) { /* 診断記録の失敗は、固定の終了と案内を変えない。 */ }
    }

    static string? CurrentBuildId()
    {
        string[] values = (Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>() ?? [])
            .Where(attribute => attribute.Key == "NwsBuildId")
            .Select(attribute => attribute.Value)
            .OfType<string>().Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
        return values is [string buildId] ? buildId : null;
    }

    /// <summary>
    /// The full message goes to the console; only a failed log write adds a line on standard error.
    /// </summary>
    static void Report(string outPath, string message)
    {
        Console.WriteLine(message);
        var log = TryReport(outPath, message);
        if (!log.Success) Console.Error.WriteLine("LOG_FAILED: 記録先を確認してください。");
    }

    /// <summary>
    /// Masks the output path case-insensitively before logging: outPath "C:\s\a.png" and message
    /// "SAVED C:\s\a.png (800 x 600)" log "SAVED [保存先] (800 x 600)" into "C:\s\a.png.log.txt". The
    /// optional write delegate is passed on to DiagnosticLog.TryWrite.
    /// </summary>
    public static LogWriteResult TryReport(string outPath, string message,
        Action<string, string, string>? write = null)
    {
        /* 画面に表示した文言と同じものをログにも残し、保存先だけを伏せる。 */
        string logged = message.Replace(outPath, "[保存先]", StringComparison.OrdinalIgnoreCase);
        return DiagnosticLog.TryWrite(outPath + ".log.txt", logged, "画面取得ログ更新前", write);
    }

    /// <summary>
    /// The window is never shown; its content is laid out off-screen at the window size less 16 by
    /// 39, so a 1280 by 800 window gives a 1264 by 761 image. The return value becomes the process
    /// exit code: 0 for saved, 1 for any failure.
    /// </summary>
    int RenderToPng(string screenName, string outPath, string? projectName)
    {
        try
        {
            Window window = CreateWindow(screenName, projectName);
            var content = (FrameworkElement)window.Content;
            var size = new Size(window.Width - 16, window.Height - 39);
            content.Measure(size);
            content.Arrange(new Rect(size));
            content.UpdateLayout();
            int width = (int)size.Width;
            int height = (int)size.Height;

            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // The background is drawn first, or white when the window has none, so transparent
            // areas are not left empty in the PNG.
            var vis = new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext dc = vis.RenderOpen())
            {
                dc.DrawRectangle(window.Background ?? System.Windows.Media.Brushes.White, null,
                                 new Rect(size));
            }
            bmp.Render(vis);
            // Rendered at 96 DPI, so one device-independent unit becomes one pixel.
            bmp.Render(content);

            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using (var fs = File.Create(outPath))
                encoder.Save(fs);

            Report(outPath, $"SAVED {outPath}  ({width} x {height})");
            // The control list is written only after the image is saved, next to it with its own
            // suffix.
            WriteControlIds(content, outPath + ".名札.txt");
            return 0;
        }
        catch (Exception ex)
        {
            Report(outPath, $"FAILED {ex}");
            return 1;
        }
    }

    /// <summary>画面の部品の名札（AutomationId・名前・種類）を、撮った画像の横に1行ずつ書き出す。</summary>
    static void WriteControlIds(FrameworkElement content, string path)
    {
        // Walks the visual tree depth first and keeps only elements that have an automation id or
        // a name, one tab-separated line each; an element with only a name starts its line with a
        // tab.
        var lines = new List<string>();
        void Walk(DependencyObject node)
        {
            if (node is FrameworkElement element)
            {
                string id = System.Windows.Automation.AutomationProperties.GetAutomationId(element);
                if (id.Length > 0 || element.Name.Length > 0)
                    lines.Add(id + "\t" + element.Name + "\t" + element.GetType().Name);
            }
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
                Walk(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
        }
        Walk(content);
        File.WriteAllLines(path, lines);
    }

    static Window TaskPreview(ProjectData project, ProgressStepSettings steps, string folder)
    {
        // Picks the first step id, in task order, that has tasks, else "ui", and opens that step's
        // first task or none.
        string stepId = (project.Tasks ?? new List<TaskData>()).Select(t => t.StepId ?? "")
            .FirstOrDefault(id => project.TasksOf(id).Count > 0) ?? "ui";
        return CreateTaskWindow(project, stepId, steps, folder,
            project.TasksOf(stepId).FirstOrDefault()?.Id ?? "");
    }

    static Window CreateWindow(string screenName, string? projectName)
    {
        // The list screen needs no data file; every other screen loads the board data and step
        // settings first.
        if (screenName == "一覧") return new MainWindow();
        string dataPath = ProgressBoard.MainWindow.FindDataPath();
        string folder = Path.GetDirectoryName(dataPath) ?? ".";
        BoardData data = new ProgressDataService().Load(dataPath);
        var steps = ProgressStepSettings.Load(folder);
        if (screenName == "プロジェクト新規登録")
        {
            // Registration screens need no existing project, so they are built before the project
            // lookup.
            return new ProjectEditorWindow(null, steps, _ => Task.FromResult(false));
        }
        if (screenName is "Lタスク新規登録" or "Mタスク新規登録" or "Sタスク新規登録")
        {
            // The first character of the screen name picks the level.
            return new HierarchyTaskRegistrationWindow(
                screenName[0] switch { 'L' => HierarchyTaskLevel.L, 'M' => HierarchyTaskLevel.M, _ => HierarchyTaskLevel.S },
                new List<string> { "設計", "構築", "検査" },
                new List<string> { "確認担当", "確認用 他担当" }, folder);
        }
        // Takes the first project when no name is given, else the first whose name contains the
        // text (ordinal, case-sensitive). No match throws, which RenderToPng reports as a failed
        // run.
        ProjectData project = string.IsNullOrWhiteSpace(projectName)
            ? data.Projects.FirstOrDefault()!
            : data.Projects.FirstOrDefault(p => p.Name.Contains(projectName))!;
        if (project is null) throw new InvalidOperationException("プロジェクトが見つかりません：" + projectName);

        if (screenName == "選択中プロジェクト") { var main = new MainWindow(); main.ShowSelectedProjectForEvidence(project); return main; }
        if (screenName is "カレンダー" or "月間カレンダー")
            return new CalendarView(data, steps, null, "月表示");
        if (screenName == "社員カレンダー")
            return new CalendarView(data, steps, null, "社員の予定表");
        if (screenName == "本人予定登録")
        {
            string me = ProgressBoard.MainWindow.CurrentPerson;
            return new PersonalScheduleEntryWindow("SCR-055",
                DateTime.Today, new[] { me }, me, _ => null);
        }
        switch (screenName)
        {
            case "線表":
                // The save callback returns false, so a screenshot never saves.
                return new ProjectScheduleWorkspaceWindow(project, steps,
                    ProjectScheduleScope.ForProject(project.ProjectId), _ => Task.FromResult((false, Guid.Empty, "画面描画では保存しません。")));
            case "プロジェクト基本情報":
                return HelpBasicInfoWindow(project, steps);
            case "基本情報メイン":
                return new ProjectBasicInfoHubWindow(project, steps, true, () => Task.FromResult(false),
                    () => Task.FromResult(false), () => Task.FromResult(false), _ => { }, () => { })
                { SkipCloseConfirmation = true };
            case "グラフィカル":
                return new ProjectBasicInfoWindow(project, steps, () => Task.FromResult(false),
                    _ => { }, () => { }, _ => { }, () => Task.FromResult(false), null, _ => { });
            case "Lタスク":
                return HelpMajorWindow(project, steps);
            case "Mタスク":
                return HelpMiddleWindow(project, steps);
            case "Sタスク":
                return HelpSmallTaskWindow(project, steps);
            case "Sタスク重要ファイル":
                return HelpTaskImportantFilesWindow(project, steps, folder);
            case "プロジェクト日程":
                return new ProjectScheduleWorkspaceWindow(project, steps,
                    ProjectScheduleScope.ForProject(project.ProjectId), _ => Task.FromResult((false, Guid.Empty, "取説画像では保存しません。")));
            case "書類": case "個別画面":
                return new DocumentWindow(project, "ui", steps, folder);
            case "タスク":
                return TaskPreview(project, steps, folder);
            case "仕様設計":
                return new DocumentWindow(project, "spec", steps, folder);
            case "受信箱":
                return new PersonalInboxWindow(data, ReadMarks.Load(folder,
                    ProgressBoard.MainWindow.CurrentPerson), ProgressBoard.MainWindow.CurrentPerson, _ => { });
            case "受信箱LMS見本":
                /* L／M／Sの段つきの受信箱の撮影用。 */
                return new PersonalInboxWindow(MyInboxHierarchy.RenderSample(out string me), new ReadMarks(), me, _ => { },
                    null, steps);
            case "一括返信":
                return new PileUpWindow(data, ProgressBoard.MainWindow.CurrentPerson,
                    PileUp.CollectAll(data, ProgressBoard.MainWindow.CurrentPerson, DateTime.Today, steps,
                        ReadMarks.Load(folder, ProgressBoard.MainWindow.CurrentPerson)), steps, folder);
            case "緊急Push監査":
                return new AdminWindow();
            case "マスター設定":
                return new MasterWindow(folder, ProgressBoard.MainWindow.CurrentPerson);
            case "取引先":
                return new PartnerWindow(folder, ProgressBoard.MainWindow.CurrentPerson);
            case "AI利用状況":
                return new AiTokenWindow("プロジェクト管理");
            case "AI方針":
                return new AiUserPolicyWindow(folder, ProgressBoard.MainWindow.CurrentPerson);
            case "AIワークスペース":
                return new ProjectAiChatWindow(project, null, null, true);
            case "秘書":
                return new MainWindow().CreateSecretaryWindow();
            case "自分の日報":
                return new ProgressBoard.Views.Project.MyDailyReportsWindow();
            case "AIへのお願い":
                return new AdminAiWishWindow(folder, ProgressBoard.MainWindow.CurrentPerson);
            case "AIの覚えたこと":
                /* 自分のものだけを開く。 */
                return new ProgressBoard.Views.Ai.AiNotesReviewWindow(ProgressBoard.MainWindow.CurrentPerson);
            default:
                throw new ArgumentException("知らない画面です：" + screenName +
                    "（一覧／線表／月間カレンダー／社員カレンダー／本人予定登録／個別画面／仕様設計／受信箱／一括返信／緊急Push監査／マスター設定／取引先／AI利用状況／AI方針／AIワークスペース／秘書／自分の日報／AIへのお願い／AIの覚えたこと）");
        }
    }

    /// <summary>
    /// Fills in only the missing levels: an L task when none exists, an M under the first L, an S
    /// under the first M. It re-reads the hierarchy after each add, so the returned entries include
    /// what was just added.
    /// </summary>
    static (ProjectMajorEntry Major, ProjectMiddleEntry Middle) HelpHierarchy(ProjectData project, ProgressStepSettings steps)
    {
        if (ProjectHierarchyCompatibility.Read(project, steps).Majors.Count == 0)
            ProjectHierarchyCompatibility.TryAddMajor(project, steps, "取説用 Lタスク", out _);
        var major = ProjectHierarchyCompatibility.Read(project, steps).Majors[0];
        if (major.Middles.Count == 0)
            ProjectHierarchyCompatibility.TryAddMiddle(project, steps, major.MajorId, "取説用 Mタスク", out _);
        major = ProjectHierarchyCompatibility.Read(project, steps).Majors[0];
        var middle = major.Middles[0];
        /* Sがないときは、保管先にあるものへ加える（データを減らさず足す）。 */
        if (middle.SmallTasks.Count == 0)
            ProjectHierarchyCompatibility.TryAddSmallTask(project, steps, major.MajorId,
                middle.MiddleId, "取説用 Sタスク", out _);
        /* L・Mは今あるものをそのまま使う（足りない段がなければ変えない）。 */
        major = ProjectHierarchyCompatibility.Read(project, steps).Majors[0];
        middle = major.Middles[0];
        return (major, middle);
    }

    static Window HelpBasicInfoWindow(ProjectData project, ProgressStepSettings steps)
    {
        /* 右側のL一覧が空にならないよう、Lが無いときは1段を足す（データを減らさず、足りないものだけ補う）。 */
        HelpHierarchy(project, steps);
        return new ProjectEditorWindow(project, steps, _ => Task.FromResult(false));
    }

    static Window HelpMajorWindow(ProjectData project, ProgressStepSettings steps)
    {
        var (majorEntry, _) = HelpHierarchy(project, steps);
        // Save callbacks return false, so the preview window never stores changes.
        return new MajorWorkspaceWindow(project, steps, majorEntry.MajorId,
            _ => Task.FromResult(false), (_, _) => Task.FromResult(false), _ => { });
    }

    static Window HelpMiddleWindow(ProjectData project, ProgressStepSettings steps)
    {
        var (majorEntry, middleEntry) = HelpHierarchy(project, steps);
        return new MiddleWorkspaceWindow(project, steps, majorEntry, middleEntry,
            _ => Task.FromResult(false), _ => { });
    }

    static Window HelpSmallTaskWindow(ProjectData project, ProgressStepSettings steps)
    {
        var (majorEntry, middleEntry) = HelpHierarchy(project, steps);
        // HelpHierarchy ensured at least one S task under the first M, so index 0 exists.
        var smallTask = middleEntry.SmallTasks[0];
        return new SmallTaskWorkspaceWindow(project, majorEntry, middleEntry, smallTask,
            _ => { }, steps);
    }

    static Window HelpTaskImportantFilesWindow(ProjectData project, ProgressStepSettings steps, string folder)
    {
        // Uses the first S task of the first M under the first L, created by HelpHierarchy when
        // missing.
        var smallTask = HelpHierarchy(project, steps).Middle.SmallTasks[0];
        return new TaskImportantFilesWindow(project, smallTask.SmallTaskId, smallTask.Name, folder);
    }
}
