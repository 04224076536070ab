using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using ProgressBoard.Application.Shell;

namespace ProgressBoard.Controls
{
    /// <summary>
    /// ガントチャート画面の脇に置く、タスク一覧とチャット。
    /// </summary>
    public partial class SidePanel : UserControl
    {
        /// <summary>
        /// 一覧に並べるタスクの上限。超えた分は件数だけ出します。
        /// </summary>
        public const int MaxTasks = 15;
        /// <summary>
        /// Upper bound on chat lines pulled from all tasks combined, newest first; the count hint
        /// reports how many were actually returned, which can be fewer.
        /// </summary>
        public const int MaxChat = 20;

        private ProjectData project;
        private string stepId = "";
        private string me = "";
        /// <summary>
        /// Starts empty so Refresh or a click before Load never touches null; Load replaces it with
        /// the marks read for the current person.
        /// </summary>
        private ReadMarks marks = new ReadMarks();

        /// <summary>選ばれたタスクの番号。空なら一覧を開く。</summary>
        public event Action<string> OpenTaskRequested;

        public SidePanel()
        {
            InitializeComponent();
            ScreenControlBinder.Set(OpenTaskButton, "CTRL-CURRENT-SidePanel-001");
            ScreenControlBinder.Set(ReadAllButton, "CTRL-CURRENT-SidePanel-002");
        }

        /// <summary>現在の計画と、図で結ばれている工程の番号。
        /// 起動した人は画面を開いた時点で決まっているので、ここで受け取ります。</summary>
        public void Load(ProjectData project, string stepId, string dataFolder)
        {
            this.project = project;
            this.stepId = stepId ?? "";
            // The viewer is read from the window here rather than passed in, so every unread count
            // and the "mine" test below use the person fixed when the screen opened.
            me = MainWindow.CurrentPerson;
            marks = ReadMarks.Load(dataFolder, me);
            Show();
        }

        /// <summary>計画しなおしたあとに呼ぶ。読んだしるしは読み込み直しません。</summary>
        public void Refresh()
        {
            // Does nothing before the first Load, since there is no plan to draw yet.
            if (project != null) Show();
        }

        private void Show()
        {
            // Both halves clear their lists first, so calling Show again rebuilds everything
            // instead of appending.
            ShowTasks();
            ShowChat();
        }

        // ── タスク ─────────────────────────

        private void ShowTasks()
        {
            // Cleared before the null check so a panel without a plan shows nothing rather than
            // stale rows.
            TaskList.Items.Clear();
            if (project == null) return;

            // 終わったものは底に。残りは自分の担当、期限切れ、重み、期限の順に並べます。
            var all = (project.Tasks ?? new List<TaskData>())
                .OrderBy(t => t.IsDone ? 1 : 0)
                .ThenBy(t => IsMine(t) ? 0 : 1)
                .ThenBy(t => IsLate(t) ? 0 : 1)
                .ThenBy(SortKey)
                .ThenBy(DueKey)
                .ToList();

            // Counted over the whole sorted list, not the shown MaxTasks rows, so the header stays
            // right when the list is cut.
            int done = all.Count(t => t.IsDone);
            int here = all.Count(IsThisStep);

            // The "this item" part appears only when a step is linked and at least one task
            // matches it; zero matches drops the clause entirely.
            TaskCountText.Text = all.Count == 0
                ? "まだタスクがありません"
                : $"{all.Count} 件　（終わり {done} 件"
                  + (stepId.Length > 0 && here > 0 ? $"／この項目 {here} 件" : "") + "）";

            if (all.Count == 0)
            {
                TaskList.Items.Add(Faint("「ひらく」からタスクを作れます。"));
                return;
            }

            // Only the first MaxTasks after sorting are drawn; with 20 tasks the last 5 become the
            // "ほか 5 件" line below.
            foreach (var t in all.Take(MaxTasks)) TaskList.Items.Add(TaskRow(t));

            if (all.Count > MaxTasks)
                TaskList.Items.Add(Faint($"ほか {all.Count - MaxTasks} 件（「ひらく」で全部見られます）"));
        }

        /// <summary>選んでいる項目のタスク。工程の番号で照合します。</summary>
        private bool IsThisStep(TaskData task)
        {
            // With no step selected nothing matches, so an empty StepId on a task never counts as
            // belonging to an empty selection.
            return stepId.Length > 0 && string.Equals(task.StepId ?? "", stepId, StringComparison.Ordinal);
        }

        private bool IsMine(TaskData task)
        {
            // Both sides are trimmed before the ordinal compare, so stray spaces in the assignee
            // still match; a null assignee becomes empty text.
            return string.Equals((task.Assignee ?? "").Trim(), me?.Trim(), StringComparison.Ordinal);
        }

        private static bool IsLate(TaskData task)
        {
            // A date DaysLeft cannot read yields null and counts as not late; finished tasks are
            // never late.
            return !task.IsDone && Rank.DaysLeft(task.DueDate, DateTime.Now) is { } d && d < 0;
        }

        private static int DueKey(TaskData task)
        {
            // Unreadable or missing dates sort after every real date by taking int.MaxValue.
            return Rank.DaysLeft(task.DueDate, DateTime.Now) ?? int.MaxValue;
        }

        private static int SortKey(TaskData task)
        {
            var (type, level) = Rank.Parse(task.Rank);
            return Rank.SortWeight(type, level);
        }

        /// <summary>タスク一行分。重み、件名、担当の目印、期限、未読の数。</summary>
        private System.Windows.UIElement TaskRow(TaskData task)
        {
            // Counted once and reused for the bold subject, the count dot and the row background.
            int unread = marks.UnreadCount(task, me);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            // Without a rank there is no badge, and column 0 simply stays empty at Auto width.
            if (!string.IsNullOrWhiteSpace(task.Rank))
            {
                var badge = new Border
                {
                    Background = Paint(Rank.IsUrgent(task.Rank) ? "#B42323" : "#9AA4B1"),
                    CornerRadius = new System.Windows.CornerRadius(8),
                    Padding = new System.Windows.Thickness(7, 1, 7, 1),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0),
                    Child = new TextBlock
                    {
                        Text = task.Rank,
                        Foreground = System.Windows.Media.Brushes.White,
                        FontWeight = System.Windows.FontWeights.Bold,
                        FontSize = 11
                    }
                };
                grid.Children.Add(badge);
            }

            var body = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            body.Children.Add(new TextBlock
            {
                Text = task.Subject,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                FontWeight = unread > 0 || IsMine(task) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                Foreground = task.IsDone ? Paint("#9AA4B1") : Paint("#1B2430")
            });

            var meta = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
            if (IsMine(task) && !task.IsDone)
            {
                meta.Children.Add(new Border
                {
                    Background = Paint("#0B76C4"),
                    CornerRadius = new System.Windows.CornerRadius(3),
                    Padding = new System.Windows.Thickness(6, 1, 6, 1),
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    ToolTip = "あなたが受け止める側のタスクです",
                    Child = new TextBlock { Text = "あなたへ", Foreground = System.Windows.Media.Brushes.White, FontSize = 10, FontWeight = System.Windows.FontWeights.Bold }
                });
            }
            // 期限は残りの日数で書きます。
            if (task.DueDate.Length > 0 && !task.IsDone)
            {
                // The same day count drives both the wording and the colour; null means the date
                // could not be read.
                var left = Rank.DaysLeft(task.DueDate, DateTime.Now);
                // "is < 0" and "is <= 3" are false for null, so an unreadable date is neither
                // overdue nor soon and is shown as the raw text.
                bool overdue = left is < 0;
                bool soon = left is <= 3;
                // Overdue -2 reads "2 日 過ぎています"; 0 reads "今日まで"; 5 reads "あと 5 日"; from 0 to 3 the
                // text is bold amber.
                meta.Children.Add(new TextBlock
                {
                    Text = overdue ? $"{-left} 日 過ぎています" : left is 0 ? "今日まで" : left is { } d ? $"あと {d} 日" : task.DueDate,
                    FontSize = 10,
                    FontWeight = overdue || soon ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    Foreground = Paint(overdue ? "#B42323" : soon ? "#8A5A00" : "#9AA4B1"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            }
            // The second line is added only if it holds something, so finished tasks keep a
            // single-line row.
            if (meta.Children.Count > 0) body.Children.Add(meta);
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);

            if (unread > 0)
            {
                var dot = new Border
                {
                    Background = Paint("#B42323"),
                    CornerRadius = new System.Windows.CornerRadius(9),
                    Padding = new System.Windows.Thickness(8, 1, 8, 1),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                    ToolTip = $"まだ読んでいない発言が {unread} 件あります",
                    Child = new TextBlock
                    {
                        Text = unread.ToString(),
                        Foreground = System.Windows.Media.Brushes.White,
                        FontWeight = System.Windows.FontWeights.Bold,
                        FontSize = 11
                    }
                };
                Grid.SetColumn(dot, 2);
                grid.Children.Add(dot);
            }

            return Clickable(grid, task.Id, unread > 0);
        }

        // ── チャット ───────────────────────

        private void ShowChat()
        {
            ChatList.Items.Clear();
            if (project == null) return;

            // The empty third argument is the same one passed to Latest below, so the chip total
            // and the list cover the same scope.
            int allUnread = marks.TotalUnread(project, me, "");
            // The chip and the read-all button go hidden and disabled together whenever nothing is
            // unread.
            UnreadChip.Visibility = allUnread > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            UnreadChipText.Text = $"未読 {allUnread}";
            ReadAllButton.IsEnabled = allUnread > 0;

            // 発言は全部のタスクから、新しい順に MaxChat 件まで
            var lines = marks.Latest(project, me, "", MaxChat);
            ChatHintText.Text = lines.Count == 0
                ? "まだ発言がありません"
                : $"新しい順に {lines.Count} 件（{me} として表示）";

            if (lines.Count == 0)
            {
                ChatList.Items.Add(Faint("タスクをひらいて話しかけると、ここに出ます。"));
                return;
            }

            foreach (var line in lines) ChatList.Items.Add(ChatRow(line));
        }

        private System.Windows.UIElement ChatRow(ReadMarks.Line line)
        {
            var panel = new StackPanel();
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            if (line.Unread)
                head.Children.Add(new Border
                {
                    Background = Paint("#B42323"),
                    Width = 7,
                    Height = 7,
                    CornerRadius = new System.Windows.CornerRadius(4),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    ToolTip = "まだ読んでいません"
                });

            head.Children.Add(new TextBlock
            {
                Text = line.Message.Speaker,
                FontWeight = line.Unread ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                FontSize = 12,
                Foreground = line.Message.IsKing ? Paint("#0B76C4") : Paint("#1B2430")
            });
            // A full-width space separates the speaker from the short time.
            head.Children.Add(new TextBlock
            {
                Text = "　" + Short(line.Message.At),
                FontSize = 11,
                Foreground = Paint("#9AA4B1"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            panel.Children.Add(head);

            panel.Children.Add(new TextBlock
            {
                Text = OneLine(line.Message.Text),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                FontSize = 12,
                Foreground = Paint("#4B5563"),
                Margin = new System.Windows.Thickness(line.Unread ? 13 : 0, 1, 0, 0),
                ToolTip = line.Message.Text
            });

            panel.Children.Add(new TextBlock
            {
                Text = line.Task.Subject,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                FontSize = 11,
                Foreground = Paint("#9AA4B1"),
                Margin = new System.Windows.Thickness(line.Unread ? 13 : 0, 1, 0, 0)
            });

            return Clickable(panel, line.Task.Id, line.Unread);
        }

        private Border Clickable(System.Windows.UIElement inner, string taskId, bool unread)
        {
            var border = new Border
            {
                Background = unread ? Paint("#FDECEC") : System.Windows.Media.Brushes.Transparent,
                BorderBrush = Paint("#E1E5EA"),
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Padding = new System.Windows.Thickness(8, 7, 8, 7),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = inner
            };
            // Task rows and chat rows open the same way; a null id becomes empty, which the event
            // treats as opening the whole list.
            border.MouseLeftButtonUp += (_, _) => OpenTaskRequested?.Invoke(taskId ?? "");
            return border;
        }

        private static TextBlock Faint(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Paint("#9AA4B1"),
                FontSize = 12,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(8, 8, 8, 0)
            };
        }

        private static string Short(string at)
        {
            // Text shorter than 16 characters is returned unchanged, so only strings at least that
            // long are cut by position.
            if (string.IsNullOrWhiteSpace(at) || at.Length < 16) return at ?? "";
            // Reads month, day and hh:mm by fixed offsets with leading zeros dropped: "2024-03-05
            // 09:30" becomes "3/5 09:30".
            return $"{at.Substring(5, 2).TrimStart('0')}/{at.Substring(8, 2).TrimStart('0')} {at.Substring(11, 5)}";
        }

        private static string OneLine(string text)
        {
            // Each CR and LF becomes a space, so CRLF turns into two spaces; the row then trims
            // with an ellipsis instead of wrapping.
            return (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static System.Windows.Media.SolidColorBrush Paint(string hex)
        {
            // Builds a new brush on every call; an invalid hex string throws from the converter.
            return (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
        }

        private void OpenTasks_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenTaskRequested?.Invoke("");
        }

        private void ReadAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (project == null) return;
            // Marks everything in the plan as read, then redraws both halves so chips, dots and
            // bold text drop at once.
            marks.MarkAllRead(project);
            Show();
        }

    }
}
