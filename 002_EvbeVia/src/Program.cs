/*
 * Starts the desktop launcher. It refuses to run from inside a ZIP in the temp folder, runs the
 * mail keeper alone when asked to, and otherwise asks for a login against the auth folder before
 * showing a menu of business apps, or an admin panel for admins. Main registers the global error
 * logging and queues Start on the dispatcher. Start runs a chain of checks that each end in
 * app.Shutdown on failure, starts the background work that depends on the central session, and
 * builds the window. The local functions Launch, LaunchCore and 見張る share the handles, pmHandles
 * and pmProcs lists, so sessions handed to child apps can be revoked on close or on request. An
 * app is listed when the server's authorized list allows it, or, when no such list arrived, when
 * the local permission allows it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AltaRo;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;

namespace EvbeVia;

/// <summary>業務アプリを開く玄関です。</summary>
public static partial class Program
{
    /// <summary>
    /// Text shown by 入れ直し中 while the working notice is up; ReinstallFailedText is the only
    /// paragraph of the failure dialog in 入れ直しの失敗.
    /// </summary>
    public const string ReinstallingText = "プロジェクト管理を新しい版にしています。そのままお待ちください。";
    public const string ReinstallFailedText = "プロジェクト管理を新しい版にできませんでした。";

    public const string OldVersionTitle = "プロジェクト管理の更新";
    public const string OldVersionText = "アップデートの途中ですが、前の版を使いますか？";
    public const string OldVersionYes = "はい（前の版で開く）";
    public const string OldVersionNo = "いいえ（やめる）";
    public const string NoAppsMessage = "使えるアプリがありません。会社の管理者にご連絡ください。";
    public const string OnlyFreeAppsMessage = "仕事で使うアプリが、まだ割り当てられていません。会社の管理者にご相談ください。";
    public const string LoginTitle = "IXVOFEN";
    public const string LoginSubtitle = "ログインしてください";
    public const string MenuTitle = "IXVOFEN メニュー";
    public const string A03OpenVariable = "IXVOFEN_A03_OPEN";
    /// <summary>
    /// Passed as the 開く argument only for the admin panel's second entry for the project board,
    /// which opens that app in this mode.
    /// </summary>
    public const string MasterOpen = "master";
    public const string A03OldOnPurposeVariable = "IXVOFEN_A03_OLD_ON_PURPOSE";


    /// <summary>ログインしなかった時は起動を止めます。</summary>
    public static bool MustShutdownAfterLogin(StoredUser user) => user is null;

    /// <summary>画面に出すアプリ名。</summary>
    public static string MenuLabel(string appId) => appId switch
    {
        "brilevio.progressboard" => "プロジェクト管理",
        "brilevio.partnerboard" => "取引先管理",
        "brilevio.customer-mail-ai" => "AIメール",
        "brilevio.pc-diagnostic" => "PC診断",
        _ => appId
    };

    /// <summary>一覧に出してよいアプリ。</summary>
    public static IReadOnlyList<string> VisibleAppIds(
        Func<string, bool> 手元の許可,
        CentralSessionContext? 合言葉 = null,
        DateTimeOffset? いま = null)
    {
        // Keeps the order of MenuAppIds, so the menu order is fixed there. An id the server
        // authorizes but that is not in MenuAppIds is never shown.
        var 出すアプリ = new List<string>();
        // For example, if the session lists only the partner board and CanLaunch accepts it, the
        // result is just "brilevio.partnerboard".
        出すアプリ.AddRange(MenuAppIds.Where(id => 出してよいか(id, 手元の許可, 合言葉, いま)));
        return 出すアプリ;
    }

    /// <summary>プロジェクト管理を入れるかを聞き、はい/いいえを返す。</summary>
    private static bool 入れるか(string 文, string はい) => ConfirmDialog.Show(
        FrontDialog.PickOwner(), "プロジェクト管理を入れる",
        [.. 文.Split("\n\n", StringSplitOptions.None)
           .Where(s => !s.StartsWith("「はい」", StringComparison.Ordinal)),
         "［" + はい + "］を押すと始まります。"],
        null, はい, "やめる");

    /// <summary>
    /// 入れ直しの前に知らせを出し、終わったら知らせを消す処理を返します（二度目からは何もしません）。
    /// </summary>
    static Action 入れ直し中(BrilevioMenuWindow w)
    {
        // ShowWorking returns the action that takes the working text down again, and the wrapper
        // below runs that action.
        Action 戻す = w.ShowWorking(ReinstallingText);

        // 知らせが画面に描かれるまで待つ。
        try { w.Dispatcher.Invoke(() => { }, DispatcherPriority.Render); }
        catch (InvalidOperationException) { }

        // The 済み flag makes the returned action do its work once only. A success path and a
        // failure path can both call it, and the notice is restored once.
        var 済み = false;
        return () =>
        {
            if (済み) return;
            済み = true;
            戻す();
        };
    }

    /// <summary>
    /// 入れ直しに失敗したことを知らせ、うなずいた時だけ当社へ知らせる窓を開く。
    /// </summary>
    static void 入れ直しの失敗(BrilevioMenuWindow w, string 訳, string? 入れる版, string? exe)
    {
        // Falls back to "不明" when no exe was given or its installed version can't be read, so the
        // report body always has a value.
        var 今の版 = exe is not null ? SharedUpdate.InstalledVersion(exe) ?? "不明" : "不明";
        // The failure is logged before any dialog, so it is recorded even when the user dismisses
        // the dialog.
        AppLog.Write("起動：プロジェクト管理の入れ直しに失敗（" + 訳 + "）＝開かない");

        // The cancel text is null, and when the dialog does not return true the method stops
        // without opening the report window.
        if (!ConfirmDialog.Show(
                FrontDialog.PickOwner(), OldVersionTitle,
                [ReinstallFailedText],
                null, "当社に知らせる", null))
            return;

        // The report body carries the attempted version, the current version and the reason, each
        // on its own line.
        QuestionButton.OpenWithBody(w, "UPDATE-PM", OldVersionTitle,
            "プロジェクト管理を新しい版にできませんでした。\n" +
            "入れようとした版：" + (入れる版 ?? "不明") + "／今の版：" + 今の版 + "\n" +
            "理由：" + 訳);
    }

    /// <summary>
    /// Each blank-line-separated paragraph of 文 becomes its own dialog paragraph. The cancel label
    /// comes from SharedUpdate.CancelButton, which depends on 古すぎ.
    /// </summary>
    static bool 入れ直すか(string 文, bool 古すぎ) => ConfirmDialog.Show(
        FrontDialog.PickOwner(), OldVersionTitle,
        [.. 文.Split("\n\n", StringSplitOptions.None)],
        null, "入れ直す", SharedUpdate.CancelButton(古すぎ));

    /// <summary>前の版を使うかを聞きます。</summary>
    static bool 前の版を使うか() => ConfirmDialog.Show(
        FrontDialog.PickOwner(), OldVersionTitle, [OldVersionText],
        null, OldVersionYes, OldVersionNo);

    /// <summary>
    /// このアプリを出してよいか。
    /// 会期にアプリの一覧が届いていればサーバーの判断に従い、届いていない時は手元の許可だけで決める。
    /// AIメールは会期が無い時には出さない。
    /// </summary>
    static bool 出してよいか(string appId, Func<string, bool> 手元の許可,
        CentralSessionContext? 合言葉, DateTimeOffset? いま)
    {
        // When the session carries a non-empty authorized list, the server's CanLaunch decides
        // alone, including for the mail app. いま defaults to the current UTC time. A null session
        // or an empty list falls through to the local rules.
        if (合言葉 is not null && 合言葉.AuthorizedAppCodes is { Count: > 0 })
            return 合言葉.CanLaunch(appId, いま ?? DateTimeOffset.UtcNow);

        // Without a server list the mail app is hidden, even when the local permission would allow
        // it.
        if (appId == "brilevio.customer-mail-ai") return false;

        return 手元の許可(appId);
    }



    /// <summary>アプリの合図の値。</summary>
    public static string MenuCode(string appId) => appId switch
    {
        "brilevio.progressboard" => "A03",
        "brilevio.partnerboard" => "A02",
        "brilevio.customer-mail-ai" => "A09",
        "brilevio.pc-diagnostic" => "A12",
        _ => ""
    };

    /// <summary>
    /// An empty list gives false, so the caller shows NoAppsMessage instead. A non-empty list gives
    /// true only when every id's app code is "pc-diagnostic".
    /// </summary>
    public static bool OnlyFreeApps(IReadOnlyCollection<string> appIds) =>
        appIds.Count > 0 && appIds.All(id => DesktopLoginContract.AppCodeOf(id) == "pc-diagnostic");

    /// <summary>メニューに並ぶ順。</summary>
    public static IReadOnlyList<string> MenuAppIds { get; } =
    [
        "brilevio.progressboard",
        "brilevio.partnerboard",
        "brilevio.customer-mail-ai",
        "brilevio.pc-diagnostic"
    ];


    // 知らせは手前に出す。
    internal static void 知らせる(string text, string caption) =>
        FrontDialog.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// WPF needs the UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // With explicit shutdown, closing the login window or a dialog does not end the process.
        // Every exit path in Start must call app.Shutdown itself.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Exceptions on the UI thread go to StartupGuard. Those on other threads, and exceptions
        // from tasks nobody observed, are only logged.
        app.DispatcherUnhandledException += StartupGuard.OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => AppLog.Error("全体", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException +=
            (_, e) => AppLog.Error("裏の仕事", e.Exception);

        // ZIP の中で開かれていないかを、最初に見る。
        if (ZipRunCheck.IsInsideZipTemp(AppContext.BaseDirectory, Path.GetTempPath()))
        {
            // This check comes before the open mark is written and before the dispatcher runs, so
            // a run from an unpacked ZIP leaves nothing behind but the log line.
            AppLog.Write("起動：ZIP の中から開かれた → 展開されていないと知らせて終わる");
            FrontDialog.Show("展開されていません。ダウンロードした「ixvofen-setup.exe」を押して入れてください。",
                LoginTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 画面なしで AIメールだけを動かす。
        if (Array.IndexOf(args, "--mail-only") >= 0)
        {
            // This adds a second handler with the mail label on top of the one registered above,
            // so in mail-only mode both handlers see an unhandled exception.
            AppDomain.CurrentDomain.UnhandledException +=
                (_, e) => AppLog.Error("AIメール（画面なし）", e.ExceptionObject as Exception);
            // The mail-only run uses the fixture root when one was given, and returns from Main
            // without starting the WPF message loop.
            MailKeepRunner.RunMailOnly(FixtureAuthRoot(args), AppContext.BaseDirectory);
            return;
        }

        // Only reached on the interactive path, after both early exits.
        VersionedOpenMark.Write(AppContext.BaseDirectory);

        // Start is queued rather than called, so it runs inside the dispatcher loop that app.Run
        // begins. app.Run then blocks until some path calls Shutdown.
        app.Dispatcher.BeginInvoke(new Action(() => Start(app, args)));
        app.Run();
    }

    static void Start(Application app, string[] args)
    {
        // The try covers only the code that runs while Start itself executes. The Loaded handlers,
        // Launch and the background tasks run later, outside these catch blocks. An
        // InvalidDataException raised here ends in the "apps not found" dialog, storage errors end
        // in the NAS dialog, and anything else is logged before shutdown.
        try
        {
            // 画面を出す前に、古すぎる版ならここで止める。
            if (!BrilevioRescueWindow.RunAtStartup())
            {
                // The rescue check returned false, so the app stops before any window is shown.
                app.Shutdown();
                return;
            }

            // 入れ替わりの途中は開かない。
            if (UpdateInProgress.Active(AppContext.BaseDirectory))
            {
                // An update swap is under way, so the user is told to wait and the app closes
                // without logging in.
                FrontDialog.Show("新しい版に入れ替えています。終わると IXVOFEN が自動で開き直します。少し待ってください（開き直さない時は、1 分ほど待ってからもう一度開いてください）。",
                    LoginTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                app.Shutdown();
                return;
            }

            // The manifest is loaded once and captured by LaunchCore and by the version check
            // below.
            var manifest = AppLaunchManifest.Load(AppContext.BaseDirectory);
            var localVersion = BrilevioVersion.Current;

            QuestionButton.Install();

            // 開く目印（ショートカット）を、起動のたびに置き直す。
            DesktopShortcut.EnsureForThisPc(AppContext.BaseDirectory);
            // A fixture root given on the command line takes priority. Otherwise the real folder
            // is resolved, and null means it could not be reached.
            var auth = FixtureAuthRoot(args) ?? StartupGuard.ResolveFolder(() => NwsPaths.AuthFolder);
            if (auth == null)
            {
                BrilevioDialog.Show("会社の保存先（NAS）につながりません。社内のネットワークと NAS の電源を確かめて、もう一度開いてください。",
                    LoginTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                app.Shutdown();
                return;
            }

            // StartedWith is set only for the real folder, so test runs with a fixture root leave
            // it unset.
            if (FixtureAuthRoot(args) is null) AuthFolderRecheck.StartedWith = auth;

            // The subtitle and version line are shown on the login form. A null result means
            // nobody logged in.
            var user = BrilevioLoginWindow.RequireLogin(
                LoginTitle,
                auth,
                null,
                null,
                null,
                LoginSubtitle,
                "Ver " + localVersion);

            // No user means the login was abandoned, so nothing else is started.
            if (MustShutdownAfterLogin(user))
            {
                app.Shutdown();
                return;
            }

            // 保存先の残り容量を見始める。
            DiskWatch.Start(user.Role == UserRole.Admin);

            // The server version is prefetched only when the session's hash string has exactly 64
            // characters, the length of a hex SHA-256. A null or any other length skips it.
            var 置き場 = BrilevioLoginWindow.LastCentralSession?.ProjectManagementSetupSha256;
            if (置き場 is { Length: 64 }) SharedUpdate.PrefetchServerVersion();

            // 会期を受け取っていれば、お知らせの待受を始める。
            if (BrilevioLoginWindow.LastCentralSession is not null)
                MobileSync.StartPolling(() => BrilevioLoginWindow.LastCentralSession!, auth);

            // 会期が消されたら、知らせて閉じる。
            SessionGate.Deleted += (text) => app.Dispatcher.BeginInvoke(new Action(() =>
            { FrontDialog.Show(text, LoginTitle, MessageBoxButton.OK, MessageBoxImage.Information); app.Shutdown(); }));

            // ほかの PC で消された社員の行を、裏で手元から片付ける。
            if (BrilevioLoginWindow.LastCentralSession is { } 抜けた会期)
                _ = Task.Run(async () =>
                {
                    // Only the listed exception types are caught and logged. Any other failure in
                    // this fire-and-forget task reaches only the unobserved-task handler
                    // registered in Main.
                    try
                    {
                        // The 15-second timeout keeps a slow server from holding this background
                        // task for long.
                        using var http = ServerHttp.Create(TimeSpan.FromSeconds(15));
                        var 消された人 = await SessionGate.DeletedEmailHashesAsync(
                            http, 抜けた会期.SessionHandle, CancellationToken.None);
                        // A null or empty result means nobody was deleted, and the database is not
                        // opened.
                        if (消された人 is not { Count: > 0 }) return;
                        // This task opens its own AuthDatabase over the same folder instead of
                        // sharing the one created below, because it runs on a pool thread.
                        var db = new AuthDatabase(auth);
                        db.Initialize();
                        // The signed-in user's name is passed along with the deleted hashes. The
                        // return value is the number of rows that were tidied away.
                        var 消した = LocalUserArchive.CleanUp(
                            db, 消された人, user.UserName, DateTime.UtcNow);
                        if (消した > 0)
                            AppLog.Write("ほかの PC で消された社員の行を " + 消した + " 件片付けた（消した物 に控えあり）");
                    }
                    catch (Exception e) when (e is InvalidOperationException or IOException
                        or UnauthorizedAccessException or SqliteException)
                    {
                        AppLog.Write("消された社員の片付け：できなかった " + e.GetType().Name);
                    }
                });

            // This database instance is the one the authority, the password dialog and the admin
            // window all use.
            var database = new AuthDatabase(auth);
            database.Initialize();
            ChangeOwnPassword.SignedIn = (database, user);

            // The authority issues the sessions handed to child apps and revokes them by handle.
            var authority = new SqliteAuthSessionAuthority(database);
            // handles holds every session issued by LaunchCore and is revoked when the window
            // closes. pmHandles and pmProcs hold only the project board's sessions and processes,
            // so watchers can revoke or inspect just those.
            var handles = new List<IssuedAuthSession>();
            var pmHandles = new List<IssuedAuthSession>();
            var pmProcs = new List<Process>();
            // 今起動しているアプリ。
            string? いま起動しているアプリ = null;

            // 連打で二つ起こさない。
            var 一回ずつ = new OneAtATime(TimeSpan.FromSeconds(2));
            // Set only when mail is in use. The close handlers then call StartMailOnly so mail
            // keeps running after the window is gone.
            MailKeepRunner? 常駐 = null;

            // AIメールの手元の許可を、サーバーの一覧に合わせる。
            var サーバーの許可 = BrilevioLoginWindow.LastCentralSession?.AuthorizedAppCodes;
            // Runs whenever the session has a list, even an empty one. SyncLocalPermission returns
            // null when nothing needs changing, or the value to store.
            if (サーバーの許可 is not null)
            {
                var 合わせる = MailKeep.SyncLocalPermission(
                    サーバーの許可.Contains("customer-mail-ai"),
                    authority.IsAppAllowed(user.Id, "brilevio.customer-mail-ai"));
                // The local permission for the mail app is overwritten with the server's choice,
                // and the change is logged.
                if (合わせる is { } 使う)
                {
                    authority.SetAppPermission(user.Id, "brilevio.customer-mail-ai", 使う);
                    AppLog.Write("AIメール：手元の許可を NWSサーバーに合わせた（" + (使う ? "使う" : "使わない") + "）");
                }
            }

            var メールの会期 = BrilevioLoginWindow.LastCentralSession;
            if (メールの会期 is not null)
            {
                // Mail runs only when the server lists the code and the local permission, already
                // aligned above, also allows it.
                var メールを使う = (メールの会期.AuthorizedAppCodes?.Contains("customer-mail-ai") ?? false)
                    && authority.IsAppAllowed(user.Id, "brilevio.customer-mail-ai");
                // The runner is created for every session. BeginAfterLoginAsync is told whether
                // mail is in use, and the task returns right after it when mail is not.
                var 動かす = new MailKeepRunner(authority, manifest, AppContext.BaseDirectory);
                if (メールを使う) 常駐 = 動かす;
                var 利用者 = user.Id;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await 動かす.BeginAfterLoginAsync(メールの会期, 利用者, メールを使う);
                        if (!メールを使う) return;
                        // The loop ticks every MailKeep.CheckEvery. It only ends when one of the
                        // listed exceptions is logged, or when the process exits.
                        while (true)
                        {
                            await Task.Delay(MailKeep.CheckEvery);
                            await 動かす.TickAsync();
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException
                        or InvalidOperationException or InvalidDataException or SqliteException)
                    {
                        // 黙って止まらず、記録に残す。
                        AppLog.Error("AIメール", e);
                    }
                });
            }
            // The fixture root is forwarded to the mail-only process started on close, so it uses
            // the same auth folder as this run.
            var 渡す引数 = FixtureAuthRoot(args) is { } f
                ? new[] { "--fixture-auth-root", f } : Array.Empty<string>();

            if (BrilevioLoginWindow.LastCentralSession is not null)
            {
                // Arguments, in order: how to read the current session handle, whether any project
                // board process is still alive (a HasExited that throws counts as not alive), the
                // process list, how to revoke every issued session, and a relaunch that shuts this
                // app down only when Relaunch returns true.
                IdleReloginWatch.Start(app.Dispatcher,
                    () => BrilevioLoginWindow.LastCentralSession?.SessionHandle,
                    () => pmProcs.Any(p => { try { return !p.HasExited; } catch { return false; } }),
                    () => pmProcs,
                    () => { foreach (var h in handles) authority.Revoke(h.Handle); handles.Clear(); },
                    () => { if (AuthFolderRecheck.Relaunch(args)) app.Shutdown(); });
            }

            var window = new BrilevioMenuWindow(user.DisplayName);
            // Admins never see this window, and the handler returns at once for them.
            window.Loaded += async (_, _) =>
            {
                if (user.Role == UserRole.Admin) return;

                // 再起動のしるしがあれば、最初の表示にひと言だけ添える。
                var 消えた知らせ = DesktopUpdate.PendingBanner;
                // The pending restart banner is shown once and then cleared, so later loads don't
                // repeat it.
                if (消えた知らせ != null)
                {
                    window.ShowRestartBanner(消えた知らせ);
                    DesktopUpdate.PendingBanner = null;
                }

                // NoticeFor returns null when there is nothing to say. Then no update strip or
                // manual button is added.
                var notice = DesktopUpdate.NoticeFor(await DesktopUpdate.CheckAsync(BrilevioVersion.Current));
                if (notice is not null)
                {
                    // Caution-level notices are flagged so the strip can show them more strongly.
                    // The action runs the desktop update for the current version.
                    window.ShowUpdate(notice.Title + "。" + notice.Why, notice.Level == NoticeLevel.Caution,
                        () => DesktopUpdate.RunAsync(BrilevioVersion.Current));
                    // The manual button is added only when the manual file was found.
                    var 手順書 = DesktopUpdate.ManualPath(false);
                    if (await DesktopUpdate.ManualExists(手順書, CancellationToken.None))
                        window.ShowManual(() => DesktopUpdate.OpenManual(手順書));
                }
            };

            // 自分の使った分を、画面の帯に出す。
            window.Loaded += async (_, _) =>
            {
                // With no usage client from the environment, the usage strip stays empty.
                var ブ = TokenUsageClient.FromEnvironment();
                if (ブ is null) return;
                var 窓 = window;
                var 手元 = await ブ.OwnAsync();
                窓.SetUsage(TokenUsageClient.OwnText(手元));
            };
            // The local permission comes from the authority. The server list and the current time
            // come from the session.
            var ids = VisibleAppIds(
                id => authority.IsAppAllowed(user.Id, id),
                BrilevioLoginWindow.LastCentralSession, DateTimeOffset.UtcNow);
            // Set when any listed app is blocked by the missing company folder. It adds a note and
            // suppresses the project board update notice.
            var ネットワークの置き場がいる = false;
            foreach (var id in ids)
            {
                var 押したもの = DesktopLoginContract.AppCodeOf(id);
                // Only the PC diagnostic button gets a subtitle. Every button goes through Launch,
                // so all of them share the two-second gate.
                var ボタン = window.AddApp(MenuLabel(id),
                    押したもの == "pc-diagnostic" ? "パソコンを調べる（無料）" : "",
                    () => Launch(id));

                // 会社の保存領域がまだ無いアプリは薄く出す。
                if (CompanyFolderGate.BlocksNow(DesktopLoginContract.AppCodeOf(id)))
                { ボタン.Opacity = 0.5; ネットワークの置き場がいる = true; }
            }

            // The rescue entry is always added after the app buttons and is not part of ids, so it
            // doesn't count for the notes below. The automation id lets UI tests find it.
            System.Windows.Automation.AutomationProperties.SetAutomationId(
                window.AddApp("AIレスキュー", "IXVOFEN の更新で困った時に、直すお手伝いをします", () => RescueEntry.OpenAsync(window)),
                "L10-APP-RESCUE");

            // An empty list gets the no-apps note. A list that has only the free diagnostic app
            // gets its own note.
            if (ids.Count == 0)
                window.SetNote(NoAppsMessage);
            else if (OnlyFreeApps(ids))
                window.SetNote(OnlyFreeAppsMessage);

            // 契約の文。
            var もとの文2 = BrilevioLoginWindow.LastCentralSession?.ContractNotice;
            // The contract text's own content decides its notice level.
            if (!string.IsNullOrEmpty(もとの文2))
                window.SetNote(もとの文2, AdminNotices.ContractLevel(もとの文2));
            var 本人の会期 = BrilevioLoginWindow.LastCentralSession;
            if (本人の会期 is not null)
                window.ShowContract(ContractLine.ForStaff(
                    本人の会期.ContractKind, 本人の会期.ContractEndDate, 本人の会期.ContractDaysLeft));
            if (ネットワークの置き場がいる) window.SetNote("管理者がデータの保存領域を準備するまでお待ちください", NoticeLevel.Caution);

            // プロジェクト管理に新しい版があれば知らせる。
            if (user.Role != UserRole.Admin && ids.Contains("brilevio.progressboard")
                && !ネットワークの置き場がいる && プロジェクト管理の最新版をサーバーから調べて知らせる())
                window.ShowProjectManagementUpdate(() => Launch("brilevio.progressboard"));

            // The personal buttons (password, AI prompt, AI request, share login) only appear when
            // a central session exists.
            window.ShowPersonalButtons = BrilevioLoginWindow.LastCentralSession is not null;
            window.PasswordRequested += () => ChangeOwnPassword.Open(window);
            window.AiPromptRequested += () => MyAiPrompt.Open(window);
            window.AiRequestRequested += () => AiRequestsUi.OpenStaff(window);
            window.ShareLoginRequested += () =>
                ShareCredentials.Reenter(window, CompanyFolderGate.CurrentFolder());

            // The share check runs on a pool thread and the UI thread waits at most three seconds
            // for it. A timeout counts as unreachable, the same as a folder that does not exist.
            var 置き場の所 = CompanyFolderGate.CurrentFolder();
            if (置き場の所 is { Length: > 0 })
            {
                var 届いた = Task.Run(() => Directory.Exists(置き場の所));
                if (!届いた.Wait(TimeSpan.FromSeconds(3)) || !届いた.Result)
                    window.ShowShareUnreachable();
            }

            // Admins get the admin panel instead of the menu window and return early, so
            // UpdateHoldGate is never started for them.
            if (user.Role == UserRole.Admin)
            {
                // 管理パネルに、起動できるアプリの一覧を渡す。
                var 業務アプリ = new List<AdminAppEntry>();
                // Each visible app becomes an entry. The project board also gets a second action
                // that opens it in the MasterOpen mode.
                業務アプリ.AddRange(ids.Select(id =>
                {
                    var 銘柄 = DesktopLoginContract.AppCodeOf(id);
                    return new AdminAppEntry(
                        id,
                        銘柄,
                        MenuLabel(id),
                        MenuCode(id),
                        () => Launch(id),
                        id == "brilevio.progressboard" ? () => Launch(id, 開く: MasterOpen) : null);
                }));
                var adminApps = 業務アプリ;

                // The panel is shown centered, with the same contract notice as the staff menu.
                var adminWindow = new BrilevioAdminTopWindow(database, auth, user, adminApps)
                {
                    AsEntry = true,
                    ContractNotice = BrilevioLoginWindow.LastCentralSession?.ContractNotice,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // Closing the panel signs out, revokes every issued session, starts mail-only mode
                // when mail was in use, and only then ends the app.
                adminWindow.Closed += (_, _) =>
                {
                    PresenceReporter.SendSignedOut();
                    foreach (var handle in handles)
                        authority.Revoke(handle.Handle);
                    if (常駐 is not null) MailKeepRunner.StartMailOnly(渡す引数);
                    app.Shutdown();
                };
                app.MainWindow = adminWindow;
                adminWindow.Show();

                // The presence callback reports whether any project board process is still
                // running.
                PresenceReporter.Start(app.Dispatcher, () => pmProcs.Any(p => { try { return !p.HasExited; } catch { return false; } }));
                return;
            }

            // The same close sequence as the admin panel's, for the staff menu.
            window.Closed += (_, _) =>
            {
                PresenceReporter.SendSignedOut();
                foreach (var handle in handles)
                    authority.Revoke(handle.Handle);
                if (常駐 is not null) MailKeepRunner.StartMailOnly(渡す引数);
                app.Shutdown();
            };
            app.MainWindow = window;
            window.Show();

            PresenceReporter.Start(app.Dispatcher, () => pmProcs.Any(p => { try { return !p.HasExited; } catch { return false; } }));
            // The hold gate watches only the project board. Its revoke action clears pmHandles but
            // leaves the same sessions in handles.
            if (BrilevioLoginWindow.LastCentralSession is not null)
                UpdateHoldGate.StartWatch(
                    app.Dispatcher,
                    user.Role == UserRole.Admin,
                    () => pmProcs.Any(p => { try { return !p.HasExited; } catch { return false; } }),
                    () =>
                    {
                        foreach (var h in pmHandles) authority.Revoke(h.Handle);
                        pmHandles.Clear();
                    },
                    () => window);

            // Every menu button, the update notice and the admin entries enter through here. The
            // two-second OneAtATime gate stops a double click from starting two launches.
            void Launch(string id, string? 開く = null)
            {
                AppLog.Write($"起動：{id} を押した");
                // When the gate is busy, the owner window is brought to the front and a busy
                // notice explains why nothing opened.
                if (!一回ずつ.TryEnter())
                {
                    // 押しても反応がないように見えないよう、理由を示す。
                    var 持ち主 = FrontDialog.PickOwner();
                    持ち主?.Activate();
                    AppLog.Write($"起動：{id} は前の起動の直後なので開かなかった（知らせを出した）");
                    // If the same app was pressed again, a text naming it is shown. Otherwise null
                    // leaves the notice's default text.
                    LaunchBusyNotice.Show(持ち主,
                        いま起動しているアプリ == id ? LaunchBusyNotice.SameAppText(MenuLabel(id)) : null);
                    return;
                }
                // Recorded so a repeat press on the same app can be recognized at the busy check
                // above.
                いま起動しているアプリ = id;
                AppLaunchReport.Last = null; // 今回の記録が返事として読まれないように、先に空にする。
                try
                {
                    // Only the listed exception types become a message. Any other exception
                    // propagates out of the click handler.
                    LaunchCore(id, 開く);
                }
                catch (Exception e) when (e is InvalidOperationException or InvalidDataException or IOException
                    or UnauthorizedAccessException or Win32Exception or ArgumentException or NotSupportedException)
                {
                    // 落とさない。理由とアプリの名を記録して知らせる。
                    AppLaunchReport.Last = null;
                    AppLog.Error("起動：" + id, e);
                    // IsInstalled can give null. GetValueOrDefault(true) treats that as installed,
                    // so the user sees "failed to start" rather than "not installed".
                    var 場所あり = AppInstallPlaces.IsInstalled(id, AppContext.BaseDirectory);

                    // わからない時は「入っていない」に倒さない。
                    知らせる(場所あり.GetValueOrDefault(true)
                            ? AppInstallPlaces.LaunchFailedMessage(MenuLabel(id))
                            : AppInstallPlaces.NotInstalledMessage(id, MenuLabel(id),
                                  user is { Role: UserRole.Admin }),
                        MenuLabel(id));
                }
                finally
                {
                    // Exit runs even when LaunchCore throws, so a failed launch does not leave the
                    // gate held.
                    一回ずつ.Exit();
                }
            }

            // 押したアプリを、引き継ぎ（会期）を渡して起こし、見張る。渡した会期は閉じる時に取り消す。
            void LaunchCore(string id, string? 開く)
            {
                // PC診断は、引き継ぎで渡す中央の利用者（印の名）と開いた時刻を控え、閉じた時に印を確かめる。
                var 診断の回 = DesktopLoginContract.AppCodeOf(id) == "pc-diagnostic"
                    ? new PcDiagnosticDone.Launch(BrilevioLoginWindow.LastCentralSession?.UserId ?? Guid.Empty, DateTime.UtcNow)
                    : null;
                // Returns the issued session and the started process. The current session and the
                // 開く mode are passed through.
                var (issued, child) = AppInstallPlaces.Launch(manifest, AppContext.BaseDirectory, authority, user.Id, id,
                    BrilevioLoginWindow.LastCentralSession, 開く);
                // Every session is tracked for revocation on close. The project board's session
                // and process are also tracked apart for the idle and hold watchers.
                handles.Add(issued);
                if (id == "brilevio.progressboard") { pmHandles.Add(issued); pmProcs.Add(child); }
                // The diagnostic record is non-null only for the diagnostic app. It holds the
                // central user id (Guid.Empty without a session) and the launch time.
                見張る(child, id, 診断の回);
            }

            /// <summary>
            /// この PC に入っているプロジェクト管理のいちばん新しい版より、共有先に新しい版があるか。
            /// 版を読めない時は知らせない。
            /// </summary>
            bool プロジェクト管理の最新版をサーバーから調べて知らせる()
            {
                try
                {
                    // Single throws when the manifest has no project board entry or more than one.
                    // The catch below then turns that into "no notice".
                    var relative = manifest.Apps.Single(x => x.AppId == "brilevio.progressboard").ExecutableRelativePath;
                    // Every install root is paired with the same relative exe path. Only files
                    // that exist are kept, each with its read version.
                    var 足りている版 = AppInstallPlaces.Roots(AppContext.BaseDirectory)
                        .Select(r => Path.Combine(r, relative))
                        .Where(File.Exists)
                        .Select(p => (p, SharedUpdate.InstalledVersion(p)))
                        .ToList();
                    // With no installed copy there is nothing to compare, so no notice is shown.
                    if (足りている版.Count == 0) return false;
                    var いちばん新しい = AppInstallPlaces.PickNewest(足りている版);
                    // PickNewest may return null, and then the share is never asked.
                    return いちばん新しい is not null && SharedUpdate.HasNewerOnShare(BrilevioLoginWindow.LastCentralSession?.DataFolder, いちばん新しい);
                }
                catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    // The exception type is logged and the notice is skipped.
                    AppLog.Write("社員のお知らせ：プロジェクト管理の版を読めなかった（知らせない） " + e.GetType().Name);
                    return false;
                }
            }

            /// <summary>
            /// 動かした setup を見張り、終わったら自分でアプリを開く。見張れない時は、押し直してもらう。
            /// </summary>
            void 入れて開く(string id, string? 開く, bool 新しい版 = false, Action? 終わり = null,
                string? 入れる版 = null, string? exe = null)
            {
                // The report text is set first, so a caller reading AppLaunchReport.Last sees this
                // instruction whether or not the setup can be watched.
                AppLaunchReport.Last = "新しい版を入れています。「入れました」の知らせが出てから、もう一度［プロジェクト管理を開く］を押してください。";
                // Without a setup process to watch, the notice is dismissed and the user has to
                // press again later.
                var setup = SharedUpdate.LastStarted;
                if (setup is null)
                {
                    AppLog.Write("起動：" + id + " の setup を動かした（見張れない＝終わったら押してもらう）");
                    済ませる();
                    return;
                }
                AppLog.Write($"起動：{id} の setup を動かした（番号 {setup.Id}）＝終わったら自分で開く");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The wait gives up after 15 minutes and goes to the cancellation branch.
                        using var 待つ = new CancellationTokenSource(TimeSpan.FromMinutes(15));
                        await setup.WaitForExitAsync(待つ.Token);
                        // A non-zero exit code is treated as a failed install, and the app is not
                        // opened.
                        var 終わり値 = setup.ExitCode;
                        AppLog.Write($"起動：{id} の setup が終わった（終わり値 {終わり値}）");
                        if (終わり値 != 0)
                        {
                            失敗($"入れる作業が止まりました（終わり値 {終わり値}）。");
                            return;
                        }
                        // The working notice is dismissed before any further dialog, and the
                        // project board update button is hidden on the UI thread.
                        済ませる();
                        if (id == "brilevio.progressboard")
                            app.Dispatcher.Invoke(() => window.HideProjectManagementUpdate());
                        if (新しい版)
                        {
                            // The change list is fetched only for a new version and shown in a
                            // dialog on the UI thread.
                            var 変わった = await UpdateOneClick.PmChanges(CancellationToken.None);
                            app.Dispatcher.Invoke(() => FrontDialog.Show(UpdateOneClick.StaffDoneText(変わった), "新しい版",
                                MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                        // Up to 60 tries 500 ms apart, about 30 seconds. Each try checks the gate
                        // on the UI thread. If another press holds it for 1.2 seconds, the third
                        // try opens the app.
                        for (var 回 = 0; 回 < 60; 回++)
                        {
                            var 開いた = app.Dispatcher.Invoke(() =>
                            {
                                if (!一回ずつ.CanEnterNow) return false;
                                AppLog.Write("起動：" + id + " を setup の後に自分で開く");
                                Launch(id, 開く);
                                return true;
                            });
                            if (開いた) return;
                            await Task.Delay(500);
                        }
                        AppLog.Write("起動：" + id + " を setup の後に開けなかった（30 秒たっても前の押下の途中）＝もう一度押してもらう");
                    }
                    catch (OperationCanceledException)
                    {
                        // After a timeout the app is not opened, and the failure dialog follows.
                        AppLog.Write("起動：" + id + " の setup が 15 分で終わらない＝自分では開かない");
                        失敗("15 分たっても入れ終わりませんでした。");
                    }
                    catch (InvalidOperationException e)
                    {
                        // This exception is treated like a finished setup: the notice is dismissed
                        // and nothing is opened.
                        AppLog.Write($"起動：{id} の setup を見張れなかった（{e.GetType().Name}）");
                        済ませる();
                    }
                });

                // Runs the caller's 終わり on the UI thread. Does nothing when none was given.
                void 済ませる()
                {
                    if (終わり is not null) app.Dispatcher.Invoke(終わり);
                }

                // The notice is dismissed first. The failure dialog follows only when a 終わり was
                // supplied.
                void 失敗(string 訳)
                {
                    済ませる();
                    if (終わり is not null)
                        app.Dispatcher.Invoke(() => 入れ直しの失敗(window, 訳, 入れる版, exe));
                }
            }

            // The button opens its app through Launch, so it shares the same gate and reporting as
            // the menu buttons.
            void ボタンを足す(System.Windows.Controls.Panel p, string label, string id)
            {
                var ボタン = new System.Windows.Controls.Button
                {
                    Content = label,
                    Margin = new Thickness(0, 4, 0, 4),
                    Padding = new Thickness(8)
                };
                ボタン.Click += (_, _) => Launch(id);
                p.Children.Add(ボタン);
            }

            /// <summary>
            /// 起こしたアプリを見張る。20 秒以内に失敗で終わったら知らせる。PC診断は終わった時に結果を確かめる。
            /// </summary>
            void 見張る(Process child, string id, PcDiagnosticDone.Launch? 診断の回 = null)
            {
                // The process id is logged so the launch can be matched in the logs.
                AppLog.Write($"起動：{id} を起こした（番号 {child.Id}）");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // For the diagnostic app, a separate continuation waits for the real exit.
                        // It measures how long the app stayed open against QuickExit and raises
                        // the change event when CheckFinished returns false.
                        if (DesktopLoginContract.AppCodeOf(id) == "pc-diagnostic")
                        {
                            var 開いた = DateTime.UtcNow;
                            _ = child.WaitForExitAsync().ContinueWith(_ =>
                            {
                                var 長く開いた = DateTime.UtcNow - 開いた >= PcDiagnosticDone.QuickExit;
                                if (!PcDiagnosticDone.CheckFinished(診断の回, DateTime.UtcNow, 長く開いた))
                                    PcDiagnosticDone.RaiseChanged();
                            }, TaskScheduler.Default);
                        }
                        // Only the first 20 seconds are watched. A timeout cancels the wait, and
                        // the empty catch below treats the app as started.
                        using var 待つ = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                        await child.WaitForExitAsync(待つ.Token);
                        AppLog.Write($"起動：{id} が 20 秒以内に終わった（終わり値 {child.ExitCode}）");
                        // An exit with a non-zero code within 20 seconds shows the launch-failed
                        // message on the UI thread.
                        if (child.ExitCode != 0)
                            app.Dispatcher.Invoke(() =>
                                知らせる(AppInstallPlaces.LaunchFailedMessage(MenuLabel(id)), MenuLabel(id)));
                    }
                    catch
                    {
                        // 20 秒たっても動いている時は、開けたものとして何もしない。
                    }
                });
            }
        }
        catch (InvalidDataException)
        {
            // Any InvalidDataException that escaped Start ends here, and the app closes.
            BrilevioDialog.Show("IXVOFEN のアプリが見つかりません。会社の管理者にご連絡ください。",
                "IXVOFEN 起動確認", MessageBoxButton.OK, MessageBoxImage.Warning);
            app.Shutdown();
        }
        catch (Exception e) when (StartupGuard.IsStorageError(e))
        {
            // The storage error is logged with its details before the user sees the plain NAS
            // message.
            AppLog.Error("起動：会社の保存先（NAS）", e);
            BrilevioDialog.Show("会社の保存先（NAS）につながりません。社内のネットワークと NAS の電源を確かめて、もう一度開いてください。",
                LoginTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            app.Shutdown();
        }
        catch (Exception e) { AppLog.Error("起動", e); app.Shutdown(); }
    }

    /// <summary>試験用の保存先。一時フォルダーの中だけを受け付けます。</summary>
    public static string? FixtureAuthRoot(string[] args)
    {
        // The flag needs a value after it. For example, ["--fixture-auth-root"] gives i = 0, and 0
        // + 1 >= 1, so the result is null.
        var i = Array.IndexOf(args, "--fixture-auth-root");
        if (i < 0 || i + 1 >= args.Length) return null;
        var path = Path.GetFullPath(args[i + 1]);
        // The temp path is normalized to end in exactly one separator. A sibling folder then can't
        // pass the prefix test: with temp "C:\T\", "C:\T2\x" is rejected.
        var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // The comparison ignores case. Any path outside temp throws instead of returning null, so
        // a bad value stops the run rather than falling back to the real folder.
        if (!path.StartsWith(temp, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("fixture-auth-root-must-be-temp");
        return path;
    }

}
