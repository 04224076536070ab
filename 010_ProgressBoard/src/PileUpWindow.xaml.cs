/*
 * Shows a batch of pending items in one window, where the user picks a quick-reply kind for each
 * one, optionally with a reason or a follow-up date, and sends them all at once. The constructor
 * wraps each item in a PileUp.Choice. Show rebuilds every row from the choices list, and the row
 * controls write straight into their Choice and call ShowCount to refresh the tally and the send
 * button. All_Click sets every choice at once, while Send_Click passes the whole list to
 * PileUp.Apply, drops the ones that were sent and rebuilds. TaskOpen_Click opens the task behind a
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ProgressBoard
{
    /// <summary>
    /// 未返信いっぱいをトリアージする専用画面（UI-RULE-004）。
    /// 選ぶ操作（SELECT_CARD）と返す操作（SEND）と開く操作（OPEN）が
    /// 1画面で全部見えて、1回も閉じずに終わる。
    /// </summary>
    public partial class PileUpWindow : Window
    {
        private readonly BoardData data;
        private readonly string person;
        private readonly ProgressStepSettings steps;
        private readonly string dataFolder;
        /// <summary>
        /// Shared state for the whole window: rows, the counter, All_Click and Send_Click all read
        /// and write these same Choice objects, so a row's edits reach Apply without any copying.
        /// </summary>
        private readonly List<PileUp.Choice> choices = new();

        /// <summary>
        /// Becomes true once a send answers at least one item, and stays true after later sends, so
        /// the caller can tell whether anything was written.
        /// </summary>
        public bool Saved { get; private set; }

        public PileUpWindow(BoardData data, string person,
            IReadOnlyList<PileUp.Item> items, ProgressStepSettings? steps = null,
            string? dataFolder = null)
        {
            InitializeComponent();
            // The lambda is evaluated when the helper uses it, so it sees whoever
            // MainWindow.CurrentPerson is at that moment rather than at construction.
            JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "積み上げ",
                () => MainWindow.CurrentPerson);
            this.data = data;
            this.person = person;
            // A missing steps object becomes default settings and a missing folder becomes ".", so
            // Send_Click and TaskOpen_Click never receive null for either.
            this.steps = steps ?? new ProgressStepSettings();
            this.dataFolder = dataFolder ?? ".";

            TitleText.Text = PileUp.ShouldWarn(items.Count) ? "★タスクチャットがたまっています！" : "返事待ちの一覧";
            SubText.Text = PileUp.Notice(items) + "　（" + person + " さん宛）　★ここで1画面のまま返せます。1件ずつ開かなくて構いません。";
            foreach (var item in items)
                choices.Add(new PileUp.Choice { Item = item });

            // Runs last, after choices is filled, because Show builds one row per choice.
            Show();
        }

        private void Show()
        {
            // Rows are discarded and rebuilt from choices each time, so a row's highlight and
            // visible fields always come from its Choice, not from earlier control state.
            ItemList.Items.Clear();
            foreach (var choice in choices)
                ItemList.Items.Add(Row(choice));
            ShowCount();
        }

        private void ShowCount()
        {
            // Counts only choices with a kind; a null kind is "あとで", so three items with one
            // picked read as "3 件のうち ★1 件に返します".
            int picked = choices.Count(c => c.Kind != null);
            CountText.Text = picked == 0
                ? choices.Count + " 件　（まだ1件も選ばれていません）"
                : choices.Count + " 件のうち　★" + picked + " 件に返します";
            // Sending needs at least one picked item, so the button stays disabled while
            // everything is null.
            SendButton.IsEnabled = picked > 0;
        }

        private UIElement Row(PileUp.Choice choice)
        {
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = Paint(choice.Item.Kind == "負荷" ? "#E8B4B4" : "#E1E5EA"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var panel = new StackPanel();
            // Only the row for the first choice gets this extra control strip.
            if (choice == choices.FirstOrDefault())
            {
                var checkRow = new WrapPanel();
                var check = new CheckBox { Content = "選択", Margin = new Thickness(0, 0, 8, 0) };
                AutomationProperties.SetAutomationId(check, "CTRL-SCR-020-001");
                // Ticking the box marks the choice as 受けます; unticking has no handler, so the kind
                // stays set.
                check.Checked += (_, _) => { choice.Kind = QuickReplyKind.受けます; ShowCount(); };
                var open = new Button { Content = "Taskを開く", Style = (Style)FindResource("NwsButton"), Margin = new Thickness(0, 0, 8, 0), Tag = choice };
                AutomationProperties.SetAutomationId(open, "CTRL-SCR-020-002");
                open.Click += TaskOpen_Click;
                var replyCheck = new CheckBox { Content = "返信する", Margin = new Thickness(0, 0, 8, 0) };
                AutomationProperties.SetAutomationId(replyCheck, "CTRL-SCR-020-003");
                var reply = new TextBox { Width = 280, Style = (Style)FindResource("NwsTextBox") };
                AutomationProperties.SetAutomationId(reply, "CTRL-SCR-020-004");
                // Reason is trimmed on every keystroke; the per-row reason box below writes the
                // same field, so whichever was edited last wins.
                reply.TextChanged += (_, _) => choice.Reason = reply.Text.Trim();
                checkRow.Children.Add(check);
                checkRow.Children.Add(open);
                checkRow.Children.Add(replyCheck);
                checkRow.Children.Add(reply);
                panel.Children.Add(checkRow);
            }
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            var colors = new Border
            {
                Background = Paint(choice.Item.Kind == "負荷" ? "#B42323"
                    : choice.Item.Kind == "承認" ? "#0B76C4" : "#9AA4B1"),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 2, 9, 2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = choice.Item.Kind,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    FontSize = 11
                }
            };
            header.Children.Add(colors);
            header.Children.Add(new TextBlock
            {
                Text = choice.Item.Task.Subject,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            header.Children.Add(new TextBlock
            {
                Text = "　" + choice.Item.Project.Name,
                FontSize = 12,
                Foreground = Paint("#9AA4B1"),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(header);

            var hier = choice.Item.HierMessage;
            // A hierarchy message takes priority; the plain message is shown only when there is
            // none.
            if (hier != null)
                panel.Children.Add(new TextBlock
                {
                    Text = hier.By + "：" + OneLine(hier.Text),
                    Foreground = Paint("#4B5563"),
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 6, 0, 0),
                    ToolTip = hier.Text
                });
            else if (choice.Item.Message != null)
                panel.Children.Add(new TextBlock
                {
                    Text = choice.Item.Message.Speaker + "：" + OneLine(choice.Item.Message.Text)
                        + (choice.Item.Message.ReplyBy.Length > 0 ? "　★" + choice.Item.Message.ReplyBy + " までに返事" : ""),
                    Foreground = Paint("#4B5563"),
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 6, 0, 0),
                    ToolTip = choice.Item.Message.Text
                });

            var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var reason = new TextBox
            {
                Style = (Style)FindResource("NwsTextBox"),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                ToolTip = "何が難しいかを書いてください"
            };
            var ask = new ComboBox
            {
                Style = (Style)FindResource("NwsComboBox"),
                Width = 120,
                Margin = new Thickness(0, 0, 8, 4),
                Visibility = Visibility.Collapsed
            };
            foreach (var (label, days) in new (string, int)[] {
                ("今日", 0), ("明日", 1), ("3日後", 3), ("1週間後", 7) })
                ask.Items.Add(new ComboBoxItem { Content = label, Tag = days.ToString() });
            // Set before the handler is attached, so this default of 明日 does not write By.
            ask.SelectedIndex = 1;
            // Each new selection overwrites By with today plus that option's days, for example 3日後
            // becomes today plus 3 in yyyy-MM-dd.
            ask.SelectionChanged += (_, _) => choice.By = DateTime.Today.AddDays(Days(ask)).ToString("yyyy-MM-dd");
            // ShowCount runs here only to refresh the text; a reason never changes the picked
            // count.
            reason.TextChanged += (_, _) => { choice.Reason = reason.Text.Trim(); ShowCount(); };

            var options = new List<(string Label, QuickReplyKind? Kind)>
            {
                ("☑ 受けます", QuickReplyKind.受けます),
                ("☑ できるか迷います", QuickReplyKind.迷っています),
                ("☒ 難しい・できません", QuickReplyKind.できません),
                ("あとで", null)
            };
            var made = new List<Button>();
            foreach (var (label, kind) in options)
            {
                var button = new Button
                {
                    Content = label,
                    Style = (Style)FindResource("NwsButton"),
                    Margin = new Thickness(0, 0, 6, 4),
                    Tag = kind
                };
                button.Click += (_, _) =>
                {
                    choice.Kind = kind;
                    // A follow-up date is filled only if none exists, using the combo's current
                    // option, so a date set earlier is kept.
                    if (kind == QuickReplyKind.迷っています && choice.By.Length == 0)
                        choice.By = DateTime.Today.AddDays(Days(ask)).ToString("yyyy-MM-dd");
                    // The reason box is shown only for できません and the date combo only for 迷っています;
                    // any other pick hides both.
                    reason.Visibility = kind == QuickReplyKind.できません ? Visibility.Visible : Visibility.Collapsed;
                    ask.Visibility = kind == QuickReplyKind.迷っています ? Visibility.Visible : Visibility.Collapsed;
                    Highlight(made, button);
                    ShowCount();
                };
                made.Add(button);
                buttons.Children.Add(button);
            }
            buttons.Children.Add(ask);
            // When Kind is null, Equals(null, null) matches the あとで button, so a fresh row shows
            // あとで highlighted.
            var chosen = made.FirstOrDefault(b => Equals(b.Tag, choice.Kind));
            if (chosen != null)
            {
                Highlight(made, chosen);
                reason.Visibility = choice.Kind == QuickReplyKind.できません ? Visibility.Visible : Visibility.Collapsed;
                ask.Visibility = choice.Kind == QuickReplyKind.迷っています ? Visibility.Visible : Visibility.Collapsed;
            }
            panel.Children.Add(buttons);
            panel.Children.Add(reason);
            border.Child = panel;
            return border;
        }

        private static int Days(ComboBox box)
            => int.TryParse((box.SelectedItem as ComboBoxItem)?.Tag?.ToString(), out var d) ? d : 1;

        private static void Highlight(List<Button> all, Button chosen)
        {
            foreach (var button in all)
            {
                bool on = ReferenceEquals(button, chosen);
                button.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
                try
                {
                    // A missing style key throws here; it is caught so the bold weight set above
                    // still marks the chosen button.
                    button.Style = (Style)button.FindResource(on ? "NwsButtonPrimary" : "NwsButton");
                }
                catch (ResourceReferenceKeyNotFoundException) { }
            }
        }

        /// <summary>上の「全部―」「全部○」「全部✖」。全員に同じ返事を入れる。</summary>
        private void All_Click(object sender, RoutedEventArgs e)
        {
            string? tag = (sender as Button)?.Tag as string;
            // Tags are read as strings: empty resets everything to あとで, and any other value is
            // parsed as a QuickReplyKind name.
            if (tag == null) return;
            foreach (var choice in choices)
            {
                if (tag.Length == 0) { choice.Kind = null; continue; }
                // A tag that does not parse leaves that choice unchanged, yet the hint below still
                // reports it as applied.
                if (Enum.TryParse(tag, out QuickReplyKind kind))
                {
                    choice.Kind = kind;
                    if (kind == QuickReplyKind.迷っています && choice.By.Length == 0)
                        choice.By = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
                }
            }
            // A rebuild is needed because the existing rows do not watch Kind and would keep their
            // old highlights.
            Show();
            HintText.Text = tag.Length == 0 ? "全部「あとで」に戻しました。"
                : "全部に「" + tag + "」を入れました。1件ずつ変えられます。";
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            ReadMarks? marks = null;
            // If loading the marks fails, marks stays null and Apply is still called with it.
            try { marks = ReadMarks.Load(dataFolder, person); }
            catch (Exception) { }
            var result = PileUp.Apply(choices, person, DateTime.Today, new RequestLogic(null, null), steps, marks);
            if (result.Answered > 0) Saved = true;

            // 返せたのだけ手元から抜く（返せなかったのは残して直せるようにする）
            choices.RemoveAll(c => c.Kind != null
                && !result.Problems.Any(p => p.StartsWith(c.Item.Task.Subject ?? "", StringComparison.Ordinal)));
            // Kept items lose their kind, so the user must pick them again before the next send.
            foreach (var choice in choices) choice.Kind = null;
            Show();

            HintText.Text = PileUp.Done(result, choices.Count)
                + (result.Problems.Count > 0 ? "　" + string.Join("　", result.Problems) : "");
            // With the list emptied, the send button is forced off in addition to ShowCount's own
            // check.
            if (choices.Count == 0) SendButton.IsEnabled = false;
        }

        private void TaskOpen_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button carries its Choice in Tag; without one, the first choice is used.
            var choice = ((sender as FrameworkElement)?.Tag as PileUp.Choice) ?? choices.FirstOrDefault();
            if (choice == null)
            {
                HintText.Text = "Taskを選んでください。";
                return;
            }
            var hierarchyTask = choice.Item.HierTask;
            if (hierarchyTask != null)
            {
                // The hierarchy path depends on a static opener from PersonalInboxWindow. While it
                // is unset, the user is only told to open the task from the main screen.
                var openHierarchyTask = PersonalInboxWindow.DefaultHierarchyOpener;
                if (openHierarchyTask == null)
                {
                    HintText.Text = "このタスクはメイン画面から開いてください。";
                    return;
                }
                openHierarchyTask(new MyInboxHierarchy.Item(choice.Item.Project, hierarchyTask,
                    "未回答", "", choice.Item.Task.Subject ?? "", 0, "task"), this);
                return;
            }
            // When this returns true the task window is not created at all.
            if (App.RefuseLegacyScreen(this)) return;
            var window = App.CreateTaskWindow(choice.Item.Project, choice.Item.Task.StepId ?? "",
                steps, dataFolder, choice.Item.Task.Id);
            window.Owner = this;
            // Opened modally with this window as owner, so the list stays blocked until the task
            // window closes.
            window.ShowDialog();
        }

        private void Ai_Click(object sender, RoutedEventArgs e)
        {
            // These AI handlers only set a hint message.
            HintText.Text = "未返信内容をAIへ相談できます。";
        }

        private void AiChatSend_Click(object sender, RoutedEventArgs e)
        {
            HintText.Text = string.IsNullOrWhiteSpace(AiChatInput.Text) ? "AIへの質問を入力してください。" : "AI相談を受け付けました。";
        }

        private void AiWorkspaceOpen_Click(object sender, RoutedEventArgs e)
        {
            HintText.Text = string.IsNullOrWhiteSpace(AiWorkspaceInput.Text) ? "AI作業内容を入力してください。" : "AIワークスペースを開きます。";
        }

        /// <summary>
        /// Null becomes empty, and CR and LF each become a space before trimming, so "a\r\nb"
        /// becomes "a  b".
        /// </summary>
        private static string OneLine(string? text) => (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        /// <summary>
        /// Parses a colour string into a new brush each call.
        /// </summary>
        private static SolidColorBrush Paint(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
    }
}
