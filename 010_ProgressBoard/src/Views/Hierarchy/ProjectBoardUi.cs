/*
 * Connects one project's board to the hierarchy view and to the board window. It sets the view's
 * BoardClicked callback, reports the unread state back to the view, and runs post, edit and delete
 * requests. Each write goes one of two ways. When the static BoardCommitHook is set, the change is
 * handed to it as a function to apply to a fresh ProjectData. Otherwise the project is changed in
 * place, saved through the persist delegate, and rolled back from a snapshot if saving fails. Read
 * marks are loaded again from DataFolder for CurrentPerson on every query, and Show refreshes the
 * view's badge after each successful change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ProgressBoard.Views.Hierarchy;

public sealed class ProjectBoardUi
{
    private readonly Window owner;
    private readonly HierarchyWorkspaceView view;
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    private readonly Func<Task<bool>> persist;

    public ProjectData Project => project;
    public ProgressStepSettings Steps => steps;
    /// <summary>
    /// Settable. The default gives an empty string when MainWindow has no current person, and with
    /// an empty person CanPost returns false.
    /// </summary>
    public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";
    /// <summary>
    /// The default is the folder of the data path, or "." when GetDirectoryName returns null.
    /// </summary>
    public Func<string> DataFolder { get; set; } = () => System.IO.Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".";
    public Action<string, string> Notify { get; set; }
    public Action OpenWindow { get; set; }

    public ProjectBoardUi(Window owner, HierarchyWorkspaceView view, ProjectData project, ProgressStepSettings steps, Func<Task<bool>> persist)
    {
        this.owner = owner;
        this.view = view;
        this.project = project;
        this.steps = steps;
        this.persist = persist;
        // These defaults are assigned here rather than fixed, so they can be replaced after
        // construction. The default Notify shows an information box owned by the owner window.
        Notify = (title, message) => MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        // ShowDialog blocks until the board window closes, so Open's Show call runs only after the
        // user is done with the board.
        OpenWindow = () => new ProjectBoardWindow(this) { Owner = owner }.ShowDialog();
        // After this assignment, a click on the board in the view opens this instance's board.
        view.BoardClicked = Open;
    }

    private ReadMarks Marks()
        => ReadMarks.Load(DataFolder(), CurrentPerson());

    /// <summary>
    /// Any failure while loading marks or checking them counts as "no unread", so refreshing the
    /// badge does not throw into the view.
    /// </summary>
    public bool HasUnread()
    {
        try
        {
            return ProjectBoardReadMarks.HasUnread(project, steps, Marks(), CurrentPerson());
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Show()
    {
        view.SetBoardUnread(HasUnread());
    }

    /// <summary>掲示板を開く直前に最新の内容を読み直させる。</summary>
    public static Func<ProjectData, ProgressStepSettings, bool> BoardReloadHook { get; set; }

    /// <summary>
    /// The static hook is copied into a local first, so the null check and the call see the same
    /// delegate. If the reload fails, the board still opens with the content already in memory,
    /// after a notice.
    /// </summary>
    private void Open()
    {
        var reload = BoardReloadHook;
        if (reload is not null && !reload(project, steps))
        {
            Notify("掲示板", "掲示板の最新を読み直せませんでした。前に読んだ内容を出しています。少し待ってから、もう一度開いてください。");
        }
        OpenWindow();
        // The badge is refreshed after the window closes, because posts may have been marked read
        // inside it.
        Show();
    }

    public bool IsUnread(ProjectBoardPost post)
        => ProjectBoardReadMarks.IsUnread(project, post, Marks(), CurrentPerson());

    public void MarkPostRead(ProjectBoardPost post)
    {
        ProjectBoardReadMarks.MarkPostRead(project, post, Marks());
        Show();
    }

    /// <summary>
    /// Clone makes the saved JsonElement independent of the document AdditionalData holds. A null
    /// sheet records that there was no entry at all, either because AdditionalData is null or
    /// because the key is missing.
    /// </summary>
    private (System.Text.Json.JsonElement? sheet, string stamp) Snapshot()
    {
        System.Text.Json.JsonElement sheet;
        System.Text.Json.JsonElement? current = project.AdditionalData is not null &&
                                                project.AdditionalData.TryGetValue("NWS階層_v1", out sheet)
            ? sheet.Clone()
            : null;
        return (current, project.UpdatedAt);
    }

    /// <summary>
    /// Undoes an in-place write. It puts back the saved entry, or removes the entry when there was
    /// none before, and resets UpdatedAt to the saved stamp.
    /// </summary>
    private void Restore((System.Text.Json.JsonElement? sheet, string stamp) before)
    {
        if (before.sheet is { } sheet)
        {
            // When the dictionary is missing it is created with ordinal key comparison.
            project.AdditionalData ??= new(StringComparer.Ordinal);
            project.AdditionalData["NWS階層_v1"] = sheet;
        }
        else
        {
            project.AdditionalData?.Remove("NWS階層_v1");
        }
        project.UpdatedAt = before.stamp;
    }

    /// <summary>掲示板に書ける人の一覧。プロジェクトの人に、タスクの責任者と参加者を足す。</summary>
    public static IReadOnlyList<string> BoardPeople(ProjectData project, ProgressStepSettings steps)
    {
        var people = new List<string>(MemberChatUi.ProjectPeople(project));
        // If the hierarchy cannot be read, the failure is swallowed and the list falls back to the
        // project people only.
        try
        {
            var doc = ProjectHierarchyCompatibility.Read(project, steps);
            foreach (var major in doc.Majors)
            {
                people.AddRange(MemberChatUi.TaskPeople(major));
                foreach (var middle in major.Middles)
                {
                    people.AddRange(MemberChatUi.TaskPeople(middle));
                    foreach (var small in middle.SmallTasks)
                        people.AddRange(MemberChatUi.TaskPeople(small));
                }
            }
        }
        catch (Exception)
        {
        }
        // Names are trimmed, blank or null names are dropped, and exact duplicates are removed.
        // For example, [" A", "A", null] becomes ["A"].
        return people
            .Select(x => (x ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    public bool CanPost()
    {
        var person = CurrentPerson().Trim();
        // The current person is trimmed and compared ordinally. An admin may post even when
        // missing from the list.
        return person.Length > 0 && (Permission.IsAdminNow(person) || BoardPeople(project, steps).Contains(person, StringComparer.Ordinal));
    }

    /// <summary>掲示板の記入の書込み口。設定されていないときは従来どおり直接書く。</summary>
    public static Func<ProjectData, Func<ProjectData, (bool accepted, string message)>, Task<(bool ok, string message)>> BoardCommitHook { get; set; }

    public async Task<bool> PostAsync(string text)
    {
        if (!CanPost())
        {
            Notify("掲示板", "掲示板に書けるのは、このプロジェクトの参加メンバー・作成者・タスクの責任者と参加者・管理者です。");
            return false;
        }
        var commit = BoardCommitHook;
        if (commit is not null)
        {
            // The post is built once, before the hook runs, so every call of the append function
            // adds the same post object.
            var post = ProjectHierarchyCompatibility.NewBoardPost(text, CurrentPerson());
            // The function works on whatever fresh copy the hook supplies and returns the
            // rejection reason. This path neither takes a snapshot nor calls persist.
            var (ok, message) = await commit(project, fresh =>
                ProjectHierarchyCompatibility.TryAppendBoardPost(fresh, steps, post, out var reason)
                    ? (true, "")
                    : (false, reason));
            if (!ok)
            {
                Notify("掲示板", message);
                return false;
            }
            Show();
            return true;
        }
        // In-place path: the snapshot is taken before the change, so a failed save can be undone.
        var before = Snapshot();
        if (!ProjectHierarchyCompatibility.TryPostBoard(project, steps, text, CurrentPerson(), out var detail))
        {
            Notify("掲示板", detail);
            return false;
        }
        // With a null persist nothing is saved and the change is kept.
        if (persist is not null && !await persist())
        {
            // 保存できなかった記入は取り消し、入力欄には残しておく。
            Restore(before);
            // Show runs after the rollback, so the badge matches the restored state.
            Show();
            Notify("掲示板", "保存できませんでした。書いた内容は保存されていません。もう一度お試しください。");
            return false;
        }
        Show();
        return true;
    }

    /// <summary>お知らせを直す。書込み口があるときは、直す前の本文と照合して書き込む。</summary>
    public async Task<bool> EditAsync(Guid postId, string text)
    {
        var commit = BoardCommitHook;
        if (commit is not null)
        {
            // The expected text comes from the in-memory copy before the hook runs. An unknown
            // postId gives an empty string.
            var expected = ProjectHierarchyCompatibility.BoardOf(project, steps).FirstOrDefault(x => x.PostId == postId)?.Text ?? "";
            // The person is read once, so every call of the edit function uses the same name.
            var by = CurrentPerson();
            var (ok, message) = await commit(project, fresh =>
                ProjectHierarchyCompatibility.TryEditBoardExpecting(fresh, steps, postId, expected, text, by, out var reason)
                    ? (true, "")
                    : (false, reason));
            if (!ok)
            {
                Notify("掲示板", message);
                return false;
            }
            Show();
            return true;
        }
        // Same snapshot, change, save and rollback sequence as in PostAsync.
        var before = Snapshot();
        if (!ProjectHierarchyCompatibility.TryEditBoard(project, steps, postId, text, CurrentPerson(), out var detail))
        {
            Notify("掲示板", detail);
            return false;
        }
        if (persist is not null && !await persist())
        {
            Restore(before);
            Show();
            Notify("掲示板", "保存できませんでした。書いた内容は保存されていません。もう一度お試しください。");
            return false;
        }
        Show();
        return true;
    }

    public async Task<bool> DeleteAsync(Guid postId)
    {
        var commit = BoardCommitHook;
        if (commit is not null)
        {
            // The person is captured once, before the hook runs, and then used by the delete
            // function.
            var by = CurrentPerson();
            var (ok, message) = await commit(project, fresh =>
                ProjectHierarchyCompatibility.TryDeleteBoardIfExists(fresh, steps, postId, by, out var reason)
                    ? (true, "")
                    : (false, reason));
            if (!ok)
            {
                Notify("掲示板", message);
                return false;
            }
            Show();
            return true;
        }
        // Same snapshot, change, save and rollback sequence as in PostAsync.
        var before = Snapshot();
        if (!ProjectHierarchyCompatibility.TryDeleteBoard(project, steps, postId, CurrentPerson(), out var detail))
        {
            Notify("掲示板", detail);
            return false;
        }
        if (persist is not null && !await persist())
        {
            Restore(before);
            Show();
            Notify("掲示板", "保存できませんでした。書いた内容は保存されていません。もう一度お試しください。");
            return false;
        }
        Show();
        return true;
    }

    public bool CanChange(ProjectBoardPost post)
        => ProjectHierarchyCompatibility.CanChangeBoard(post, CurrentPerson());
}
