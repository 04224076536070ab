/*
 * Shows and edits the tasks of one project step: the left list, the selected task's details,
 * handle dates, work plans, chat, urgent and push notices, quick-reply buttons and the AI
 * consultation note. The selected task is kept in current. Most handlers return early when it is
 * null, change the in-memory TaskData, set Saved, then redraw with ShowTaskList and ShowTask. When
 * interactionFactory returns a view model for a task, completion, read marks and replies go
 * through that view model instead of editing the task directly. When persistAsync is given, chat
 * writes are committed through it and rolled back if it fails.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ProgressBoard.Application.Shell;
using ProgressBoard.Application.Tasks;
using ProgressBoard.Domain.Common;
using ProgressBoard.ViewModels.Tasks;

namespace ProgressBoard
{
    /// <summary>
    /// タスク窓。回答ボタンと会話を前面にした現場窓です。
    /// 回答ボタンだけだと返事が撃ち止めになるので、会話を残します。
    /// 確定書き込みは呼び出し元が渡した Application ユースケースへ委ねます。
    /// </summary>
    public partial class TaskWindow : Window
    {
        /// <summary>
        /// The ProjectData whose Tasks list is changed in place. The caller sees only the Saved
        /// flag, not a copy, so edits are visible to it even when Saved stays false.
        /// </summary>
        private readonly ProjectData project;
        /// <summary>
        /// Set to "" when the caller passes null, so the Length checks in the title and breadcrumb
        /// never meet null. An empty id is shown as the leftover bucket.
        /// </summary>
        private readonly string stepId;
        private readonly ProgressStepSettings steps;
        private readonly string dataFolder;
        /// <summary>
        /// When non-null, chat sends and the AI note are committed through this callback. They are
        /// undone if it returns false or throws. When null, those writes stay in memory only.
        /// </summary>
        private readonly Func<System.Threading.Tasks.Task<bool>>? persistAsync;
        /// <summary>
        /// For a task where this returns a view model, SetDone, Select, Send_Click and
        /// QuickReply_Click hand the action to that view model and skip their direct edits of
        /// TaskData.
        /// </summary>
        private readonly Func<TaskData, TaskThreePaneViewModel?>? interactionFactory;
        private readonly Func<TaskData, string>? evidenceReference;
        /// <summary>
        /// Every urgent and push count, limit, reply mode and reply in this window is read from or
        /// written to this one store instance, created with the window.
        /// </summary>
        private readonly UrgentPushStore urgentPush = new UrgentPushStore();
        /// <summary>
        /// The selected task, or null before any selection. TaskRow compares it by reference to
        /// decide which card is highlighted.
        /// </summary>
        private TaskData? current;
        /// <summary>
        /// True only while ShowTaskRank sets the importance box in code, so the SelectionChanged
        /// that this causes does not rewrite the task's rank.
        /// </summary>
        private bool loadingRank;
        /// <summary>
        /// Written by 予定に入れる with the date it added. QuickReply_Click reads it once for its hint
        /// and then resets it to "".
        /// </summary>
        private string 入れた予定 = "";

        /// <summary>
        /// Becomes true once an edit in this window has changed task data. SaveHandleDate_Click and
        /// AddWorkPlan_Click use |= so that a duplicate date does not set it.
        /// </summary>
        public bool Saved { get; private set; }

        public TaskWindow(
            ProjectData project,
            string stepId,
            ProgressStepSettings steps,
            string dataFolder,
            string openTaskId = "",
            Func<System.Threading.Tasks.Task<bool>>? persistAsync = null,
            Func<TaskData, TaskThreePaneViewModel?>? interactionFactory = null,
            Func<TaskData, string>? evidenceReference = null)
        {
            // Must run before anything else here, because the binder calls and text assignments
            // below use named controls that only exist after the XAML is loaded.
            InitializeComponent();
            // Each control gets an identifier string. The four answer buttons deliberately share
            // one identifier.
            ScreenControlBinder.Set(AddTaskButton, "S013-SAVE");
            ScreenControlBinder.Set(TaskImportanceBox, "CTRL-SCR-013-010");
            ScreenControlBinder.Set(HandleDateBox, "CTRL-SCR-013-008");
            ScreenControlBinder.Set(WorkPlanDateBox, "CTRL-SCR-013-009");
            ScreenControlBinder.Set(ChatInput, "CTRL-SCR-013-006");
            ScreenControlBinder.Set(SpeakerBox, "CTRL-SCR-013-007");
            ScreenControlBinder.Set(SendButton, "CTRL-CURRENT-TaskWindow-021");
            ScreenControlBinder.Set(UrgentButton, "CTRL-CURRENT-TaskWindow-022");
            ScreenControlBinder.Set(PushButton, "CTRL-CURRENT-TaskWindow-023");
            ScreenControlBinder.Set(AskKingButton, "S013-AI");
            ScreenControlBinder.Set(AnswerAcceptButton, "S013-REPLY-CHOICE");
            ScreenControlBinder.Set(AnswerUnsureButton, "S013-REPLY-CHOICE");
            ScreenControlBinder.Set(AnswerDifficultButton, "S013-REPLY-CHOICE");
            ScreenControlBinder.Set(AnswerTalkButton, "S013-REPLY-CHOICE");
            // Maps two caption texts of this window to identifiers, instead of naming controls one
            // by one.
            ScreenControlBinder.Bind(this, new Dictionary<string, string>
            {
                ["追加"] = "CTRL-CURRENT-TaskWindow-006",
                ["自分の予定を入れる"] = "CTRL-CURRENT-TaskWindow-009"
            });
            // The current person is passed as a lambda, so it is read whenever the callback runs
            // rather than fixed at construction.
            JalvoVo.ImproveButtons.AttachTo(
                this,
                "プロジェクト管理",
                "作業",
                () => MainWindow.CurrentPerson);
            // Fields are assigned after the binders run. stepId is normalized before Title and the
            // other texts below use it.
            this.project = project;
            this.stepId = stepId ?? "";
            this.steps = steps;
            this.dataFolder = dataFolder;
            this.persistAsync = persistAsync;
            this.interactionFactory = interactionFactory;
            this.evidenceReference = evidenceReference;
            Title = project.Name + "　" + steps.NameOf(this.stepId) + "　タスク";
            TitleText.Text = steps.NameOf(this.stepId);
            // When the step has no rank code, the chip uses fixed gray colors and the "区分なし" label
            // instead of the colors from Rank.CodeColor.
            var (chipColor, chipInk) = Rank.CodeColor(project.RankOf(this.stepId));
            RankChip.Background = Brush(project.RankOf(this.stepId).Length > 0 ? chipColor : "#EFF1F4");
            RankChipText.Foreground = Brush(project.RankOf(this.stepId).Length > 0 ? chipInk : "#69727E");
            RankChipText.Text = project.RankOf(this.stepId).Length > 0 ? project.RankOf(this.stepId) : "区分なし";
            // Breadcrumb: customer, then project, then the step name, or the leftover label when
            // stepId is empty.
            BreadText.Text = ProjectKind.CustomerText(project.Customer) + "　＞　" + project.Name
                + (this.stepId.Length > 0 ? "　＞　" + steps.NameOf(this.stepId) : "　＞　残件");
            // The project due date part is added only when EndDate is non-empty.
            SubText.Text = $"属性 {ProjectKind.Normalize(project.Kind)}　／　この項目の進捗 {project.ProgressOf(this.stepId)}%"
                + (project.EndDate.Length > 0 ? "　／　プロジェクトの期日 " + project.EndDate : "");
            HintText.Text = $"1つの項目に作れるタスクは {ProjectData.MaxTasksPerStep} 件までです。";
            // Both calls run while current is still null, so the right side starts with its panels
            // collapsed until a task is selected.
            ShowTaskList();
            ShowWaiting();
            // The task to open is matched ordinally against the tasks of this step only. With no
            // match, nothing is selected. Select is async void, so the constructor does not wait
            // for the read mark to finish.
            if (!string.IsNullOrWhiteSpace(openTaskId))
            {
                var target = project.TasksOf(this.stepId)
                    .FirstOrDefault(t => string.Equals(t.Id, openTaskId, StringComparison.Ordinal));
                if (target is not null) Select(target);
            }
        }

        // ============================================================
        //  左：タスクの一覧
        // ============================================================
        private void ShowTaskList()
        {
            // The whole list is rebuilt on every call. Each handler calls this after an edit so
            // that counts, ticks and the highlight stay current.
            TaskListPanel.Children.Clear();
            // Tasks are sorted by their urgent or push kind, highest first. OrderByDescending is
            // stable, so tasks of equal kind keep the order TasksOf returned.
            var list = project.TasksOf(stepId)
                .OrderByDescending(t => urgentPush.KindOf(t.Id, t.DueDate, DateTime.Today))
                .ToList();
            int finished = list.Count(t => t.IsDone);
            // Example: five tasks with two done shows "2 / 5" plus the remaining slot count from
            // RemainingTaskSlots.
            TaskCountText.Text = list.Count == 0
                ? $"まだありません（{ProjectData.MaxTasksPerStep} 件まで）"
                : $"{finished} / {list.Count} 件 完了　（あと {project.RemainingTaskSlots(stepId)} 件つくれます）";
            // The add button is enabled only while CanAddTask allows another task. At the limit
            // its caption becomes the limit message.
            AddTaskButton.IsEnabled = project.CanAddTask(stepId);
            if (!AddTaskButton.IsEnabled) AddTaskButton.Content = $"上限 {ProjectData.MaxTasksPerStep} 件に達しました";
            foreach (var t in list) TaskListPanel.Children.Add(TaskRow(t));
            if (list.Count == 0)
            {
                TaskListPanel.Children.Add(new TextBlock
                {
                    Text = "「＋ タスクを作る」から始めてください。",
                    Foreground = Brush("#69727E"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 6, 2, 6)
                });
            }
        }

        /// <summary>
        /// Builds one card for the list. The checkbox calls SetDone, and a left-button release
        /// anywhere on the card calls Select.
        /// </summary>
        private UIElement TaskRow(TaskData task)
        {
            var panel = new StackPanel();
            var top = new StackPanel { Orientation = Orientation.Horizontal };
            var done = new CheckBox
            {
                IsChecked = task.IsDone,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // The handlers are attached after IsChecked is set in the initializer, so building the
            // row does not itself fire SetDone.
            done.Checked += (_, _) => SetDone(task, true);
            done.Unchecked += (_, _) => SetDone(task, false);
            top.Children.Add(done);
            // A task with an empty subject gets a placeholder. Done tasks are grayed and struck
            // through.
            top.Children.Add(new TextBlock
            {
                Text = task.Subject.Length > 0 ? task.Subject : "（件名なし）",
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 220,
                Foreground = Brush(task.IsDone ? "#98A0AB" : "#1B2430"),
                TextDecorations = task.IsDone ? TextDecorations.Strikethrough : null,
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(top);

            var sub = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 4, 0, 0) };
            // The rank badge appears only when the task has a rank code. Its colors come from
            // Rank.CodeColor.
            if (task.Rank.Length > 0)
            {
                var (rColor, rInk) = Rank.CodeColor(task.Rank);
                sub.Children.Add(new Border
                {
                    Background = Brush(rColor),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(0, 0, 6, 0),
                    Child = new TextBlock { Text = task.Rank, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brush(rInk) }
                });
            }
            if (task.Assignee.Length > 0)
            {
                sub.Children.Add(new TextBlock
                {
                    Text = task.Assignee,
                    FontSize = 11,
                    Foreground = Brush("#69727E"),
                    Margin = new Thickness(0, 0, 8, 0)
                });
            }
            // Shows the number of chat messages on the task. Urgent and push records are not
            // counted here.
            if (task.Chat.Count > 0)
            {
                sub.Children.Add(new TextBlock
                {
                    Text = $"💬 {task.Chat.Count}",
                    FontSize = 11,
                    Foreground = Brush("#0A5E9C")
                });
            }
            // The second row is added only when at least one badge exists, so an empty horizontal
            // panel never takes space.
            if (sub.Children.Count > 0) panel.Children.Add(sub);

            // The selected card gets a blue fill and a 2-pixel border; the others get white with a
            // 1-pixel border. Both checks use ReferenceEquals against current.
            var card = new Border
            {
                Background = ReferenceEquals(current, task) ? Brush("#E9F3FC") : System.Windows.Media.Brushes.White,
                BorderBrush = Brush(ReferenceEquals(current, task) ? "#0B76C4" : "#E3E7ED"),
                BorderThickness = new Thickness(ReferenceEquals(current, task) ? 2 : 1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = panel
            };
            card.MouseLeftButtonUp += (_, _) => Select(task);
            return card;
        }

        /// <summary>
        /// Two paths. With an interaction view model, only completion is allowed and it needs
        /// evidence. Without one, the status text is flipped directly.
        /// </summary>
        private async void SetDone(TaskData task, bool done)
        {
            var interaction = interactionFactory?.Invoke(task);
            if (interaction is not null)
            {
                // On the interaction path an untick is refused. ShowTaskList rebuilds the checkbox
                // from task.IsDone, so the tick the user just removed comes back.
                if (!done)
                {
                    HintText.Text = "正式な完了報告は取り消せません。必要な場合は新しい依頼を作成してください。";
                    ShowTaskList();
                    return;
                }
                var evidence = evidenceReference?.Invoke(task)?.Trim() ?? string.Empty;
                if (!evidence.StartsWith("artifact://", StringComparison.Ordinal))
                {
                    HintText.Text = "完了報告には成果物参照が必要です。成果物を登録してから完了してください。";
                    ShowTaskList();
                    return;
                }
                // Each completion gets a fresh operation id from NewInteractionOperation. The view
                // model's message is shown whatever the outcome.
                var result = await interaction.CompleteAsync("完了しました", evidence, NewInteractionOperation("COMPLETE"), System.Threading.CancellationToken.None);
                HintText.Text = result.Message;
                ShowTaskList();
                return;
            }
            // Direct path: the status is set to the done text or the in-progress text, the task is
            // touched and Saved is set.
            task.Status = done ? "完了" : "対応中";
            task.Touch();
            Saved = true;
            ShowTaskList();
            // The detail pane is redrawn only when the toggled task is the one being shown.
            if (ReferenceEquals(current, task)) ShowTask();
            HintText.Text = done ? "「" + task.Subject + "」を完了にしました。" : "「" + task.Subject + "」を対応中に戻しました。";
        }

        /// <summary>
        /// current is set before the await, so the highlight and handlers see the new task even
        /// while the read mark is still pending.
        /// </summary>
        private async void Select(TaskData task)
        {
            current = task;
            var interaction = interactionFactory?.Invoke(task);
            if (interaction is not null)
            {
                // On the interaction path the read mark goes through the view model, with a new
                // operation id, and its message goes to the hint.
                var result = await interaction.MarkReadAsync(NewInteractionOperation("READ"), System.Threading.CancellationToken.None);
                HintText.Text = result.Message;
            }
            else
            {
                // 開いただけで「見ました」になる。
                ReadMarks.Load(dataFolder, MainWindow.CurrentPerson).MarkRead(task);
            }
            // Redrawing both sides after the read mark moves the highlight and fills the detail
            // pane for the new selection.
            ShowTaskList();
            ShowTask();
        }

        /// <summary>
        /// Checks the per-step limit first. It then asks for subject and assignee in AskWindow,
        /// appends the new task, and either asks the administrator or reports the assignee's load.
        /// </summary>
        private void AddTask_Click(object sender, RoutedEventArgs e)
        {
            // The cap is checked before any dialog opens, so a full step never reaches AskWindow.
            if (!project.CanAddTask(stepId))
            {
                MessageBox.Show(this,
                    $"1つの項目に作れるタスクは {ProjectData.MaxTasksPerStep} 件までです。" + Environment.NewLine
                    + "終わったタスクを完了にするか、要らないタスクを見直してください。",
                    "タスクを作る", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The board is loaded before the legacy-screen check. LoadBoard falls back to a board
            // that holds only this project if loading throws.
            var board = LoadBoard();
            string requester = MainWindow.CurrentPerson;
            if (App.RefuseLegacyScreen(this)) return;
            // AskWindow gets the board, the requester and an automatic calendar built from the
            // board and step settings. The dialog result must be exactly true to continue.
            var ask = new AskWindow(board, requester, CalendarLogic.MakeAutomatic(board, steps)) { Owner = this };
            if (ask.ShowDialog() != true) return;

            // The task is created with the not-started status, this step's id, the chosen
            // assignee, the current person as requester, and a minute-precision creation time.
            var newTask = new TaskData
            {
                Subject = ask.Subject,
                Status = "未着手",
                StepId = stepId,
                Assignee = ask.Person,
                RequestedBy = requester,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
            };
            // EnsureId is seeded with the list count plus one. For example, three existing tasks
            // give 4.
            newTask.EnsureId(project.Tasks.Count + 1);
            newTask.Touch();
            // The task is added before the over-limit branch, so it exists in project.Tasks even
            // while it waits for the administrator.
            project.Tasks.Add(newTask);
            Saved = true;
            // When AskWindow reports the assignee is over the limit, TaskLimit.AskAdmin sends the
            // request. The hint says that approving it stops one of the assignee's tasks.
            if (ask.OverLimit)
            {
                TaskLimit.AskAdmin(board, newTask, requester, ask.Person, new RequestLogic());
                HintText.Text = $"★{TaskLimit.AdminName()}の判断を待っています：{newTask.Subject}"
                    + $"　（通すときは、{ask.Person} さんの1件を止めます）";
            }
            else
            {
                HintText.Text = "タスクを作りました：" + newTask.Subject
                    + (ask.Person.Length > 0 ? "　" + TaskLimit.StatusLine(board, requester, ask.Person) : "");
            }
            // Selecting the new task also marks it read and shows its details.
            Select(newTask);
        }

        // ============================================================
        //  緊急・プッシュ
        // ============================================================
        private void 解除を出す(bool selected, string sender)
        {
            // 出したのが自分であるものだけ。受け取ったものは取り下げられない。
            bool can = selected && urgentPush.CanRelease(current!.Id, sender);
            // The release button and its note are shown together, and only when a task is selected
            // and the store allows this sender to release.
            ReleaseButton.Visibility = can ? Visibility.Visible : Visibility.Collapsed;
            ReleaseNote.Visibility = can ? Visibility.Visible : Visibility.Collapsed;
            if (!can) return;
            // Counts the live records on the task whose sender matches after trimming, so the note
            // states how many of the user's own notices will be withdrawn.
            int mine = urgentPush.生きているもの(current!.Id)
                .Count(x => Same(x.Sender, sender));
            ReleaseNote.Text = $"★あなたが出した {mine} 件を取り下げます（受け取った人は取り下げられません）";
        }

        /// <summary>
        /// Null is treated as empty and both sides are trimmed. The comparison is ordinal, so names
        /// that differ only in case do not match.
        /// </summary>
        private static bool Same(string? a, string? b) =>
            string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);

        /// <summary>
        /// Asks for OK first. Release returns false when nothing was withdrawn, and the user is
        /// told. The controls are redrawn either way.
        /// </summary>
        private void Release_Click(object sender, RoutedEventArgs e)
        {
            if (current is null) return;
            string me = MainWindow.CurrentPerson;
            if (MessageBox.Show(this,
                    "あなたが出した緊急・プッシュを取り下げますか。\n\n"
                    + "★相手の「先に対応してください」からも外れます。\n"
                    + "★取り下げたあと、もう一度出すこともできます。",
                    "解除する", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            if (!urgentPush.Release(current.Id, me))
                MessageBox.Show(this, "★取り下げるものがありませんでした。", "解除する", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowUrgentPushControls();
        }

        /// <summary>
        /// Shows a crowding note for the assignee. It is hidden when nothing is selected or the
        /// task has no assignee.
        /// </summary>
        private void 相手の予定を見る(bool selected, string recipient)
        {
            if (!selected || recipient.Length == 0)
            {
                ScheduleAdviceNote.Visibility = Visibility.Collapsed;
                return;
            }
            // Each call reloads the board, so the schedule check sees what is on disk rather than
            // only this window's project.
            var board = LoadBoard();
            // Today's result is used unless the task's due date parses to another day and that day
            // is crowded. Then the due-date result replaces it.
            var today = ScheduleAdvice.調べる(board, recipient, DateTime.Today);
            if (DateTime.TryParse(current?.DueDate, out var due) && due.Date != DateTime.Today)
            {
                var forDue = ScheduleAdvice.調べる(board, recipient, due);
                if (forDue.過密) today = forDue; // その日のほうが詰まっていればそちら
            }
            // The note text is always set, but it is only visible when the chosen result is
            // crowded.
            ScheduleAdviceNote.Text = today.言葉;
            ScheduleAdviceNote.Visibility = today.過密 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Any exception while loading yields a board that holds only this window's project. The
        /// dialogs and the schedule check still get data, just without other projects.
        /// </summary>
        private BoardData LoadBoard()
        {
            try { return new ProgressDataService().Load(MainWindow.FindDataPath()); }
            catch (Exception) { return new BoardData { Projects = new List<ProjectData> { project } }; }
        }

        /// <summary>
        /// Clears the detail panels and refreshes the urgent and waiting areas. It then either
        /// shows a placeholder or fills the dates, work plans, header and chat for current.
        /// </summary>
        private void ShowTask()
        {
            TaskHeadPanel.Children.Clear();
            ChatPanel.Children.Clear();
            QuickReplyPanel.IsEnabled = current is not null;
            // Called again at the end after the chat is rebuilt. This first call puts the buttons
            // in the right state even when the method returns early for no selection.
            ShowUrgentPushControls();
            ShowWaiting();

            if (current is null)
            {
                HandleDatePanel.Visibility = Visibility.Collapsed;
                WorkPlanPanel.Visibility = Visibility.Collapsed;
                HandleDateWarning.Visibility = Visibility.Collapsed;
                TaskHeadPanel.Children.Add(new TextBlock
                {
                    Text = "左からタスクを選んでください。",
                    Foreground = Brush("#69727E")
                });
                return;
            }
            HandleDatePanel.Visibility = Visibility.Visible;
            WorkPlanPanel.Visibility = Visibility.Visible;
            // The date box is cleared on every redraw, so a typed but unsaved date is lost when
            // the selection changes.
            HandleDateBox.Text = "";
            HandleDatesPanel.Children.Clear();
            bool late = false;
            // A handle date is late only when both it and the task's due date parse and its date
            // is after the due date. A missing due date never marks a date late.
            foreach (string handleDate in current.HandleDatesOrLegacy())
            {
                bool dateIsLate = CalendarLogic.TryDate(handleDate, out var handle)
                    && CalendarLogic.TryDate(current.DueDate, out var due)
                    && handle.Date > due.Date;
                // late collects across all dates, so one late date is enough to show the warning.
                late |= dateIsLate;
                var row = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 10, 5)
                };
                row.Children.Add(new TextBlock
                {
                    Text = handleDate,
                    Foreground = (System.Windows.Media.Brush)FindResource(dateIsLate ? "NgInk" : "Ink"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The button's Tag carries the date string. RemoveHandleDate_Click reads it back
                // with a pattern match.
                var remove = new Button
                {
                    Content = "外す",
                    Tag = handleDate,
                    Style = (Style)FindResource("BrilevioButton"),
                    Margin = new Thickness(5, 0, 0, 0)
                };
                remove.Click += RemoveHandleDate_Click;
                row.Children.Add(remove);
                HandleDatesPanel.Children.Add(row);
            }
            HandleDateWarning.Text = "赤い対応日は期限より後です。段取りを相談してください。";
            HandleDateWarning.Visibility = late ? Visibility.Visible : Visibility.Collapsed;
            // Work plans are compared with the step's due date (DueOf), not the task's own due
            // date used for handle dates above.
            ShowWorkPlans();
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock
            {
                Text = current.Subject,
                FontWeight = FontWeights.Bold,
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The status pill shows the done label for finished tasks, otherwise the raw Status
            // text, with green or amber colors.
            header.Children.Add(new Border
            {
                Background = Brush(current.IsDone ? "#E8F5EC" : "#FFF4E0"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 2, 9, 2),
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = current.IsDone ? "完了" : current.Status,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brush(current.IsDone ? "#1F7A45" : "#9A6209")
                }
            });
            TaskHeadPanel.Children.Add(header);
            // The updated part appears only when UpdatedAt is non-empty, so a task that was never
            // touched shows only its id and creation time.
            TaskHeadPanel.Children.Add(new TextBlock
            {
                Text = "ID " + current.Id + "　／　作成 " + current.CreatedAt
                    + (current.UpdatedAt.Length > 0 ? "　／　更新 " + current.UpdatedAt : ""),
                FontSize = 11,
                Foreground = Brush("#98A0AB"),
                Margin = new Thickness(0, 6, 0, 0)
            });

            // Chat goes last because ShowUrgentPushControls afterwards depends on current being
            // fully set up.
            ShowChat();
            ShowUrgentPushControls();
        }

        // ============================================================
        //  緊急・プッシュ・送信
        // ============================================================
        private void ShowUrgentPushControls()
        {
            // Sets the enabled state and notes for the urgent and push buttons, the schedule
            // advice, the release controls and the quick-reply buttons, all from the store and the
            // selected task.
            bool selected = current is not null;
            string me = MainWindow.CurrentPerson;
            // The recipient is always the trimmed assignee. With no assignee it is "", and the
            // overload checks below then stay false.
            string recipient = current?.Assignee?.Trim() ?? "";
            int remain = selected ? urgentPush.UrgentRemaining(me, recipient, DateTime.Today) : 0;
            UrgentButton.IsEnabled = selected && urgentPush.CanUrgent(me, recipient, DateTime.Today);
            bool overload = selected && recipient.Length > 0 && urgentPush.抱えすぎ(recipient);
            int busy = selected && recipient.Length > 0 ? urgentPush.抱えている数(recipient) : 0;
            // Priority: nothing selected, then the recipient's overload, then the remaining count
            // when urgent is allowed, otherwise the today-already-used text.
            UrgentNote.Text = !selected ? "タスクを選ぶと使えます"
                : overload ? $"★{recipient} さんは {busy} 件の緊急・プッシュを抱えています！"
                : UrgentButton.IsEnabled ? $"今日あと {remain} 回使えます"
                : "同じ相手への緊急は今日使いました";

            // Push use is counted per task, sender and recipient, unlike urgent, which is counted
            // per sender and recipient per day.
            int used = selected ? urgentPush.PushUsed(current!.Id, me, recipient) : 0;
            var today = System.DateTime.Today;
            bool late = selected && UrgentPushStore.IsOverdue(current!.DueDate, today);
            PushButton.IsEnabled = selected && urgentPush.CanPush(current!.Id, me, recipient, current.DueDate, today);
            bool soon = selected && UrgentPushStore.期日間際(current!.DueDate, today);
            // First match wins. For example, if PushLimit pushes are used the limit text shows
            // even when the date is fine. A due date that does not parse gives the no-date text. A
            // date outside the window gives the days-before text.
            PushNote.Text = !selected ? "タスクを選ぶと使えます"
                : overload                ? $"★{recipient} さんは {busy} 件の緊急・プッシュを抱えています！"
                : used >= UrgentPushStore.PushLimit ? "2回まで"
                : !(selected && DateTime.TryParse(current!.DueDate, out _)) ? "★期日が決まっているタスクにだけ使えます"
                : !soon && !late ? $"★期日の {UrgentPushStore.PushDaysBefore} 日前から使えます"
                : $"あと {UrgentPushStore.PushLimit - used} 回使えます";

            // These two helpers read current, so they must run after the selection state is known.
            相手の予定を見る(selected, recipient);
            解除を出す(selected, me);

            // With no selection the mode is TaskNoticeKind.なし, so the else branch runs and the
            // talk button is disabled.
            var mode = selected ? urgentPush.ReplyMode(current!.Id, me) : TaskNoticeKind.なし;
            // First every quick-reply button follows the selection. The branch below then narrows
            // them when a push or urgent notice is active.
            foreach (var child in QuickReplyPanel.Children.OfType<Button>())
                child.IsEnabled = selected;
            AnswerAcceptButton.IsEnabled = selected;
            AnswerUnsureButton.IsEnabled = selected;
            AnswerDifficultButton.IsEnabled = selected;
            // Under a push or urgent notice only the today and tomorrow replies, the talk button,
            // and, for urgent only, the difficult button stay enabled. The answer box is forced
            // visible.
            if (mode is TaskNoticeKind.プッシュ or TaskNoticeKind.緊急)
            {
                foreach (var child in QuickReplyPanel.Children.OfType<Button>())
                    child.IsEnabled = false;
                ReplyTodayButton.IsEnabled = true;
                ReplyTomorrowButton.IsEnabled = true;
                AnswerBox.Visibility = Visibility.Visible;
                AnswerAcceptButton.IsEnabled = false;
                AnswerUnsureButton.IsEnabled = false;
                AnswerDifficultButton.IsEnabled = mode == TaskNoticeKind.緊急;
                AnswerTalkButton.IsEnabled = true;
            }
            else
            {
                AnswerTalkButton.IsEnabled = selected;
            }
        }

        /// <summary>
        /// AddUrgent throws when the store refuses, and the message is shown in the hint with a ★
        /// prefix. On success both sides are redrawn so counts and notice cards update.
        /// </summary>
        private void Urgent_Click(object sender, RoutedEventArgs e)
        {
            if (current is null) return;
            try
            {
                urgentPush.AddUrgent(MainWindow.CurrentPerson, current.Assignee, project.Name, current.Id, current.Subject);
                // ShowTask redraws the notice cards and buttons. ShowTaskList re-sorts the list,
                // since the urgent kind drives its order.
                ShowTask();
                ShowTaskList();
                HintText.Text = "緊急として " + current.Assignee + " さんへ知らせました。";
            }
            catch (Exception ex)
            {
                HintText.Text = "★" + ex.Message;
            }
        }

        /// <summary>
        /// Same flow as Urgent_Click. The returned record's Number is the push count shown in the
        /// hint.
        /// </summary>
        private void Push_Click(object sender, RoutedEventArgs e)
        {
            if (current is null) return;
            try
            {
                var rec = urgentPush.AddPush(MainWindow.CurrentPerson, current.Assignee, project.Name,
                    current.Id, current.Subject, current.DueDate);
                ShowTask();
                ShowTaskList();
                HintText.Text = $"プッシュ {rec.Number} 回目を {current.Assignee} さんへ知らせました。";
            }
            catch (Exception ex)
            {
                HintText.Text = "★" + ex.Message;
            }
        }

        /// <summary>
        /// An empty box returns without any message. A value that does not parse brings up a format
        /// warning.
        /// </summary>
        private void SaveHandleDate_Click(object sender, RoutedEventArgs e)
        {
            if (current is null) return;
            string value = HandleDateBox.Text.Trim();
            if (value.Length > 0 && !ScheduleLogic.Parse(value).HasValue)
            {
                MessageBox.Show(this, "日付は yyyy-MM-dd で入力してください。",
                    "入力を確認してください", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (value.Length == 0) return;
            // AddHandleDate returns false for a date that is already present. The task is still
            // touched, but Saved only turns true when a date was really added.
            bool added = current.AddHandleDate(value);
            current.Touch();
            Saved |= added;
            ShowTask();
            ShowTaskList();
            HintText.Text = added
                ? "対応日を " + value + " に追加しました。"
                : value + " はすでに登録されています。";
        }

        private void HandleDatePicker_Click(object sender, RoutedEventArgs e)
            => OpenDatePopup(HandleDatePopup, sender);

        private void WorkPlanDatePicker_Click(object sender, RoutedEventArgs e)
            => OpenDatePopup(WorkPlanDatePopup, sender);

        /// <summary>
        /// Opens the popup below the button that was pressed. A sender that is not a UIElement
        /// leaves PlacementTarget null.
        /// </summary>
        private static void OpenDatePopup(System.Windows.Controls.Primitives.Popup popup, object placementTarget)
        {
            popup.PlacementTarget = placementTarget as UIElement;
            popup.IsOpen = true;
        }

        /// <summary>
        /// Picking a date only fills the text box and closes the popup. Nothing is saved until the
        /// save or add button is pressed.
        /// </summary>
        private void HandleDateCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is Calendar { SelectedDate: { } date }) HandleDateBox.Text = DateText(date);
            HandleDatePopup.IsOpen = false;
        }

        private void WorkPlanDateCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is Calendar { SelectedDate: { } date }) WorkPlanDateBox.Text = DateText(date);
            WorkPlanDatePopup.IsOpen = false;
        }

        /// <summary>
        /// The shared yyyy-MM-dd format used for both date boxes.
        /// </summary>
        public static string DateText(DateTime date) => date.ToString("yyyy-MM-dd");

        /// <summary>
        /// Drops the time part. For example, a value at 14:30 becomes midnight of the same day.
        /// </summary>
        public static DateTime EarliestSelectableDate(DateTime today) => today.Date;

        /// <summary>
        /// The date comes from the pressed button's Tag. Saved and Touch only apply when
        /// RemoveHandleDate reports a removal.
        /// </summary>
        private void RemoveHandleDate_Click(object sender, RoutedEventArgs e)
        {
            if (current is null || sender is not Button { Tag: string value }) return;
            if (current.RemoveHandleDate(value))
            {
                current.Touch();
                Saved = true;
            }
            ShowTask();
            ShowTaskList();
            HintText.Text = "対応日 " + value + " を外しました。";
        }

        /// <summary>
        /// Unlike MainWindow.CurrentPerson, this reads the speaker combo box. It returns "" when
        /// nothing is selected or the content is null.
        /// </summary>
        private string CurrentPerson()
            => (SpeakerBox.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim() ?? "";

        /// <summary>
        /// Lists each member's planned dates. A remove button appears only where
        /// WorkPlanLogic.CanEdit lets the chosen speaker edit that member.
        /// </summary>
        private void ShowWorkPlans()
        {
            WorkPlanRows.Children.Clear();
            if (current is null) return;
            string actor = CurrentPerson();
            foreach (var plan in current.WorkPlans ?? new List<WorkPlan>())
            {
                var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 5) };
                row.Children.Add(new TextBlock
                {
                    Text = plan.Member,
                    FontWeight = FontWeights.Bold,
                    MinWidth = 90,
                    VerticalAlignment = VerticalAlignment.Center
                });
                foreach (string date in plan.Dates ?? new List<string>())
                {
                    // A date is flagged against the step's due date from project.DueOf(stepId).
                    bool late = WorkPlanLogic.IsLate(date, project.DueOf(stepId));
                    row.Children.Add(new TextBlock
                    {
                        Text = date + (late ? " ★期限を過ぎています" : ""),
                        Foreground = (System.Windows.Media.Brush)FindResource(late ? "NgInk" : "Ink"),
                        Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    if (WorkPlanLogic.CanEdit(actor, plan.Member))
                    {
                        // The Tag holds a (member, date) tuple. RemoveWorkPlan_Click deconstructs
                        // it to find the entry.
                        var remove = new Button
                        {
                            Content = "外す",
                            Tag = (plan.Member, date),
                            Style = (Style)FindResource("BrilevioButton"),
                            Margin = new Thickness(0, 0, 8, 0)
                        };
                        remove.Click += RemoveWorkPlan_Click;
                        row.Children.Add(remove);
                    }
                }
                WorkPlanRows.Children.Add(row);
            }
        }

        /// <summary>
        /// Accepts only a date CalendarLogic.TryDate can parse. An empty box therefore shows the
        /// format warning here, unlike the handle date box.
        /// </summary>
        private void AddWorkPlan_Click(object sender, RoutedEventArgs e)
        {
            if (current is null) return;
            string value = WorkPlanDateBox.Text.Trim();
            if (!CalendarLogic.TryDate(value, out _))
            {
                MessageBox.Show(this, "日付は yyyy-MM-dd で入力してください。",
                    "入力を確認してください", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string member = CurrentPerson();
            // Counts every planned date across all members before and after adding. For example, 3
            // then 4 means the date was new. An unchanged count means a duplicate, so Saved is not
            // set.
            int before = (current.WorkPlans?.SelectMany(x => x.Dates ?? new List<string>()) ?? Enumerable.Empty<string>()).Count();
            // The chosen speaker is passed as both the actor and the member, so this button only
            // adds to the speaker's own plan.
            WorkPlanLogic.AddDate(current, member, member, value);
            int after = (current.WorkPlans?.SelectMany(x => x.Dates ?? new List<string>()) ?? Enumerable.Empty<string>()).Count();
            Saved |= after > before;
            current.Touch();
            WorkPlanDateBox.Clear();
            ShowWorkPlans();
            HintText.Text = after > before ? "自分の作業予定を " + value + " に入れました。" : value + " はすでに登録されています。";
        }

        /// <summary>
        /// The tuple comes from the button's Tag. The removal is checked against the speaker
        /// currently chosen in the combo box.
        /// </summary>
        private void RemoveWorkPlan_Click(object sender, RoutedEventArgs e)
        {
            if (current is null || sender is not Button { Tag: (string member, string date) }) return;
            if (WorkPlanLogic.RemoveDate(current, CurrentPerson(), member, date))
            {
                current.Touch();
                Saved = true;
            }
            ShowWorkPlans();
            HintText.Text = "自分の作業予定 " + date + " を外しました。";
        }

        /// <summary>
        /// The null check covers calls made before WorkPlanRows is assigned, which can happen while
        /// XAML initialization sets the initial selection.
        /// </summary>
        private void SpeakerBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WorkPlanRows is not null) ShowWorkPlans();
        }

        /// <summary>
        /// Urgent and push records for the task are drawn first, then chat messages. The
        /// placeholder appears only when both are empty.
        /// </summary>
        private void ShowChat()
        {
            ChatPanel.Children.Clear();
            if (current is null) return;
            var pushes = urgentPush.ForTask(current.Id);
            foreach (var x in pushes)
            {
                // A record with a positive Number and a blank Date is labeled as push number N.
                // Anything else is labeled urgent.
                string kind = x.Number > 0 && string.IsNullOrWhiteSpace(x.Date) ? $"プッシュ {x.Number} 回目" : "緊急";
                ChatPanel.Children.Add(new Border
                {
                    Background = (System.Windows.Media.Brush)FindResource("UrgentPushBg"),
                    BorderBrush = (System.Windows.Media.Brush)FindResource("UrgentPushInk"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = (CornerRadius)FindResource("TaskChatCardRadius"),
                    Padding = (Thickness)FindResource("TaskChatCardPadding"),
                    Margin = (Thickness)FindResource("TaskChatCardMargin"),
                    Child = new TextBlock
                    {
                        Text = $"★{kind}　{x.Sender} → {x.Recipient}"
                            + (x.Reply.Length > 0 ? "\n返事：" + x.Reply : "\nまだ返事はありません"),
                        Foreground = (System.Windows.Media.Brush)FindResource("UrgentPushInk"),
                        FontWeight = FontWeights.Bold,
                        TextWrapping = TextWrapping.Wrap
                    }
                });
            }
            // Returns early here, so ScrollToEnd is skipped when there is nothing to scroll.
            if (current.Chat.Count == 0 && pushes.Count == 0)
            {
                ChatPanel.Children.Add(new TextBlock
                {
                    Text = "まだ発言はありません。下に書いて「書き込む」を押してください。",
                    Foreground = Brush("#98A0AB"),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            // Each card compares its speaker with the speaker box's current choice to decide the
            // own-message color.
            foreach (var x in current.Chat)
                ChatPanel.Children.Add(ChatCard(x, CurrentPerson()));
            ChatScroll.ScrollToEnd();
        }

        /// <summary>
        /// 吹き出しは作らず、アバター付きのカードにする。
        /// 誰が使っても崩れない。自分の発言だけ、やわらかい紫の地色で区別する。
        /// </summary>
        private UIElement ChatCard(ChatMessage message, string me)
        {
            // Both names are trimmed and compared ordinally. A null speaker never matches, even
            // when the speaker box is empty.
            bool mine = string.Equals(message.Speaker?.Trim(), me?.Trim(), StringComparison.Ordinal);
            var root = new Grid
            {
                HorizontalAlignment = mine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left
            };
            // The avatar column sizes to its content. The card column is fixed at 420, so long
            // text wraps inside it.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });

            var avatar = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = (CornerRadius)FindResource("TaskAvatarRadius"),
                Background = (System.Windows.Media.Brush)FindResource("Brand"),
                Margin = new Thickness(0, 2, 8, 0),
                Child = new TextBlock
                {
                    Text = AvatarLetter(message.Speaker),
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            root.Children.Add(avatar);

            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            content.Children.Add(new TextBlock
            {
                Text = message.Speaker,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = (System.Windows.Media.Brush)FindResource("InkSub"),
                Margin = new Thickness(0, 0, 8, 4)
            });
            // The timestamp sits in column 1 of the first row. The message text below spans both
            // columns.
            var timestamp = new TextBlock
            {
                Text = ChatTimestamp(message.At, DateTime.Now),
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("InkFaint"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(timestamp, 1);
            content.Children.Add(timestamp);
            var text = new TextBlock
            {
                Text = message.Text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink")
            };
            Grid.SetRow(text, 1);
            Grid.SetColumnSpan(text, 2);
            content.Children.Add(text);

            var card = new Border
            {
                Background = (System.Windows.Media.Brush)FindResource(mine ? "TaskOwnChatBg" : "ProgressCardBg"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)FindResource("TaskChatCardRadius"),
                Padding = (Thickness)FindResource("TaskChatCardPadding"),
                Margin = (Thickness)FindResource("TaskChatCardMargin"),
                Effect = (System.Windows.Media.Effects.Effect)FindResource("CardShadow"),
                Child = content
            };
            Grid.SetColumn(card, 1);
            root.Children.Add(card);
            return root;
        }

        /// <summary>
        /// A value that does not parse is treated as now, so it shows as today. Example: with now
        /// at 10:00 on some day, a value from the previous day at 09:15 gives the yesterday label
        /// with 09:15. Older values give month/day and time.
        /// </summary>
        public static string ChatTimestamp(string value, DateTime now)
        {
            if (!DateTime.TryParse(value, out var timestamp)) timestamp = now;
            if (timestamp.Date == now.Date) return $"今日 {timestamp:HH:mm}";
            if (timestamp.Date == now.Date.AddDays(-1)) return $"昨日 {timestamp:HH:mm}";
            return $"{timestamp:M/d HH:mm}";
        }

        /// <summary>
        /// A blank or null name gives "AI". Otherwise the result is the first character of the
        /// trimmed name.
        /// </summary>
        public static string AvatarLetter(string? name)
        {
            string trimmed = name?.Trim() ?? "";
            if (trimmed.Length == 0) return "AI";
            return trimmed.Substring(0, 1);
        }

        /// <summary>
        /// Applies a chat message to the task, then persists it. If persistence fails, it restores
        /// the chat list, every message's RepliedBy list and UpdatedAt to how they were before.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> TryPersistChatAsync(
            TaskData task,
            ChatMessage message,
            string speaker,
            Func<System.Threading.Tasks.Task<bool>> persistAsync)
        {
            // A message already in the list is neither added again nor removed on rollback.
            bool hadMessage = task.Chat.Contains(message);
            string updatedBefore = task.UpdatedAt;
            // Each RepliedBy list is copied, so the snapshot does not change when MarkReplied
            // edits the live lists.
            var replyBefore = task.Chat.Select(x => (message: x, repliedBy: (x.RepliedBy ?? new List<string>()).ToList())).ToList();
            if (!hadMessage) task.Chat.Add(message);
            QuickReply.MarkReplied(task, speaker);
            task.Touch();
            bool saved;
            // An exception from the callback is treated the same as a false result.
            try { saved = await persistAsync(); }
            catch { saved = false; }
            if (saved) return true;
            if (!hadMessage) task.Chat.Remove(message);
            // Rollback reassigns the copied lists rather than editing the live ones.
            foreach (var snapshot in replyBefore) snapshot.message.RepliedBy = snapshot.repliedBy;
            task.UpdatedAt = updatedBefore;
            return false;
        }

        /// <summary>
        /// Needs a selected task and non-blank text. It then hands off to the interaction view
        /// model, or writes the message with optional persistence.
        /// </summary>
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (current is null)
            {
                MessageBox.Show(this, "先に、左からタスクを選んでください。", "書き込む",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string text = ChatInput.Text.Trim();
            if (text.Length == 0) return;
            var interaction = interactionFactory?.Invoke(current);
            if (interaction is not null)
            {
                // On the interaction path the input is cleared only when the view model reports
                // success.
                var result = await interaction.ReplyAsync(text, NewInteractionOperation("REPLY"), System.Threading.CancellationToken.None);
                HintText.Text = result.Message;
                if (result.IsSuccess) ChatInput.Clear();
                return;
            }
            // A message containing "@AI" (ordinal, case-sensitive) first saves a consultation file
            // through AskKing. If that fails, nothing is written to chat and the input stays.
            bool mentionsAi = text.Contains("@AI", StringComparison.Ordinal);
            if (mentionsAi && !AskKing(text))
            {
                HintText.Text = "相談書を作れませんでした。入力内容は残しています。［AIへ渡す相談書を作る］をもう一度押してください。";
                ChatInput.Focus();
                return;
            }

            // Falls back to a fixed speaker name when no speaker item is selected. Other paths
            // here normalize the name instead.
            string speaker = (SpeakerBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ボス";
            var message = ChatMessage.New(speaker, text);
            // When the needs-reply box is ticked, the message records a reply-by date from
            // ReplyBy. That date is "" when the chosen tag is not a number.
            if (NeedsReplyBox.IsChecked == true)
            {
                // いつまでに答えが欲しいかを残す
                message.NeedsReply = true;
                message.ReplyBy = ReplyBy();
            }

            // Saved is remembered so a failed save can put the flag back exactly as it was.
            bool savedBeforeSend = Saved;
            if (persistAsync is not null)
            {
                // Sending is locked while the save is awaited, so a second click cannot start
                // another save. The finally block unlocks it whether the save succeeded, failed or
                // threw.
                SendButton.IsEnabled = false;
                ChatInput.IsReadOnly = true;
                HintText.Text = "保存しています…";
                try
                {
                    if (!await TryPersistChatAsync(current, message, speaker, persistAsync))
                    {
                        Saved = savedBeforeSend;
                        ShowChat();
                        ShowTaskList();
                        HintText.Text = "保存できませんでした。入力内容は残しています。台帳の状態を確認して、もう一度お試しください。";
                        ChatInput.Focus();
                        return;
                    }
                }
                finally { SendButton.IsEnabled = true; ChatInput.IsReadOnly = false; }
            }
            else
            {
                // Without a persistence callback the message is applied in memory with the same
                // steps TryPersistChatAsync uses, but without a rollback.
                current.Chat.Add(message);
                QuickReply.MarkReplied(current, speaker);
                current.Touch();
            }
            Saved = true;

            ChatInput.Clear();
            NeedsReplyBox.IsChecked = false;
            ShowChat();
            ShowTaskList();
            // When @AI was used, the hint AskKing already set stays in place.
            if (!mentionsAi) HintText.Text = "書き込みました。";
        }

        // ============================================================
        //  回答ボタン
        // ============================================================
        private async void QuickReply_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag string names the reply. Buttons without a string Tag are ignored.
            if (current is null || sender is not Button { Tag: string tag }) return;
            var interaction = interactionFactory?.Invoke(current);
            if (interaction is not null)
            {
                // On the interaction path the talk reply sends its fixed lead text plus the reason
                // box, trimmed. Other tags are sent as they are.
                string replyText = tag == "相談したい"
                    ? ("相談したいことがあります。" + ReasonBox.Text?.Trim()).Trim()
                    : tag;
                var interactionResult = await interaction.ReplyAsync(replyText, NewInteractionOperation("QUICK-REPLY"), System.Threading.CancellationToken.None);
                HintText.Text = interactionResult.Message;
                return;
            }
            string replySpeaker = (SpeakerBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
            replySpeaker = AltaRo.NwsNames.Current("プロジェクト管理").Normalize(replySpeaker);
            // The reply mode is looked up for the current person, so the urgent and push handling
            // below depends on what this user received.
            var urgentAction = urgentPush.ReplyMode(current.Id, MainWindow.CurrentPerson);
            // The talk reply needs a reason. It adds a message that needs a reply from the
            // requester and, under a push or urgent notice, records the reply in the store.
            if (tag == "相談したい")
            {
                string reason = ReasonBox.Text?.Trim() ?? "";
                if (reason.Length == 0)
                {
                    HintText.Text = "★何を相談したいかを、下の欄に書いてから押してください。";
                    ReasonBox.Focus();
                    return;
                }
                current.Chat.Add(new ChatMessage
                {
                    At = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    Speaker = replySpeaker,
                    Text = "相談したいことがあります。" + reason,
                    NeedsReply = true,
                    ReplyFrom = current.RequestedBy
                });
                if (urgentAction is TaskNoticeKind.プッシュ or TaskNoticeKind.緊急)
                    urgentPush.Reply(current.Id, MainWindow.CurrentPerson, "相談したい");
                Saved = true;
                ReasonBox.Text = "";
                ShowTask();
                ShowTaskList();
                HintText.Text = "★相談したい、と伝えました。"
                    + (current.RequestedBy.Length > 0 ? "　" + current.RequestedBy + " さんの返事を待ちます。" : "")
                    + "　★これは断りではありません。話し合って、いつやるかを決めてください。";
                return;
            }
            // An urgent "できません" only records "難しい" in the store. No chat message is written, and
            // nothing is redrawn if Reply returns false.
            if (urgentAction == TaskNoticeKind.緊急 && tag == "できません")
            {
                if (urgentPush.Reply(current.Id, MainWindow.CurrentPerson, "難しい"))
                {
                    ShowTask();
                    HintText.Text = "「難しい」と返事を記録しました。";
                }
                return;
            }
            // Tags that are not QuickReplyKind names are ignored. Enum.TryParse also accepts
            // numeric strings.
            if (!Enum.TryParse(tag, out QuickReplyKind kind)) return;
            string reasonText = ReasonBox.Text?.Trim() ?? "";
            // A target date is needed only for kinds where QuickReply.NeedsDate is true.
            // ThinkingBy defaults to tomorrow when the chosen tag is not a number.
            string when = QuickReply.NeedsDate(kind) ? ThinkingBy() : "";
            try
            {
                // A RequestLogic is passed only for kinds that need a request log. An
                // ArgumentException from Apply goes to the catch below, which keeps the reason box
                // focused.
                ScheduleRequest? asked = QuickReply.Apply(current, kind, replySpeaker, DateTime.Today,
                    NeedsRequestLog(kind) ? new RequestLogic() : null, reasonText, when, "プロジェクト管理");
                // Under a push or urgent notice the reply is also stored. 予定に入れる then adds a
                // handle date for today, tomorrow or the answer date.
                if (urgentAction is TaskNoticeKind.プッシュ or TaskNoticeKind.緊急)
                {
                    urgentPush.Reply(current.Id, MainWindow.CurrentPerson, tag);
                    予定に入れる(tag, when);
                }
                Saved = true;
                ShowTask();
                ShowTaskList();
                HintText.Text = "「" + QuickReply.TextOf(kind) + "」と書き込みました。"
                    + (when.Length > 0 ? "　★" + when + " までに答えを出します。" : "")
                    + (入れた予定.Length > 0 ? $"　★{入れた予定} を対応日に入れました（カレンダーと線表に出ます）。" : "")
                    + (asked is not null ? "　AIへ渡しました。" : "");
                // Reset after the hint has read it, so a later reply does not repeat an old date.
                入れた予定 = "";

                // 選んだ答えに合わせて、AIの進め方と期日の案を出す
                if (QuickReply.AceHelps(kind))
                    ShowAcePlans(kind, reasonText);
                else
                {
                    AcePlanBox.Visibility = Visibility.Collapsed;
                    ReasonBox.Text = "";
                }
            }
            catch (ArgumentException ex)
            {
                HintText.Text = "★" + ex.Message;
                ReasonBox.Focus();
            }
        }

        /// <summary>
        /// Refreshes the to-do banner and rank row for the current person. Both hide themselves
        /// when nothing is selected.
        /// </summary>
        private void ShowWaiting()
        {
            string me = MainWindow.CurrentPerson;
            AceHelpText.Text = "※「迷います」「難しい」を押すと、AIが方法と期日の案を出します。";
            ShowTodo(me);
            ShowTaskRank();
        }

        /// <summary>
        /// Only the importance comes from the box. The urgency half of the existing rank code is
        /// kept. Changes made by ShowTaskRank itself are skipped through loadingRank.
        /// </summary>
        private void TaskRank_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (loadingRank || current is null) return;
            string importance = TagOf(TaskImportanceBox);
            int urgency = Rank.Parse(current.Rank).Item2;
            // Rank.Code builds the new code. An empty result means the rank was removed, and the
            // hint says so.
            current.Rank = Rank.Code(importance, urgency);
            current.Touch();
            Saved = true;
            TaskUrgentMark.Visibility = Rank.IsUrgent(current.Rank) ? Visibility.Visible : Visibility.Collapsed;
            ShowTaskList();
            HintText.Text = current.Rank.Length > 0
                ? "区分を " + current.Rank + " にしました。"
                : "区分を外しました。";
        }

        /// <summary>
        /// Selects the first item whose Tag text equals the given tag. With no match it falls back
        /// to the first item.
        /// </summary>
        private static void SelectByTag(ComboBox box, string tag)
        {
            foreach (var item in box.Items)
            {
                if (item is ComboBoxItem c && (c.Tag?.ToString() ?? "") == tag)
                {
                    box.SelectedItem = c;
                    return;
                }
            }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns "" when nothing is selected or the item has no Tag.
        /// </summary>
        private static string TagOf(ComboBox box) =>
            (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

        /// <summary>
        /// AIへ渡す相談書を作る。
        /// 欄がカラなら、いま見ているタスクから相談文を組み立てます。
        /// </summary>
        private async void AskKing_Click(object sender, RoutedEventArgs e)
        {
            if (current is null)
            {
                HintText.Text = "★先に、左からタスクを選んでください。";
                return;
            }
            // With an empty input, the question is built from the subject, the optional detail and
            // a numbered list of open points from KingFollow.Read, such as "1. …".
            string question = ChatInput.Text?.Trim() ?? "";
            if (question.Length == 0)
            {
                var reading = KingFollow.Read(current);
                question = "このタスクについて相談させてください。\n\n【いま分かっていること】\n　"
                    + current.Subject + "\n"
                    + (current.Detail.Length > 0 ? "　" + current.Detail + "\n" : "")
                    + "\n【分からないこと】\n" + string.Join("\n", reading.Ask.Select((x, i) => $"　{i + 1}. {x}"));
            }
            // AskKing shows its own failure dialog. This hint adds that the input is kept and the
            // button can be pressed again.
            if (!AskKing(question))
            {
                HintText.Text = "相談書を作れませんでした。入力内容は残しています。"
                    + "［AIへ渡す相談書を作る］をもう一度押してください。";
                ChatInput.Focus();
                return;
            }

            // 相談したことを、このタスクの会話に残す
            string speaker = AltaRo.NwsNames.Current("プロジェクト管理").Normalize(
                (SpeakerBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
            // Leaves a chat note that a consultation file was made. With persistAsync it is saved
            // through TryPersistChatAsync and rolled back on failure.
            var note = ChatMessage.New(speaker, "AIへ渡す相談書を作りました（AI通信はしていません）");
            if (persistAsync is not null)
            {
                if (!await TryPersistChatAsync(current, note, speaker, persistAsync))
                {
                    HintText.Text = "相談書は作りましたが、履歴を保存できませんでした。"
                        + "入力内容は残しています。［AIへ渡す相談書を作る］をもう一度押してください。";
                    ChatInput.Focus();
                    return;
                }
            }
            else
            {
                current.Chat.Add(note);
                current.Touch();
            }
            // The input is cleared only after the file and the note both succeeded.
            Saved = true;
            ChatInput.Clear();
            ShowTask();
            ShowTaskList();
        }

        private void NeedsReply_Changed(object sender, RoutedEventArgs e)
        {
            // The reply-by label and its box are shown or hidden together with the tick.
            var visibility = NeedsReplyBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            ReplyByLabel.Visibility = visibility;
            ReplyByBox.Visibility = visibility;
        }

        /// <summary>
        /// Runs the given writer and turns any exception into a false return with the exception in
        /// error.
        /// </summary>
        public static bool TryCreateConsultationFile(string path, string content, Action<string, string> write, out Exception? error)
        {
            try
            {
                write(path, content);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Runs the given creator, which picks the final path. On failure path is "" and the
        /// exception is returned in error.
        /// </summary>
        public static bool TryCreateConsultationFile(
            string folder,
            string fileName,
            string content,
            Func<string, string, string, string> create,
            out string path,
            out Exception? error)
        {
            try
            {
                path = create(folder, fileName, content);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                path = "";
                error = ex;
                return false;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e) => Close();

        private void OpenDocuments_Click(object sender, RoutedEventArgs e)
        {
            new ProjectDocumentsWorkspaceWindow(project, dataFolder) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The legacy-screen check can stop this. When the schedule window saved, Saved propagates
        /// and the list is redrawn.
        /// </summary>
        private void OpenSchedule_Click(object sender, RoutedEventArgs e)
        {
            if (App.RefuseLegacyScreen(this)) return;
            var schedule = new ScheduleWindow(project, steps, dataFolder, persistAsync) { Owner = this };
            schedule.ShowDialog();
            if (schedule.Saved)
            {
                Saved = true;
                ShowTaskList();
            }
        }

        private void OpenReport_Click(object sender, RoutedEventArgs e)
        {
            new ProgressBoard.Views.Project.TaskDailyReportInputWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Opens help with an empty page list.
        /// </summary>
        private void Help_Click(object sender, RoutedEventArgs e)
            => new HelpWindow(Array.Empty<HelpPage>()) { Owner = this }.ShowDialog();

        /// <summary>
        /// Checks for a selection and non-blank input with hint messages, then hands off to
        /// Send_Click.
        /// </summary>
        private void ConfirmReply_Click(object sender, RoutedEventArgs e)
        {
            if (current is null)
            {
                HintText.Text = "返事をするTaskを選んでください。";
                return;
            }
            if (string.IsNullOrWhiteSpace(ChatInput.Text))
            {
                HintText.Text = "返事を入力してください。入力内容は保持しています。";
                return;
            }
            Send_Click(sender, e);
        }

        /// <summary>
        /// Sends the prompt with this project to the shared chat composition. A sent result shows
        /// the answer, otherwise SafeMessage. The input is never cleared here.
        /// </summary>
        private async void TaskAiSend_Click(object sender, RoutedEventArgs e)
        {
            string prompt = TaskAiInput.Text.Trim();
            if (prompt.Length == 0)
            {
                HintText.Text = "相談内容を入力してください。";
                return;
            }
            HintText.Text = "AI利用権限と対象プロジェクトを確認しています。";
            try
            {
                var result = await ProjectAiChatComposition.Current.SendAsync(project, prompt, System.Threading.CancellationToken.None);
                HintText.Text = result.Sent ? result.Answer : result.SafeMessage;
            }
            catch (OperationCanceledException)
            {
                HintText.Text = "AI送信を取り消しました。入力は残しています。";
            }
            catch
            {
                HintText.Text = "AIを利用できません。入力は残しています。";
            }
        }

        private void TaskAiWorkspace_Click(object sender, RoutedEventArgs e)
        {
            new ProjectAiChatWindow(project, null, TaskAiWorkspaceInput.Text, true) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Returns null without touching the hint when the factory gives no view model. Otherwise
        /// it shows the returned state's message.
        /// </summary>
        internal async System.Threading.Tasks.Task<TaskThreePaneUiState?> RequestInteractionAsync(
            TaskData task,
            string summary,
            OperationId operationId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var viewModel = interactionFactory?.Invoke(task);
            if (viewModel is null) return null;
            var state = await viewModel.RequestAsync(summary, operationId, cancellationToken);
            HintText.Text = state.Message;
            return state;
        }

        internal async System.Threading.Tasks.Task<TaskThreePaneUiState?> CompleteInteractionAsync(
            TaskData task,
            string summary,
            string artifactReference,
            OperationId operationId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var viewModel = interactionFactory?.Invoke(task);
            if (viewModel is null) return null;
            var state = await viewModel.CompleteAsync(summary, artifactReference, operationId, cancellationToken);
            HintText.Text = state.Message;
            return state;
        }

        /// <summary>
        /// The id is "UI-", the kind, "-", then a new GUID as 32 hex digits, so each call gets a
        /// distinct id.
        /// </summary>
        private static OperationId NewInteractionOperation(string kind)
            => new($"UI-{kind}-{Guid.NewGuid():N}");

        /// <summary>
        /// Needs print permission and a confirmed print dialog. It then builds a flow document
        /// listing each task of the step with its chat lines.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!Permission.EnsurePrintAllowed(this)) return;
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() != true) return;

            // ColumnWidth equals PageWidth so the document prints as one column across the
            // printable width.
            var document = new System.Windows.Documents.FlowDocument
            {
                FontFamily = new System.Windows.Media.FontFamily("Yu Gothic UI"),
                FontSize = 12,
                PagePadding = new Thickness(50),
                ColumnWidth = dialog.PrintableAreaWidth,
                PageWidth = dialog.PrintableAreaWidth
            };
            document.Blocks.Add(new System.Windows.Documents.Paragraph(
                new System.Windows.Documents.Run(project.Name + "　－　" + steps.NameOf(stepId) + "　タスク一覧"))
            {
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            // The print order is the order TasksOf returns, not the urgent-first order of the
            // on-screen list.
            var list = project.TasksOf(stepId);
            document.Blocks.Add(new System.Windows.Documents.Paragraph(
                new System.Windows.Documents.Run($"{list.Count(t => t.IsDone)} / {list.Count} 件 完了　／　印刷 {DateTime.Now:yyyy-MM-dd HH:mm}"))
            {
                FontSize = 11,
                Foreground = Brush("#69727E"),
                Margin = new Thickness(0, 0, 0, 14)
            });
            foreach (var t in list)
            {
                var paragraph = new System.Windows.Documents.Paragraph { Margin = new Thickness(0, 0, 0, 10) };
                paragraph.Inlines.Add(new System.Windows.Documents.Run((t.IsDone ? "☑ " : "☐ ") + t.Subject)
                {
                    FontWeight = FontWeights.Bold
                });
                if (t.Rank.Length > 0)
                    paragraph.Inlines.Add(new System.Windows.Documents.Run("　［" + t.Rank + "］") { FontSize = 11 });
                if (t.Assignee.Length > 0)
                    paragraph.Inlines.Add(new System.Windows.Documents.Run("　担当 " + t.Assignee) { FontSize = 11 });
                // Each chat line starts on a new line inside the task's paragraph, with speaker,
                // time and text.
                foreach (var chat in t.Chat)
                {
                    paragraph.Inlines.Add(new System.Windows.Documents.LineBreak());
                    paragraph.Inlines.Add(new System.Windows.Documents.Run($"　　{chat.Speaker}（{chat.At}）：{chat.Text}") { FontSize = 11 });
                }
                document.Blocks.Add(paragraph);
            }
            document.Blocks.Add(new System.Windows.Documents.Paragraph(
                new System.Windows.Documents.Run("© 株式会社サンプル工房　AI プロジェクト管理"))
            {
                FontSize = 10,
                Foreground = Brush("#98A0AB"),
                Margin = new Thickness(0, 20, 0, 0)
            });
            // FlowDocument is cast to IDocumentPaginatorSource to get the paginator that
            // PrintDialog prints.
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, project.Name + "　タスク一覧");
        }

        /// <summary>
        /// Removes characters that are invalid in file names. If nothing is left after trimming, it
        /// falls back to a fixed name. For example, "a/b" becomes "ab".
        /// </summary>
        private static string Safe(string name)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var cleaned = new string(name.Where(c => !invalid.Contains(c)).ToArray());
            return cleaned.Trim().Length > 0 ? cleaned.Trim() : "タスク";
        }

        /// <summary>
        /// A color string that does not convert yields a gray brush instead of an exception.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Brush(string hex)
        {
            try { return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
            catch { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray); }
        }

        // ============================================================
        //  待たせているもの──自分の仕事をどうするか
        // ============================================================
        private void ShowTodo(string me)
        {
            // With no selection the banner, answer box and detail expander are all collapsed.
            if (current is null)
            {
                TodoBox.Visibility = Visibility.Collapsed;
                AnswerBox.Visibility = Visibility.Collapsed;
                DetailExpander.Visibility = Visibility.Collapsed;
                return;
            }
            DetailExpander.Visibility = Visibility.Visible;
            TodoBox.Visibility = Visibility.Visible;

            int waitCount = QuickReply.Waiting(current, me).Count;
            bool mine = string.Equals(current.Assignee?.Trim(), me?.Trim(), StringComparison.Ordinal);
            bool dateUnset = current.HandleDatesOrLegacy().Count == 0;
            // First match wins: done, then open requests to this person, then parked by the task
            // limit, then own task with no handle date, then own task with dates, otherwise a
            // progress-only note. Only the open-request case shows the answer box.
            var (message, back, ink, needsAnswer) = current.IsDone
                ? ("このタスクは終わっています。", "#EAF6EE", "#1B5E35", false)
                : waitCount > 0
                    ? ($"★あなたへの頼みが {waitCount} 件あります。下の3つから選んで押してください。",
                       "#FDECEC", "#B42323", true)
                : TaskLimit.IsParked(current)
                    ? ("★いまは動いていません（" + current.Status + "）。管理者の判断待ちです。",
                       "#FFF6E5", "#8A5A00", false)
                : mine && dateUnset
                    ? ("★あなたの担当です。いつ対応するかが決まっていません。下で日程を決めてください。",
                       "#FFF6E5", "#8A5A00", false)
                : mine
                    ? ("あなたの担当です。対応日は " + string.Join("・", current.HandleDatesOrLegacy()) + " です。",
                       "#E7F1FA", "#123A5E", false)
                    : ("進み具合を書き込むだけで構いません。返事を求められてはいません。",
                       "#F4F6F9", "#4B5563", false);
            TodoText.Text = message;
            TodoText.Foreground = Brush(ink);
            TodoBox.Background = Brush(back);
            AnswerBox.Visibility = needsAnswer ? Visibility.Visible : Visibility.Collapsed;
            // The detail expander opens only for the user's own task with no handle date and
            // nothing waiting.
            DetailExpander.IsExpanded = mine && dateUnset && waitCount == 0;
        }

        private void ShowTaskRank()
        {
            if (current is null)
            {
                TaskRankRow.Visibility = Visibility.Collapsed;
                return;
            }
            TaskRankRow.Visibility = Visibility.Visible;
            // loadingRank brackets the programmatic selection so TaskRank_Changed does not treat
            // it as a user edit.
            loadingRank = true;
            string importance = Rank.Parse(current.Rank).Item1;
            SelectByTag(TaskImportanceBox, importance);
            loadingRank = false;
            TaskUrgentMark.Visibility = Rank.IsUrgent(current.Rank) ? Visibility.Visible : Visibility.Collapsed;

            // Only the person allowed by CanChangeRank can change the importance. Others see who
            // decides.
            bool mine = CanChangeRank(current);
            TaskImportanceBox.IsEnabled = mine;
            TaskRankNote.Text = mine
                ? "★あなたが頼んだタスクなので、区分を変えられます。"
                : "区分を決めるのは、頼んだ人（" + Asker(current) + "）です。　変えてほしいときは、チャットで伝えてください。";
        }

        /// <summary>
        /// 区分は「このタスクを頼んだ人」が決める。
        /// 頼んだ人とは、このタスクを作った人（RequestedBy）のこと。
        /// 作った記録がない旧データだけ、管理者が補います。
        /// </summary>
        private static bool CanChangeRank(TaskData task)
        {
            // Names are compared ordinally after trimming. When RequestedBy is blank, the admin
            // check alone decides.
            string me = MainWindow.CurrentPerson;
            string asker = (task.RequestedBy ?? "").Trim();
            return asker.Length == 0
                ? Permission.IsAdminNow(me)
                : string.Equals(asker, me?.Trim(), StringComparison.Ordinal);
        }

        /// <summary>頼んだ人の名前。分からなければ「分かりません」</summary>
        private static string Asker(TaskData task)
        {
            string asker = (task.RequestedBy ?? "").Trim();
            return asker.Length > 0 ? asker : "分かりません";
        }

        /// <summary>
        /// The title depends on whether the reply was "できません". One row is built for each plan
        /// AceFollow.Propose returns for today.
        /// </summary>
        private void ShowAcePlans(QuickReplyKind kind, string reason)
        {
            if (current is null) return;
            AcePlanTitle.Text = kind == QuickReplyKind.できません
                ? "AIです。「できません」で終わらせません。この方法なら、いつまでにできます。"
                : "AIです。迷ったままにしません。この方法なら、いつまでに答えが出せます。";
            AcePlanPanel.Children.Clear();
            foreach (var plan in AceFollow.Propose(current, kind, reason, DateTime.Today))
                AcePlanPanel.Children.Add(PlanRow(plan));
            AcePlanBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Each row shows the deadline, the way and the reason, with a note when a helper is
        /// needed, plus a button that accepts that plan.
        /// </summary>
        private UIElement PlanRow(AceFollow.Plan plan)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock
            {
                Text = "★" + plan.By + " までに　" + plan.Way,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            text.Children.Add(new TextBlock
            {
                Text = plan.Why + (plan.NeedsSomeone ? "　★手伝う人を決める必要があります" : ""),
                FontSize = 12,
                Foreground = Brush("#4B5563"),
                TextWrapping = TextWrapping.Wrap
            });
            grid.Children.Add(text);

            var use = new Button
            {
                Content = "これで返す",
                Style = (Style)FindResource("BrilevioButtonPrimary"),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            use.Click += (_, _) => AcceptPlan(plan);
            Grid.SetColumn(use, 1);
            grid.Children.Add(use);
            return grid;
        }

        /// <summary>
        /// 「これで返す」で、いま選んでいる発言者の名前のまま返す。
        /// </summary>
        private void AcceptPlan(AceFollow.Plan plan)
        {
            if (current is null) return;
            string by = AltaRo.NwsNames.Current("プロジェクト管理").Normalize(
                (SpeakerBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "");
            // AceFollow.Accept may throw ArgumentException, which is shown in the hint. On success
            // the plan box is hidden and the reason cleared.
            try
            {
                AceFollow.Accept(current, plan, by, "プロジェクト管理");
                Saved = true;
                AcePlanBox.Visibility = Visibility.Collapsed;
                ReasonBox.Text = "";
                ShowTask();
                ShowTaskList();
                HintText.Text = "★" + plan.By + " までに、と相手へお返事しました。カレンダーにも入れました。";
            }
            catch (ArgumentException ex)
            {
                HintText.Text = "★" + ex.Message;
            }
        }

        /// <summary>
        /// A request log is kept for the talk reply and for every kind the AI can help with.
        /// </summary>
        private static bool NeedsRequestLog(QuickReplyKind kind) =>
            kind == QuickReplyKind.相談したい || QuickReply.AceHelps(kind);

        /// <summary>
        /// The selected tag is a day offset. For example, "3" gives the date three days after today
        /// in yyyy-MM-dd. A tag that is not a number gives "".
        /// </summary>
        private string ReplyBy()
        {
            string value = (ReplyByBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            if (!int.TryParse(value, out int days)) return "";
            return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        }

        private void 予定に入れる(string 押した言葉, string 答えを出す日)
        {
            if (current is null) return;
            // The today and tomorrow replies map to those dates. Any other reply uses the answer
            // date if one was set, otherwise nothing is added.
            string? day = 押した言葉 switch
            {
                "今日やります" => DateTime.Today.ToString("yyyy-MM-dd"),
                "明日やります" => DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"),
                _ => 答えを出す日.Length > 0 ? 答えを出す日 : null,
            };
            if (day is null) return;
            // The date is added to HandleDates only if not already present (ordinal). The single
            // HandleDate field is filled only when it is blank.
            current.HandleDates ??= new List<string>();
            if (!current.HandleDates.Contains(day, StringComparer.Ordinal))
                current.HandleDates.Add(day);
            if (string.IsNullOrWhiteSpace(current.HandleDate))
                current.HandleDate = day;
            // Neither Touch nor Saved is set here. QuickReply_Click sets Saved after this call.
            入れた予定 = day;
        }

        /// <summary>
        /// Same day-offset rule as ReplyBy, but a tag that is not a number falls back to tomorrow
        /// instead of "".
        /// </summary>
        private string ThinkingBy()
        {
            string value = (ThinkingByBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            return int.TryParse(value, out int days)
                ? DateTime.Today.AddDays(days).ToString("yyyy-MM-dd")
                : DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        }

        /// <summary>@AI の相談は、AIへ渡す相談書として保存します。</summary>
        private bool AskKing(string question)
        {
            if (current is null) return false;
            try
            {
                // The consultation goes to the project's meeting folder. The file name has a
                // minute-precision timestamp and the cleaned subject.
                var folder = ProjectFolder.MeetingFolder(dataFolder, project);
                var name = $"{DateTime.Now:yyyy-MM-dd_HHmm}_AIへ_{Safe(current.Subject)}.md";
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"# AIへの相談　{project.Name}");
                sb.AppendLine();
                sb.AppendLine($"項目：{steps.NameOf(stepId)}　／　タスク：{current.Subject}（{current.Id}）");
                sb.AppendLine($"区分：{(current.Rank.Length > 0 ? current.Rank : "未設定")}　／　状態：{current.Status}");
                sb.AppendLine();
                sb.AppendLine("## 聞きたいこと");
                sb.AppendLine();
                // Every "@AI" in the question is removed before it is written.
                sb.AppendLine(question.Replace("@AI", "").Trim());
                sb.AppendLine();
                sb.AppendLine("## これまでのやり取り");
                sb.AppendLine();
                // The whole chat history of the task is copied into the file, each message under
                // its speaker and time.
                foreach (var x in current.Chat)
                {
                    sb.AppendLine($"**{x.Speaker}**（{x.At}）");
                    sb.AppendLine();
                    sb.AppendLine(x.Text);
                    sb.AppendLine();
                }
                sb.AppendLine("---");
                sb.AppendLine();
                sb.AppendLine("## AIへ");
                sb.AppendLine();
                sb.AppendLine("- ★**一つずつ聞く。**未回答があるうちは次の質問をしない");
                sb.AppendLine("- ★**推測で埋めない。**分からないことは分からないと書く");
                sb.AppendLine("- ★**「確認済み」と「提案（未承認）」を分けて書く**");
                sb.AppendLine("- 返事は、このタスクのチャットへAIの発言者名で書き込んでください");
                sb.AppendLine();
                sb.AppendLine("© 株式会社サンプル工房　AI プロジェクト管理");
                // When creation fails, the error is thrown into the catch below, which shows a
                // generic dialog and returns false. Callers then keep the user's input.
                if (!TryCreateConsultationFile(folder, name, sb.ToString(), (dir, file, text)
                    => NonDestructiveFile.CreateUniqueText(dir, file, text, null), out var path, out var error))
                    throw error ?? new IOException("相談書を書き込めませんでした。");
                if (MessageBox.Show(this, "AIへ渡す相談書を保存しました。保存した相談書を開きますか？",
                        "@AI", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // Opens the saved file through the shell only if the user answers Yes. The
                    // path is the one the creator returned.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
                HintText.Text = "AIへ渡す相談書を保存しました。保存先は管理者が確認できます。";
                return true;
            }
            catch (Exception)
            {
                MessageBox.Show(this,
                    "相談書を保存できませんでした。入力は残っています。"
                    + "保存先を確認後、もう一度「相談書を作る」を押してください。",
                    "@AI", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
    }
}
