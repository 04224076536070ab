/*
 * Builds the extra panels of a task opened in the hierarchy workspace: links, important memos, the
 * board and the member chat. The constructor creates the board and chat helpers, installs
 * window-based defaults for the link dialog, the notices and the history window, and routes the
 * view's link, memo, open-link and history callbacks to this object. Show reads the task's entry,
 * fills in links and memos, then asks the board and the chat to draw. Adding a link or a memo
 * changes the project in memory, and SaveAndRefresh then saves and refreshes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ProgressBoard.Views.Hierarchy
{
    /// <summary>
    /// 階層ワークスペースでタスクを開いた時に、URL・重要メモ・ボード・チャットを組み立てる補助組。
    /// 案内や入力窓は差し替えられる。
    /// </summary>
    public sealed class TaskExtrasUi
    {
        readonly Window owner;
        readonly HierarchyWorkspaceView view;
        readonly ProjectData project;
        readonly ProgressStepSettings steps;
        readonly ProjectTaskRef task;
        /// <summary>
        /// May be null, and then SaveAndRefresh skips saving.
        /// </summary>
        readonly Func<Task<bool>> persist;
        readonly Action refresh;

        public ProjectBoardUi Board { get; }
        public MemberChatUi Chat { get; }

        /// <summary>URL登録の入力窓。戻り値は（名前, URL）。取り消したら null を返す。</summary>
        public Func<(string name, string url)?> AskLink { get; set; }

        /// <summary>案内（題, 本文）。</summary>
        public Action<string, string> Notify { get; set; }

        /// <summary>変更履歴の画面（題, 行）。</summary>
        public Action<string, IReadOnlyList<ProjectTaskHistoryLine>> ShowHistory { get; set; }

        /// <summary>重要メモ・URL登録に使う「今、ログイン中の人」。</summary>
        public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";

        /// <summary>この人が管理者か。</summary>
        public Func<string, bool> IsAdmin { get; set; } = person => Permission.IsAdminNow(person);

        /// <summary>URL を開く。失敗しても止めない。</summary>
        public Action<string> OpenUrl { get; set; } = url =>
        {
            try
            {
                // Only absolute http or https addresses reach the shell; anything else gets the
                // same warning as a failed launch.
                if (!IsWebUrl(url)) throw new InvalidOperationException();
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            { MessageBox.Show("開けませんでした。\n" + url, "URL", MessageBoxButton.OK, MessageBoxImage.Warning); }
        };

        /// <summary>
        /// Example: an address with a file scheme, or one written without any scheme, fails this
        /// check.
        /// </summary>
        static bool IsWebUrl(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        public TaskExtrasUi(Window owner, HierarchyWorkspaceView view, ProjectData project, ProgressStepSettings steps,
            ProjectTaskRef task, Func<Task<bool>> persist, Action refresh)
        {
            this.owner = owner;
            this.view = view;
            this.project = project;
            this.steps = steps;
            this.task = task;
            this.persist = persist;
            this.refresh = refresh;
            Board = new ProjectBoardUi(owner, view, project, steps, persist);
            // The chat's people are read from the task entry each time they are needed, so later
            // changes to the responsible person or the participants count.
            Chat = new MemberChatUi(owner, view, project, steps, task,
                () => MemberChatUi.TaskPeople(ProjectHierarchyCompatibility.EntryOf(project, steps, task)), persist);

            AskLink = () =>
            {
                var dialog = new TaskLinkInputWindow { Owner = owner };
                // Cancelling or closing gives null, which AddLink treats as nothing to do.
                return dialog.ShowDialog() == true ? (dialog.LinkName, dialog.LinkUrl) : ((string name, string url)?)null;
            };
            Notify = (title, message) => MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            ShowHistory = (title, lines) => new TaskHistoryWindow(title, lines) { Owner = owner }.ShowDialog();

            view.UrlRegisterClicked = AddLink;
            view.MemoAddRequested = AddMemo;
            view.LinkOpened = url => OpenUrl(url);
            view.HistoryClicked = () =>
            {
                var name = ProjectHierarchyCompatibility.EntryOf(project, steps, task)?.Name ?? "";
                // The title is the task level, a fixed label and the entry name, which is empty
                // when there is no entry.
                ShowHistory(task.Level + "変更履歴｜" + name, ProjectHierarchyCompatibility.HistoryOf(project, steps, task));
            };
        }

        public void Show()
        {
            var entry = ProjectHierarchyCompatibility.EntryOf(project, steps, task);
            // When there is no entry, the view is left as it was.
            if (entry == null) return;
            view.ShowLinks(entry.Links ?? new List<ProjectTaskLink>());
            // Memo input is offered only to people that CanAddMemo allows.
            view.ShowMemos(entry.Memos ?? new List<ProjectTaskMemo>(), CanAddMemo(entry));
            Board.Show();
            Chat.Show();
        }

        /// <summary>
        /// A blank current person is never allowed. Responsible and participants are compared after
        /// trimming, with case-sensitive matching, and after that an admin or the project creator
        /// is allowed.
        /// </summary>
        bool CanAddMemo(IProjectTaskEntry entry)
        {
            var person = CurrentPerson().Trim();
            if (person.Length == 0) return false;
            // この工程の責任者・参加者
            if (string.Equals((entry.Responsible ?? "").Trim(), person, StringComparison.Ordinal)) return true;
            if ((entry.Participants ?? new List<string>()).Any(p => string.Equals((p ?? "").Trim(), person, StringComparison.Ordinal))) return true;
            // 管理者・基本情報の作成者
            return IsAdmin(person) || TaskStateUi.IsProjectCreator(project, person);
        }

        async void AddLink()
        {
            var entered = AskLink();
            if (entered == null) return;
            if (!ProjectHierarchyCompatibility.TryAddLink(project, steps, task, entered.Value.name, entered.Value.url, CurrentPerson(), out var failure))
            {
                Notify("URL登録", failure);
                return;
            }
            await SaveAndRefresh("URL登録");
        }

        async void AddMemo(string text)
        {
            var entry = ProjectHierarchyCompatibility.EntryOf(project, steps, task);
            if (entry == null) return;
            // Rights are checked again when the memo is added, not only when the input was shown.
            if (!CanAddMemo(entry)) { Notify("重要メモ", "重要メモを足せるのは、このタスクの責任者・参加者・基本情報の作成者・管理者です。"); return; }
            if (!ProjectHierarchyCompatibility.TryAddMemo(project, steps, task, text, CurrentPerson(), out var failure))
            {
                Notify("重要メモ", failure);
                return;
            }
            // The input is cleared once TryAddMemo has accepted the text, before saving is
            // attempted.
            view.MemoInput.Clear();
            await SaveAndRefresh("重要メモ");
        }

        async Task SaveAndRefresh(string title)
        {
            if (persist != null && !await persist())
                Notify(title, "保存できませんでした。画面を開き直して、もう一度お試しください。");
            // refresh runs whether or not saving worked, so the view shows the project as it is in
            // memory.
            refresh();
        }
    }
}
