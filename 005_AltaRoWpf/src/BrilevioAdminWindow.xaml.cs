/*
 * Runs a modal admin window that loads folder, name, plugin and usage settings for the given app
 * name, shows them in controls, and writes them back only on explicit actions. Edits stay in the
 * controls until ReadBoxes copies them into the in-memory settings objects; every action button
 * calls it first, so checks see unsaved input. Save_Click saves the authentication policy through
 * the optional gateway first and stops if that fails, then blocks on any check message starting
 * with ★, and otherwise saves the settings and redraws everything through Show. Backup, relocation
 * and the backup plan are handled by separate helper classes, and the plan is saved as soon as a
 * plan control changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AltaRo.Wpf
{
    /// <summary>管理者の設定の画面です。アプリ名は決めうちにしていません。</summary>
    public partial class BrilevioAdminWindow : Window
    {
        /// <summary>
        /// Raised with the sender and, for the two string events, the raw text of the matching
        /// input box; the window does nothing else with these requests.
        /// </summary>
        public event EventHandler OpenAuditRequested;
        public event EventHandler<string> AiChatSendRequested;
        public event EventHandler<string> AiWorkspaceOpenRequested;

        /// <summary>
        /// Shared by all windows; text and messages starting with ★ are drawn in Red in several
        /// places below.
        /// </summary>
        private static readonly Brush Red = new SolidColorBrush(Color.FromRgb(180, 35, 35));
        private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(46, 125, 87));
        private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(105, 114, 126));
        private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(186, 117, 23));

        private readonly string appName;
        private readonly IAuthenticationPolicyUiGateway authenticationPolicyGateway;
        /// <summary>
        /// Last snapshot read or returned by a successful save; null when reading failed, which
        /// makes SaveAuthenticationPolicy refuse to save.
        /// </summary>
        private AuthenticationPolicyUiState authenticationPolicyState;
        /// <summary>
        /// Kept after a failed or rejected save so that the next attempt sends the same operation
        /// id, and cleared only after a successful or replayed save.
        /// </summary>
        private Guid? pendingAuthenticationPolicyOperationId;
        private NwsFolders folders;
        private NwsNames names;
        private BrilevioPlugins plugins;
        private NwsUsage usage;
        private readonly List<CheckBox> pluginBoxes = new List<CheckBox>();
        /// <summary>
        /// True while ShowPlan writes plan values into the controls, so Plan_Changed ignores the
        /// change events that this causes.
        /// </summary>
        private bool planLoading;
        private BrilevioBackupSchedule plan = new BrilevioBackupSchedule();

        public BrilevioAdminWindow(string appName, IAuthenticationPolicyUiGateway authenticationPolicyGateway = null)
        {
            this.appName = appName;
            this.authenticationPolicyGateway = authenticationPolicyGateway;
            // Controls must exist before anything below writes to them, and the settings must be
            // loaded before Show reads them.
            InitializeComponent();

            folders = NwsFolders.Load(appName);
            names = NwsNames.Load(appName);
            plugins = BrilevioPlugins.Load(appName);
            usage = NwsUsage.Load(appName);

            TitleText.Text = "管理者の設定　－　" + appName;
            var (where, from) = NwsPaths.Decide(appName);
            SubText.Text = $"設定の置き場所：{where}　（{Explain(from)}）";

            // The tone boxes need their items before Show selects the saved tones in them.
            FillTones();
            Show();
        }

        private static string Explain(NwsPaths.Source from)
        {
            switch (from)
            {
                case NwsPaths.Source.EnvironmentVariable: return "環境変数で指定されています";
                case NwsPaths.Source.DevMarker: return "開発中の印が見つかりました";
                default: return "この端末の共有フォルダです";
            }
        }

        /// <summary>
        /// Called once from the constructor; calling it again would attach a second
        /// SelectionChanged handler to each box.
        /// </summary>
        private void FillTones()
        {
            foreach (var box in new ComboBox[] { PrimaryToneBox, SecondaryToneBox })
            {
                box.Items.Clear();
                foreach (var t in NwsTone.All) box.Items.Add(t);
                // Both boxes redraw the sample, but ShowToneSample reads only the primary box.
                box.SelectionChanged += (_, _) => ShowToneSample();
            }
        }

        /// <summary>
        /// Redraws every section from the in-memory settings objects and also re-reads the
        /// authentication policy from the gateway.
        /// </summary>
        private void Show()
        {
            ShowAuthenticationPolicy();
            MainFolderBox.Text = folders.MainFolder;
            BackupFolderBox.Text = folders.BackupFolder;
            FreeGbBox.Text = folders.FreeSpaceWarningGb.ToString();
            FreeSpaceText.Text = folders.CheckFreeSpace() ?? "";
            TreeText.Text = TreeSample();

            PrimaryNameBox.Text = names.PrimaryProfile.Name;
            PrimaryTitleBox.Text = names.PrimaryProfile.Title;
            PrimaryToneBox.SelectedItem = names.PrimaryProfile.Tone;
            SecondaryNameBox.Text = names.SecondaryProfile.Name;
            SecondaryTitleBox.Text = names.SecondaryProfile.Title;
            SecondaryToneBox.SelectedItem = names.SecondaryProfile.Tone;
            OwnerNameBox.Text = names.Owner;
            ShowToneSample();

            PluginPanel.Children.Clear();
            pluginBoxes.Clear();
            foreach (var p in plugins.Items)
            {
                var back = new CheckBox
                {
                    Content = $"{p.Name}　（1回 約{p.TokensPerUse:N0} トークン"
                              + (p.MonthlyLimit > 0 ? $"／月 {p.MonthlyLimit} 回まで" : "")
                              + (p.SendsOutside ? "／★外部へ通信します" : "") + "）",
                    IsChecked = p.IsEnabled,
                    Margin = new Thickness(0, 4, 0, 0),
                    Tag = p.Id,
                };
                pluginBoxes.Add(back);
                PluginPanel.Children.Add(back);
                PluginPanel.Children.Add(new TextBlock
                {
                    Text = "　　" + p.Description,
                    FontSize = 12, Foreground = Gray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            ShowWorks();

            YenBox.Text = plugins.YenPer1000Tokens > 0 ? plugins.YenPer1000Tokens.ToString() : "";
            ShowCostBox.IsChecked = plugins.ShowCostToUsers;
            UsageText.Text = usage.AdminLine(DateTime.Now, plugins);
            ShowProblems();
            ShowHealth();
        }

        private void ShowAuthenticationPolicy()
        {
            // Hidden when there is no gateway or it cannot read; the early return then leaves the
            // controls and the stored state untouched.
            AuthenticationPolicySection.Visibility = authenticationPolicyGateway?.CanRead == true ? Visibility.Visible : Visibility.Collapsed;
            if (AuthenticationPolicySection.Visibility != Visibility.Visible)
                return;
            try
            {
                authenticationPolicyState = authenticationPolicyGateway.Read();
                RequireMfaBox.IsChecked = authenticationPolicyState.RequireMfa;
                MaxFailedAttemptsBox.Text = authenticationPolicyState.MaxFailedAttempts.ToString();
                LockoutMinutesBox.Text = authenticationPolicyState.LockoutMinutes.ToString();
                // Values stay visible but cannot be edited when the gateway reports no write
                // permission.
                RequireMfaBox.IsEnabled = authenticationPolicyGateway.CanWrite;
                MaxFailedAttemptsBox.IsEnabled = authenticationPolicyGateway.CanWrite;
                LockoutMinutesBox.IsEnabled = authenticationPolicyGateway.CanWrite;
                AuthenticationPolicyStatusText.Text = $"認証設定 v{authenticationPolicyState.AuthPolicyVersion} / MFA v{authenticationPolicyState.MfaPolicyVersion} / ロック v{authenticationPolicyState.LockoutPolicyVersion}";
                AuthenticationPolicyStatusText.Foreground = Gray;
            }
            catch (Exception ex)
            {
                authenticationPolicyState = null;
                AuthenticationPolicyStatusText.Text = "認証設定を読み込めませんでした。" + ex.Message;
                AuthenticationPolicyStatusText.Foreground = Red;
            }
        }

        /// <summary>
        /// Returns true when nothing blocks the rest of saving: either there is no visible policy
        /// section, or the gateway committed or replayed the save. Returns false after writing a
        /// red status, so Save_Click stops before saving any other setting.
        /// </summary>
        private bool SaveAuthenticationPolicy()
        {
            if (authenticationPolicyGateway == null || AuthenticationPolicySection.Visibility != Visibility.Visible)
                return true;
            // Accepted ranges are 1 to 100 inclusive for failed attempts and 1 to 10080 inclusive
            // for lockout minutes; for example "0", " 101" or "abc" in the attempts box fails here
            // and no gateway call is made.
            if (!authenticationPolicyGateway.CanWrite || authenticationPolicyState == null || !int.TryParse(MaxFailedAttemptsBox.Text.Trim(), out var maxFailed) ||
                maxFailed < 1 || maxFailed > 100 || !int.TryParse(LockoutMinutesBox.Text.Trim(), out var lockout) || lockout < 1 || lockout > 10080)
            {
                AuthenticationPolicyStatusText.Text = "認証設定を変更できません。入力と権限を確認してください。";
                AuthenticationPolicyStatusText.Foreground = Red;
                return false;
            }
            // Example: the first attempt creates a new id and the gateway throws; the id stays in
            // the field, so the next click sends the same id and the gateway can answer with
            // Replayed instead of applying the change twice.
            var operationId = pendingAuthenticationPolicyOperationId ?? Guid.NewGuid();
            pendingAuthenticationPolicyOperationId = operationId;
            AuthenticationPolicyUiSaveResult result;
            try
            {
                result = authenticationPolicyGateway.Save(new AuthenticationPolicyUiSaveRequest(
                    RequireMfaBox.IsChecked == true, maxFailed, lockout,
                    authenticationPolicyState.AuthPolicyVersion, authenticationPolicyState.MfaPolicyVersion, authenticationPolicyState.LockoutPolicyVersion,
                    pendingAuthenticationPolicyOperationId.Value));
            }
            catch (Exception ex)
            {
                AuthenticationPolicyStatusText.Text = "認証設定を保存できませんでした。入力は保持しています。" + ex.Message;
                AuthenticationPolicyStatusText.Foreground = Red;
                return false;
            }
            // A Cancelled result, or one without a current state, is a failure here even when
            // Committed or Replayed is set, and the message from the gateway is shown in red.
            if ((!result.Committed && !result.Replayed) || result.Current == null)
            {
                AuthenticationPolicyStatusText.Text = result.Message;
                AuthenticationPolicyStatusText.Foreground = Red;
                return false;
            }
            // Taking the returned state means the next save sends the versions that came after
            // this change.
            authenticationPolicyState = result.Current;
            pendingAuthenticationPolicyOperationId = null;
            AuthenticationPolicyStatusText.Text = result.Message;
            AuthenticationPolicyStatusText.Foreground = Green;
            return true;
        }

        /// <summary>
        /// Shows the layout under the main folder using the current year and the next year.
        /// </summary>
        private string TreeSample()
        {
            if (folders.MainFolder.Length == 0) return "（メインフォルダを決めると、ここに形が出ます）";
            var y = DateTime.Now.Year;
            return folders.MainFolder + "\n"
                 + $"    {y}\n"
                 + $"        顧客\n"
                 + $"        自社\n"
                 + $"        その他\n"
                 + $"    {y + 1}\n"
                 + "        …";
        }

        private void ShowToneSample()
        {
            // Does nothing until the primary box has a string selected, which Show sets from the
            // saved tone.
            if (!(PrimaryToneBox.SelectedItem is string tone)) return;
            // The {0} placeholder in the returned text is filled with 5 to make the example.
            ToneSampleText.Text = "例：" + NwsTone.Say(tone, "未返信がたまった").Replace("{0}", "5");
        }

        private void ShowHealth()
        {
            HealthPanel.Children.Clear();
            IReadOnlyList<NwsHealth.状態> states;
            // A failure while collecting the states replaces the whole list with one gray line.
            try { states = NwsHealth.調べる(appName); }
            catch (Exception) { HealthPanel.Children.Add(new TextBlock { Text = "状態を見られませんでした", Foreground = Gray }); return; }

            foreach (var s in states)
            {
                // Each row has three columns: 22 pixels for the mark, 120 for the name, and the
                // rest for the wrapped body text.
                var row = new System.Windows.Controls.Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(22) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(120) });
                row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
                // Anything other than よい or 気をつける is shown as ★ in red.
                var (mark, brush) = s.しるし == NwsHealth.印.よい ? ("○", Green)
                                  : s.しるし == NwsHealth.印.気をつける ? ("△", Amber) : ("★", Red);
                row.Children.Add(new TextBlock { Text = mark, Foreground = brush, FontWeight = FontWeights.Bold });
                var name = new TextBlock { Text = s.名前, Foreground = Gray };
                System.Windows.Controls.Grid.SetColumn(name, 1);
                row.Children.Add(name);
                var body = new TextBlock { Text = s.中身, TextWrapping = TextWrapping.Wrap,
                                           Foreground = s.しるし == NwsHealth.印.よい ? Gray : brush };
                System.Windows.Controls.Grid.SetColumn(body, 2);
                row.Children.Add(body);
                HealthPanel.Children.Add(row);
            }
        }

        private void HealthRefresh_Click(object sender, RoutedEventArgs e) => ShowHealth();

        private void OpenAudit_Click(object sender, RoutedEventArgs e)
            => OpenAuditRequested?.Invoke(this, EventArgs.Empty);

        private void AiChatSend_Click(object sender, RoutedEventArgs e)
            => AiChatSendRequested?.Invoke(this, AiChatInput.Text);

        private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
            => AiWorkspaceOpenRequested?.Invoke(this, AiWorkspaceInput.Text);

        /// <summary>
        /// Collects the folder and name check messages plus the free-space message, which is added
        /// only when CheckFreeSpace returns a non-null value. Messages starting with ★ are red, and
        /// the whole box is collapsed when the list is empty.
        /// </summary>
        private void ShowProblems()
        {
            var all = new List<string>();
            all.AddRange(folders.Check());
            all.AddRange(names.Check());
            var space = folders.CheckFreeSpace();
            if (space != null) all.Add(space);

            ProblemPanel.Children.Clear();
            foreach (var p in all)
            {
                ProblemPanel.Children.Add(new TextBlock
                {
                    Text = "・" + p,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = p.StartsWith('★') ? Red : Gray,
                });
            }
            ProblemBox.Visibility = all.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowWorks()
        {
            var root = folders.WorksRoot(appName);
            // Without a main folder the works root is still shown, with a ★ note added to it.
            WorksRootText.Text = folders.MainFolder.Length > 0 ? root
                : root + "　（★メインフォルダをまだ決めていないので、この端末に置いています）";

            WorksPanel.Children.Clear();
            var people = folders.PeopleWithWorks(appName);
            if (people.Count == 0)
            {
                WorksPanel.Children.Add(new TextBlock
                {
                    Text = "まだ誰の制作物もありません。［制作物のフォルダを開く］から入れてください。",
                    Foreground = Gray, TextWrapping = TextWrapping.Wrap,
                });
            }
            foreach (var person in people)
            {
                var (count, bytes) = folders.WorksSize(appName, person);
                WorksPanel.Children.Add(new TextBlock
                {
                    Text = $"　{person}　{count} 件　{bytes / 1024 / 1024:N1} MB",
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            BackupStatusText.Text = folders.BackupFolder.Length == 0
                ? "★バックアップ先を決めてください。決めるまでバックアップは取れません。"
                : BrilevioBackup.StatusLine(folders.BackupFolder);
            // Red both when no backup folder is set and when the status line from the backup class
            // starts with ★.
            BackupStatusText.Foreground = folders.BackupFolder.Length == 0 || BackupStatusText.Text.StartsWith('★') ? Red : Gray;
            // This also re-enables the button that Backup_Click disables before running.
            BackupButton.IsEnabled = folders.BackupFolder.Length > 0;

            ShowPlan();
            ShowDeletedKeep();
        }

        /// <summary>
        /// Reloads the plan from storage, replacing any unsaved plan object, and fills the plan
        /// controls from it.
        /// </summary>
        private void ShowPlan()
        {
            planLoading = true;
            plan = BrilevioBackupSchedule.Load(appName);

            // The hour and minute items are added only on the first call, because ShowWorks can
            // run this many times.
            if (PlanHourBox.Items.Count == 0)
            {
                for (int h = 0; h <= 23; h++) PlanHourBox.Items.Add($"{h:00}");
                PlanMinuteBox.Items.Add("00");
                PlanMinuteBox.Items.Add("30");
            }

            PlanNoneRadio.IsChecked = plan.どうする == BrilevioBackupSchedule.やり方.なし;
            PlanDailyRadio.IsChecked = plan.どうする == BrilevioBackupSchedule.やり方.毎日;
            PlanWeeklyRadio.IsChecked = plan.どうする == BrilevioBackupSchedule.やり方.週ごと;

            PlanSunBox.IsChecked = plan.曜日.Contains(DayOfWeek.Sunday);
            PlanMonBox.IsChecked = plan.曜日.Contains(DayOfWeek.Monday);
            PlanTueBox.IsChecked = plan.曜日.Contains(DayOfWeek.Tuesday);
            PlanWedBox.IsChecked = plan.曜日.Contains(DayOfWeek.Wednesday);
            PlanThuBox.IsChecked = plan.曜日.Contains(DayOfWeek.Thursday);
            PlanFriBox.IsChecked = plan.曜日.Contains(DayOfWeek.Friday);
            PlanSatBox.IsChecked = plan.曜日.Contains(DayOfWeek.Saturday);

            // 時 is clamped to 0 to 23 before it is used as the hour box index, and 分 maps to index
            // 1 ("30") when it is 30 or more, otherwise to index 0; for example 分 = 45 selects
            // "30".
            PlanHourBox.SelectedIndex = Math.Clamp(plan.時, 0, 23);
            PlanMinuteBox.SelectedIndex = plan.分 >= 30 ? 1 : 0;
            planLoading = false;
            UpdatePlanEnabled();
        }

        /// <summary>
        /// The time panel is enabled for any choice but none, and the day panel only for weekly.
        /// The summary is built from the plan object, not from the radio buttons, so Plan_Changed
        /// must update the plan before calling this.
        /// </summary>
        private void UpdatePlanEnabled()
        {
            var on = !(PlanNoneRadio.IsChecked == true);
            PlanTimePanel.IsEnabled = on;
            PlanDayPanel.IsEnabled = PlanWeeklyRadio.IsChecked == true;
            PlanSummaryText.Text = plan.どうする == BrilevioBackupSchedule.やり方.なし
                ? "いまは取りません。★お決めになるまで、こちらから勝手には取りません。"
                : "予定：" + plan.説明 + (plan.最後に取った日.Length > 0 ? "　／　最後に取った日：" + plan.最後に取った日 : "");
            PlanSummaryText.Foreground = plan.説明.StartsWith('★') ? Red : Gray;
        }

        private void Plan_Changed(object sender, RoutedEventArgs e)
        {
            // Events raised while ShowPlan fills the controls, or before the window has loaded,
            // must not overwrite or save the plan.
            if (planLoading || !IsLoaded) return;
            plan.どうする = PlanDailyRadio.IsChecked == true ? BrilevioBackupSchedule.やり方.毎日
                      : PlanWeeklyRadio.IsChecked == true ? BrilevioBackupSchedule.やり方.週ごと
                      : BrilevioBackupSchedule.やり方.なし;
            // The list is rebuilt from the checkboxes each time, so an unchecked day is dropped.
            plan.曜日 = new List<DayOfWeek>();
            if (PlanSunBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Sunday);
            if (PlanMonBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Monday);
            if (PlanTueBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Tuesday);
            if (PlanWedBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Wednesday);
            if (PlanThuBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Thursday);
            if (PlanFriBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Friday);
            if (PlanSatBox.IsChecked == true) plan.曜日.Add(DayOfWeek.Saturday);
            // 12 is used when no hour item is selected.
            plan.時 = PlanHourBox.SelectedIndex < 0 ? 12 : PlanHourBox.SelectedIndex;
            plan.分 = PlanMinuteBox.SelectedIndex == 1 ? 30 : 0;
            // A save failure is ignored, and the summary still shows the plan as edited.
            try { plan.Save(appName); } catch (Exception) { }
            UpdatePlanEnabled();
        }

        private void ShowDeletedKeep()
        {
            if (folders.BackupFolder.Length == 0)
            {
                DeletedKeepText.Text = "バックアップ先を決めると使えるようになります。";
                DeletedKeepText.Foreground = Gray;
                OpenDeletedButton.IsEnabled = false;
                return;
            }
            var count = BrilevioBackup.退避した数(folders.BackupFolder);
            var days = BrilevioBackup.退避した日(folders.BackupFolder);
            // The count and day list come from the backup class; the first entry of the day list
            // is shown as the newest day.
            DeletedKeepText.Text = count == 0
                ? "いまのところ、取っておいたファイルはありません。"
                : $"取っておいたファイル：{count} 件（{days.Count} 日ぶん／新しい日：{days[0]}）";
            DeletedKeepText.Foreground = Gray;
            OpenDeletedButton.IsEnabled = count > 0;
        }

        private void OpenDeleted_Click(object sender, RoutedEventArgs e)
        {
            // Reading the boxes first lets an unsaved backup folder typed into the box be used.
            ReadBoxes();
            if (folders.BackupFolder.Length == 0) return;
            var root = System.IO.Path.Combine(folders.BackupFolder, "削除");
            try
            {
                System.IO.Directory.CreateDirectory(root);
                // UseShellExecute must be true for a folder path to be opened by the shell instead
                // of being started as a program; any failure here is ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = root, UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private void Backup_Click(object sender, RoutedEventArgs e)
        {
            // The boxes are copied into the settings objects but not saved, so an unsaved backup
            // folder is used for this run only.
            ReadBoxes();
            var source = folders.WorksRoot(appName);
            var problems = BrilevioBackup.CheckBefore(source, folders.BackupFolder);
            if (problems.Count > 0)
            {
                BackupResultText.Text = string.Join("\n", problems.Select(p => "・" + p));
                BackupResultText.Foreground = Red;
                return;
            }
            var ok = MessageBox.Show(this,
                source + "\n　↓ 写します\n" + folders.BackupFolder + "\n\n★元のフォルダはそのままです。日付のフォルダへ写します。\n進めますか。",
                "バックアップ", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (ok != MessageBoxResult.OK) return;

            // The button stays disabled after a run until ShowWorks re-enables it, which it does
            // only when a backup folder is set.
            BackupButton.IsEnabled = false;
            BackupResultText.Text = "写しています…";
            BackupResultText.Foreground = Gray;
            var r = BrilevioBackup.Run(source, folders.BackupFolder);
            BackupResultText.Text = r.Message;
            BackupResultText.Foreground = r.Success ? Green : Red;
            if (r.Success)
            {
                // Only a successful run records the time in the plan; a failure to save the plan
                // is ignored.
                try { plan.取りました(DateTime.Now); plan.Save(appName); } catch (Exception) { }
            }
            // Redraws the works list, the backup status, the plan and the kept files so they
            // reflect this run.
            ShowWorks();
        }

        private void OpenWorks_Click(object sender, RoutedEventArgs e)
        {
            ReadBoxes();
            var root = folders.WorksRoot(appName);
            // Creating the folder is inside the try, so a folder that cannot be made is reported
            // like one that cannot be opened.
            try
            {
                System.IO.Directory.CreateDirectory(root);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = root,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                BackupResultText.Text = "フォルダを開けませんでした。" + ex.Message;
                BackupResultText.Foreground = Red;
            }
        }

        private void PickMain_Click(object sender, RoutedEventArgs e) => Pick(MainFolderBox, "資料フォルダ");
        private void PickBackup_Click(object sender, RoutedEventArgs e) => Pick(BackupFolderBox, "バックアップ先");
        private void PickMove_Click(object sender, RoutedEventArgs e) => Pick(MoveToBox, "移す先");

        /// <summary>
        /// After a folder is picked the settings objects are refreshed, so the problems, free space
        /// and tree sample reflect the new path before anything is saved. The move target box is
        /// not read by ReadBoxes, so picking it only changes that box.
        /// </summary>
        private void Pick(TextBox target, string what)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = what + "を選んでください",
                InitialDirectory = System.IO.Directory.Exists(target.Text) ? target.Text : "",
            };
            if (dlg.ShowDialog(this) != true) return;
            target.Text = dlg.FolderName;
            ReadBoxes();
            ShowProblems();
            FreeSpaceText.Text = folders.CheckFreeSpace() ?? "";
            TreeText.Text = TreeSample();
        }

        /// <summary>
        /// Copies the controls into the in-memory settings objects without saving them. Invalid or
        /// non-positive free-space input keeps the previous value, while invalid or non-positive
        /// yen input becomes 0; for example "-5" gives 0. The profile titles are trimmed but the
        /// names and the owner are not.
        /// </summary>
        private void ReadBoxes()
        {
            folders.MainFolder = MainFolderBox.Text.Trim();
            folders.BackupFolder = BackupFolderBox.Text.Trim();
            if (int.TryParse(FreeGbBox.Text.Trim(), out var gb) && gb > 0) folders.FreeSpaceWarningGb = gb;

            names.PrimaryProfile.Name = PrimaryNameBox.Text;
            names.PrimaryProfile.Title = PrimaryTitleBox.Text.Trim();
            if (PrimaryToneBox.SelectedItem is string p1) names.PrimaryProfile.Tone = p1;
            names.SecondaryProfile.Name = SecondaryNameBox.Text;
            names.SecondaryProfile.Title = SecondaryTitleBox.Text.Trim();
            if (SecondaryToneBox.SelectedItem is string p2) names.SecondaryProfile.Tone = p2;
            names.Owner = OwnerNameBox.Text;

            foreach (var back in pluginBoxes)
            {
                // Each checkbox carries the plugin id in Tag; a checkbox whose id no longer
                // matches any plugin is skipped.
                var p = plugins.Find((string)back.Tag);
                if (p != null) p.IsEnabled = back.IsChecked == true;
            }
            plugins.ShowCostToUsers = ShowCostBox.IsChecked == true;
            plugins.YenPer1000Tokens = decimal.TryParse(YenBox.Text.Trim(), out var yen) && yen > 0 ? yen : 0;
        }

        /// <summary>
        /// The move button is enabled only when this check finds no problems, so Move_Click
        /// normally follows a passing check.
        /// </summary>
        private void CheckMove_Click(object sender, RoutedEventArgs e)
        {
            ReadBoxes();
            var problems = BrilevioRelocate.CheckBeforeMove(folders.MainFolder, MoveToBox.Text.Trim(), folders.BackupFolder);
            if (problems.Count > 0)
            {
                MoveText.Text = string.Join("\n", problems.Select(p => "・" + p));
                MoveText.Foreground = Red;
                MoveButton.IsEnabled = false;
                return;
            }
            var bytes = BrilevioRelocate.TotalBytes(folders.MainFolder);
            MoveText.Text = $"移せます。{bytes / 1024 / 1024:N0} MB を写します。\n"
                          + "★元のフォルダは消しません。写して、1つずつ突き合わせます。";
            MoveText.Foreground = Gray;
            MoveButton.IsEnabled = true;
        }

        private void Move_Click(object sender, RoutedEventArgs e)
        {
            ReadBoxes();
            // The move target is taken from the box as it is now, not from the earlier check.
            var newFolder = MoveToBox.Text.Trim();
            var ok = MessageBox.Show(this,
                $"{folders.MainFolder}\n　↓ 写します\n{newFolder}\n\n"
              + "★元のフォルダは消しません。写して、1つずつ突き合わせます。\n"
              + "終わったら、設定を新しい場所へ向けます。\n\n進めますか。",
                "まるごと移設", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (ok != MessageBoxResult.OK) return;

            MoveButton.IsEnabled = false;
            MoveText.Text = "写しています…";
            MoveText.Foreground = Gray;
            // On failure the message is followed by at most the first 10 mismatches, and the
            // button is enabled again so the move can be retried.
            var r = BrilevioRelocate.CopyAndVerify(folders.MainFolder, newFolder);
            if (!r.Success)
            {
                MoveText.Text = r.Message +
                                (r.Mismatches.Count > 0
                                    ? "\n" + string.Join("\n", r.Mismatches.Take(10).Select(m => "・" + m))
                                    : "");
                MoveText.Foreground = Red;
                MoveButton.IsEnabled = true;
                return;
            }
            // The old main folder is added to the previous folders list before the setting points
            // to the new one.
            folders.PreviousMainFolders.Add(folders.MainFolder);
            folders.MainFolder = newFolder;
            // Saved at once, unlike other edits, and the save also writes the backup folder and
            // free-space values that ReadBoxes copied from the boxes.
            folders.Save(appName);
            MainFolderBox.Text = newFolder;
            MoveText.Text = r.Message + "\n★設定を新しい場所へ向けました。";
            MoveText.Foreground = Green;
            ShowProblems();
            TreeText.Text = TreeSample();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // A failed authentication policy save stops everything, so none of the other settings
            // are saved and the policy input is kept for a retry.
            if (!SaveAuthenticationPolicy()) return;
            ReadBoxes();
            // Only check messages starting with ★ block saving; other messages are shown but do
            // not stop the save.
            var blocking = folders.Check().Concat(names.Check()).Where(p => p.StartsWith('★')).ToList();
            if (blocking.Count > 0)
            {
                ShowProblems();
                StatusText.Text = "★直すところがあります。上をご覧ください。";
                StatusText.Foreground = Red;
                return;
            }
            folders.Save(appName);
            names.Save(appName);
            plugins.Save(appName);
            // A failure while making the year folders is ignored, so the settings above stay
            // saved.
            try { folders.EnsureYear(DateTime.Now.Year); } catch (Exception) { }
            NwsNames.Forget();
            names = NwsNames.Load(appName); // よそが読む分も、ここから取り直します
            // Redraws every section, including a fresh read of the authentication policy from the
            // gateway.
            Show();
            StatusText.Text = $"保存しました（{DateTime.Now:HH:mm:ss}）";
            StatusText.Foreground = Green;
        }

        /// <summary>管理者の設定を開きます。アプリの側から1行で呼びます。</summary>
        public static void Open(string appName, Window owner = null, IAuthenticationPolicyUiGateway authenticationPolicyGateway = null)
        {
            // The constructor already loads the settings and fills the controls, so the window is
            // ready before ShowDialog blocks until it closes.
            var w = new BrilevioAdminWindow(appName, authenticationPolicyGateway);
            if (owner != null) w.Owner = owner;
            w.ShowDialog();
        }
    }
}
