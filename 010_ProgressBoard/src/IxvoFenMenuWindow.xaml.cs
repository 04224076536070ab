/*
 * Builds the menu window. The constructor picks the admin or normal layout, fills the greeting,
 * the counts and the AI chat box, and wires the chat box's send handler. Project management and
 * exit record a Choice and close the window. Calendar, AI, policy, logout, help and the two AI
 * input buttons raise events for the subscriber to handle. Each admin button first re-checks the
 * current role through EnsureAdminNow, then opens a modal dialog, and some of them recount their
 * label afterwards. Partner management prefers launching the app registered in the launch
 * manifest, with a session issued for the user, and falls back to an in-process dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LandeRia;
using LandeRia.Storage;
using LandeRia.Wpf;
using AltaRo;
using AltaRo.Wpf;
using JalvoVo;
using ProgressBoard.Views.Admin;

namespace ProgressBoard
{
    public partial class IxvoFenMenuWindow : Window
    {
        /// <summary>
        /// Raised by the matching buttons. The window does nothing else on these clicks, so with no
        /// subscriber the click has no effect.
        /// </summary>
        public event System.EventHandler? CalendarRequested;
        public event System.EventHandler? AiRequested;
        public event System.EventHandler? AiPolicyRequested;
        public event System.EventHandler? LogoutRequested;
        public event System.EventHandler? HelpRequested;
        /// <summary>AI相談の「送る」。引数は入力欄の文面。</summary>
        public event System.EventHandler<string>? AiChatSendRequested;
        /// <summary>相談室の「開く」。引数は入力欄の文面。</summary>
        public event System.EventHandler<string>? AiWorkspaceOpenRequested;

        public IxvoFenMenuWindow() : this(管理者として見る: null)
        {
        }

        /// <summary>
        /// A null argument lets the signed-in user's role decide. True or false forces the admin or
        /// normal layout, but forcing true only shows the panel: each admin button still checks the
        /// real role.
        /// </summary>
        public IxvoFenMenuWindow(bool? 管理者として見る)
        {
            InitializeComponent();
            // 中の相談欄をウィンドウいっぱいに広げる（箱は変えず、中を広げる）。
            MenuAiChatBox.FillArea();
            // 取説（利用方法PDF）があるかで、入口を出す／素直に案内する。
            IxvoFenMenuWindow.ShowManualEntry(ManualPdfButton, ManualPdfNote);
            string account = VisibilityLogic.SignedInUser ?? "";
            // An account containing '@' is shown as a login line, and any other account as a
            // greeting. With no signed-in user the account is empty, so the greeting shows with an
            // empty name.
            GreetingText.Text = account.Contains('@')
                ? $"ログイン中：{VisibilityLogic.SignedInUser}"
                : $"{VisibilityLogic.SignedInUser}さん、こんにちは";
            // 管理者として見るときだけ、管理の入口を出す。
            bool 管理者 = 管理者として見る ?? App.User?.Role == UserRole.Admin;
            AdminItemsPanel.Visibility = 管理者 ? Visibility.Visible : Visibility.Collapsed;
            if (管理者)
            {
                TitleText.Text = "IXVOFEN 管理者メニュー";
                Title = "IXVOFEN 管理者メニュー";
                // The user count is read from the auth folder. The partner line gains a note when
                // a partner app executable is registered, and its count part is empty if the
                // ledger can't be read.
                UserCountText.Text = $"いま {IxvoFenMenuLogic.UserCount(NwsPaths.AuthFolder)}人";
                PartnerCountText.Text = RegisteredPartnerBoardExecutable() is null
                    ? 取引先の件数()
                    : $"{取引先の件数()}　別アプリで開きます";
                ShowAiTokenSummary();
                ShowProjectIntakeSummary();
            }
            ImproveButtons.AttachTo(this, "プロジェクト管理", "NWS-AIメニュー", () => MainWindow.CurrentPerson);
            // メニューの相談欄：いつものAIへ同じ作法で問い合わせる。
            MenuAiChatBox.ShowMessage($"AI：管理者メニューのことを聞けます。例：『取引先を足すには？』");
            // Answers come from SendMenuAiAsync: the chat box shows either the AI text or the
            // failure reason.
            MenuAiChatBox.SendRequested = SendMenuAiAsync;
        }

        /// <summary>管理者メニューの相談欄でAIに渡す役割の指示。</summary>
        private const string MenuAiInstruction =
            "あなたは NWS-AI「プロジェクト管理」の管理者メニューの案内係です。この画面は、プロジェクト管理・マスター・管理者の設定・外部からの登録依頼・取説を開けます。社員の質問に、日本語で、短く具体的に答えてください。分からないことは分からないと言ってください。";

        /// <summary>
        /// A blank or whitespace-only question returns a prompt without calling AiGate. Otherwise
        /// the trimmed question is sent with the fixed instruction, and a failed result returns its
        /// Reason instead of its Text.
        /// </summary>
        private static async System.Threading.Tasks.Task<string> SendMenuAiAsync(string question)
        {
            string q = question.Trim();
            if (q.Length == 0) return "AIへ送る内容を入力してください。";
            var r = await AiGate.聞くAsync(MenuAiInstruction, q);
            return r.Ok ? r.Text : r.Reason;
        }

        /// <summary>
        /// Set only by the project-management and exit buttons through ChoiceFor. It keeps its
        /// default when the window is closed any other way, so the caller reads it after the window
        /// closes.
        /// </summary>
        public IxvoFenMenuChoice Choice { get; private set; }

        /// <summary>プロジェクト管理のマスターを開く（クリックと同じ）。</summary>
        internal void OpenProjectMaster() => ProjectMaster_Click(this, new RoutedEventArgs());

        /// <summary>管理者の設定をこの画面から開けるか。いまは共通ログインの案内だけ。</summary>
        internal const bool CommonAdminReady = false;
        internal const string CommonAdminNotReadyMessage =
            "IXVOFEN 設定・利用者の登録・バックアップ・AI への指示は、共通ログインの「管理者トップ」から行ってください。";
        /// <summary>
        /// Reads App.User at click time, so a role change after the window opened is honoured even
        /// though the panel's visibility was fixed in the constructor.
        /// </summary>
        private bool CanUseAdminItemNow() => CanUseAdminItem(App.User?.Role);
        /// <summary>
        /// Returns false after telling the user. Callers then return at once, so no dialog opens
        /// for non-admins.
        /// </summary>
        private bool EnsureAdminNow()
        {
            if (CanUseAdminItemNow()) return true;
            MessageBox.Show(this, "この操作は管理者だけが実行できます。管理者に依頼してください。", "管理者専用",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>メニュー項目で「管理者専用」と出す条件：役割が管理者のとき。それ以外（未登録・未サインインを含む）は外す。</summary>
        public static bool CanUseAdminItem(UserRole? role) => role == UserRole.Admin;

        private void ProjectManagement_Click(object sender, RoutedEventArgs e)
        {
            Choice = IxvoFenMenuLogic.ChoiceFor(IxvoFenMenuItem.ProjectManagement);
            Close();
        }

        private void ProjectMaster_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminNow()) return;
            // Master data sits beside the board data file. When GetDirectoryName gives null, the
            // current directory "." is used.
            var dir = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
            new BusinessMasterWindow(dir, VisibilityLogic.SignedInUser ?? "") { Owner = this }.ShowDialog();
        }

        private void UsersPermissions_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminNow()) return;
            new ProjectUsersPermissionsWindow { Owner = this }.ShowDialog();
        }

        private void Users_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminNow()) return;
            if (App.User is null) return;
            var window = new NwsUsersWindow(NwsPaths.AuthFolder, App.User.Role, App.User.Id) { Owner = this };
            window.ShowDialog();
            // Recounted after the modal closes, so users added or removed in the dialog show at
            // once.
            UserCountText.Text = $"いま {IxvoFenMenuLogic.UserCount(NwsPaths.AuthFolder)}人";
        }

        private void PartnerMaster_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminNow()) return;
            // The label states which way partners open, based on whether the external app was
            // actually launched this time.
            if (取引先管理をひらく(this))
                PartnerCountText.Text = $"{取引先の件数()}　別アプリで開きます";
            else
                PartnerCountText.Text = 取引先の件数();
        }

        /// <summary>
        /// 取引先管理を開く時の分かれ道。登録された取引先方アプリがいれば、そちらを起動する。
        /// 起動できなければこの画面で取引先の画面を開く（戻り値：別アプリを開いたか）。
        /// </summary>
        public static bool 取引先管理をひらく(Window 親)
        {
            // Any failure reading the manifest or finding the target leaves exe null, which sends
            // control straight to the in-process dialog.
            string? exe = null;
            try
            {
                exe = AppLaunchManifest.Load(AppContext.BaseDirectory)
                    .Target(AppContext.BaseDirectory, "brilevio.partnerboard").ExecutablePath;
            }
            catch { }

            if (exe is not null)
            {
                try
                {
                    // With a signed-in user, a 12-hour session for the partner target is issued
                    // and handed to the launcher. It comes from the broker's authority when there
                    // is one, or else from a SQLite authority over the freshly initialised local
                    // auth database. Without a user, the executable is simply started through the
                    // shell.
                    if (App.User is not null)
                    {
                        var db = new AuthDatabase(NwsPaths.AuthFolder, "landeria.db");
                        db.Initialize();
                        IssuedAuthSession session = (App.BrokerLogin?.Authority ?? new SqliteAuthSessionAuthority(db, null))
                            .Issue(App.User.Id, "brilevio.partnerboard", TimeSpan.FromHours(12));
                        AuthenticatedAppLauncher.Launch(
                            AppLaunchManifest.Load(AppContext.BaseDirectory).Target(AppContext.BaseDirectory, "brilevio.partnerboard"),
                            session, null, null);
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                    }
                    // Both launch paths return true. Any exception from the auth database, from
                    // issuing the session or from the launch falls through to the dialog below.
                    return true;
                }
                catch (Exception)
                {
                    // 起動できなければ、この画面で開く。
                }
            }

            try
            {
                new PartnerWindow(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", MainWindow.CurrentPerson) { Owner = 親 }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show(親, "取引先の画面を開けませんでした。もう一度お試しください。\n" + ex.Message, "取引先",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // False means the in-process dialog was used or failed to open. An opening failure is
            // shown as a warning rather than thrown.
            return false;
        }

        /// <summary>登録された取引先方アプリの実行ファイル。無いときは null。</summary>
        private static string? RegisteredPartnerBoardExecutable()
        {
            // The same lookup as in 取引先管理をひらく, used here only to choose the count label. Any error
            // counts as no app registered.
            try { return AppLaunchManifest.Load(AppContext.BaseDirectory)
                .Target(AppContext.BaseDirectory, "brilevio.partnerboard").ExecutablePath; }
            catch { return null; }
        }

        private static string 取引先の件数()
        {
            try
            {
                string folder = Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
                string path = PartnerMaster.台帳の場所(folder);
                // Counts the items in the ledger found from the data folder. Any error yields an
                // empty string, so the label goes blank instead of failing the window.
                return $"いま {PartnerMaster.Load(path).Items.Count} 件";
            }
            catch (Exception) { return ""; }
        }

        private void AiToken_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminNow()) return;
            new AiTokenWindow("プロジェクト管理") { Owner = this }.ShowDialog();
            ShowAiTokenSummary();
        }

        private void ShowAiTokenSummary()
        {
            try
            {
                var 上限 = IxvoFenLimit.Load("プロジェクト管理");
                var 使い = NwsUsage.Load("プロジェクト管理");
                DateTime いま = DateTime.Now;
                // Calendar-month limits count from the first of this month at 00:00; for example,
                // on the 17th at 15:00 counting starts on the 1st. Other kinds ask the limit for
                // its own start.
                DateTime 始め = 上限.どう数える == IxvoFenLimit.区切り.暦月 ? new DateTime(いま.Year, いま.Month, 1) : 上限.数え始め(いま);
                // Records whose At text doesn't parse are skipped. Both ends of the window are
                // inclusive, so records stamped later than now are left out.
                System.Collections.Generic.List<UsageRecord> 数え = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(使い.Records,
                    r => DateTime.TryParse(r.At, out var 日) && 日 >= 始め && 日 <= いま));
                // Shows the call count and the summed EffectiveTokens with thousands separators,
                // then the limit's description. Any load error blanks the line.
                AiTokenSubText.Text = $"{数え.Count} 回　{System.Linq.Enumerable.Sum(数え, r => r.EffectiveTokens):N0} トークン　／　{上限.説明}";
            }
            catch (Exception) { AiTokenSubText.Text = ""; }
        }

        /// <summary>管理者の設定。いまは共通ログインの「管理者トップ」へ案内する。</summary>
        private async void CommonAdmin_Click(object? sender, RoutedEventArgs e)
        {
            // After the role check, it only shows the message that sends users to the common
            // login's admin top.
            if (!EnsureAdminNow()) return;
            MessageBox.Show(this, CommonAdminNotReadyMessage, "管理者の設定",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // === 外部からの登録依頼 ===================================

        /// <summary>依頼の置き場。決まっていないときは空。</summary>
        private static string IntakeRoot()
        {
            string root = NwsPaths.SessionRoot ?? "";
            // The session root wins. When it is blank, the NWS_AI_DATA environment variable is
            // used. When that is also unset the result is empty, which hides the intake entry and
            // stops the click.
            return string.IsNullOrWhiteSpace(root) ? Environment.GetEnvironmentVariable("NWS_AI_DATA") ?? "" : root;
        }

        /// <summary>入口。未対応の環境では畳んだまま。未処理の件数は依頼の箱を見て出す。</summary>
        private void ShowProjectIntakeSummary()
        {
            string root = IntakeRoot();
            // The entry is collapsed rather than showing zero, because without a root there is no
            // request box to read.
            if (string.IsNullOrWhiteSpace(root)) { ProjectIntakeButton.Visibility = Visibility.Collapsed; return; }
            ProjectIntakeButton.Visibility = Visibility.Visible;
            ProjectIntakeCountText.Text = $"外部からの登録依頼（{ProjectIntakePendingCount(root)}件）";
        }

        private static int ProjectIntakePendingCount(string root)
        {
            // Any error while listing pending requests counts as zero, so the label shows 0
            // instead of failing.
            try { return NwsProjectIntake.ListPending(root).Count; } catch { return 0; }
        }

        private void ProjectIntake_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdminNow()) return;
            string root = IntakeRoot();
            if (string.IsNullOrWhiteSpace(root))
            {
                MessageBox.Show(this, "会社の置き場が決まっていないため開けません。", "外部からの登録依頼",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var who = VisibilityLogic.SignedInUser;
            // Falls back to the board's current person when no signed-in name is available.
            string person = (who is { Length: > 0 }) ? who : MainWindow.CurrentPerson;
            // The dialog gets CreateAndRefreshAsync as its creation callback, and the pending
            // count is read again after the dialog closes.
            new ProjectIntakeWindow(root, person, CreateAndRefreshAsync) { Owner = this }.ShowDialog();
            ProjectIntakeCountText.Text = $"外部からの登録依頼（{ProjectIntakePendingCount(root)}件）";
        }

        /// <summary>依頼からプロジェクトを作り、できたら開いている板を読み直す。</summary>
        private static async System.Threading.Tasks.Task<(bool, string, Guid)> CreateAndRefreshAsync(
            string title, string summary, string partnerId, string requestedBy)
        {
            var result = await ProgressBoard.Infrastructure.Project.ProjectIntakeProjectCreation.CreateAsync(title, summary, partnerId, requestedBy);
            // Item1 is the success flag. The open board is reloaded only on success and only if a
            // MainWindow instance exists, and the tuple is passed back to the dialog as it is.
            if (result.Item1)
                MainWindow.Instance?.RefreshBoardAfterExternalIntakeImport();
            return result;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Choice = IxvoFenMenuLogic.ChoiceFor(IxvoFenMenuItem.Exit);
            Close();
        }

        private void Calendar_Click(object sender, RoutedEventArgs e) => CalendarRequested?.Invoke(this, System.EventArgs.Empty);

        private void Ai_Click(object sender, RoutedEventArgs e) => AiRequested?.Invoke(this, System.EventArgs.Empty);

        private void AiPolicy_Click(object sender, RoutedEventArgs e) => AiPolicyRequested?.Invoke(this, System.EventArgs.Empty);

        private void Logout_Click(object sender, RoutedEventArgs e) => LogoutRequested?.Invoke(this, System.EventArgs.Empty);

        private void Help_Click(object sender, RoutedEventArgs e) => HelpRequested?.Invoke(this, System.EventArgs.Empty);

        /// <summary>メニューの［利用方法］。利用方法PDF を開く。</summary>
        private void ManualDocument_Click(object sender, RoutedEventArgs e) => ManualDocument.Open(this);

        /// <summary>
        /// 取説（利用方法PDF）の入口の見せ方。PDF があれば入口を出し、無ければ案内の1行を出す。
        /// </summary>
        internal static void ShowManualEntry(Button button, TextBlock? note = null)
        {
            // HasPdf decides both controls. With a PDF the button shows and the note hides;
            // without one the button collapses and the note points users to each screen's
            // top-right button.
            bool ある = ManualDocument.HasPdf(null);
            button.Visibility = ある ? Visibility.Visible : Visibility.Collapsed;
            if (note is not null)
            {
                note.Text = "使い方は、各画面の右上の［利用方法］ボタンでご覧になれます。";
                note.Visibility = ある ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>AI相談「送る」。入力欄の文面を知らせる。</summary>
        private void AiChatSend_Click(object sender, RoutedEventArgs e)
        {
            // The raw input text is passed on, including empty text; trimming or rejecting it is
            // left to the subscriber.
            AiChatSendRequested?.Invoke(this, AiChatInput.Text);
        }

        /// <summary>相談室「開く」。入力欄の文面を知らせる。</summary>
        private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
        {
            AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);
        }
    }
}
