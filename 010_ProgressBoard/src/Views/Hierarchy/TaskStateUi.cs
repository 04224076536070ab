using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// L・M・S の状態の欄：完了（戻す）、強制完了、問題発生（解決）。変えられるのは責任者・参加者・基本情報の作成者・管理者。
/// </summary>
public sealed class TaskStateUi
{
    private readonly HierarchyWorkspaceView view;
    private readonly ProjectData project;
    private readonly ProgressStepSettings steps;
    private readonly ProjectTaskRef task;
    private readonly Func<(string Responsible, IReadOnlyList<string> Participants, string CreatedAt)> people;
    private readonly Func<Task<bool>>? persist;
    private readonly Action refresh;

    /// <summary>案内（題, 本文）。</summary>
    public Action<string, string> Notify { get; set; }
    /// <summary>文を入れてもらう（題, 説明）。取り消したら null。</summary>
    public Func<string, string, string?> AskText { get; set; }
    public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";
    public Func<string, bool> IsAdmin { get; set; } = person => Permission.IsAdminNow(person);

    public TaskStateUi(Window owner, HierarchyWorkspaceView view, ProjectData project, ProgressStepSettings steps, ProjectTaskRef task,
        Func<(string Responsible, IReadOnlyList<string> Participants, string CreatedAt)> people, Func<Task<bool>>? persist, Action refresh)
    {
        this.view = view;
        this.project = project;
        this.steps = steps;
        this.task = task;
        this.people = people;
        this.persist = persist;
        this.refresh = refresh;
        Notify = (title, message) => MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        AskText = (title, message) =>
        {
            var input = new TextInputWindow(message, "") { Title = title, Owner = owner };
            return input.ShowDialog() == true ? input.Value : null;
        };
        view.CompleteButton.Click += (_, _) => Complete();
        view.ForceButton.Click += (_, _) => Force();
        view.ResolveButton.Click += (_, _) => Problem();
        Show();
    }

    /// <summary>基本情報の作成者か（名前を前後の空白を除いて比べる。空の名は作成者ではない）。</summary>
    public static bool IsProjectCreator(ProjectData project, string? person)
    {
        var me = (person ?? "").Trim();
        return me.Length > 0 && string.Equals((project?.Creator ?? "").Trim(), me, StringComparison.Ordinal);
    }

    /// <summary>この人が状態を変えられるか。</summary>
    public bool CanChange()
    {
        var me = CurrentPerson().Trim();
        if (me.Length == 0) return false;
        var (responsible, participants, _) = people();
        return string.Equals((responsible ?? "").Trim(), me, StringComparison.Ordinal)
            || (participants ?? Array.Empty<string>()).Any(p => string.Equals((p ?? "").Trim(), me, StringComparison.Ordinal))
            || IsProjectCreator(project, me) || IsAdmin(me);
    }

    public void Show()
    {
        var state = ProjectHierarchyCompatibility.StateOf(project, steps, task);
        view.ShowState(ProjectHierarchyCompatibility.DisplayStateOf(state, people().CreatedAt, DateOnly.FromDateTime(DateTime.Today)), state);
        var closed = state?.Completed == true || state?.ForceCompleted == true;
        view.CompleteButton.Content = closed ? "完了を取り消す" : "完了にする";
        view.ForceButton.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
        view.ResolveButton.Content = state?.ProblemOpen == true ? "解決する" : "問題発生";
        view.ResolveButton.Visibility = closed && state?.ProblemOpen != true ? Visibility.Collapsed : Visibility.Visible;
        view.CompleteButton.Visibility = Visibility.Visible;
        view.CompleteButton.IsEnabled = view.ForceButton.IsEnabled = view.ResolveButton.IsEnabled = CanChange();
    }

    private void Complete()
    {
        var state = ProjectHierarchyCompatibility.StateOf(project, steps, task);
        var revive = state?.Completed == true || state?.ForceCompleted == true;
        Apply(task.Level, revive
            ? (out string error) => ProjectHierarchyCompatibility.TryRevive(project, steps, task, CurrentPerson(), out error)
            : (out string error) => ProjectHierarchyCompatibility.TryComplete(project, steps, task, CurrentPerson(), out error));
    }

    private void Force()
    {
        var reason = AskText("強制完了", "強制完了の理由を書いてください。下のタスクもまとめて強制完了になります。");
        if (reason is null) return;
        Apply("強制完了", (out string error) => ProjectHierarchyCompatibility.TryForceComplete(project, steps, task, reason, CurrentPerson(), out error));
    }

    private void Problem()
    {
        var open = ProjectHierarchyCompatibility.StateOf(project, steps, task)?.ProblemOpen == true;
        var text = AskText(open ? "問題解決" : "問題発生", open ? "どう解決したかを書いてください。" : "問題の内容を書いてください。");
        if (text is null) return;
        Apply(open ? "問題解決" : "問題発生", open
            ? (out string error) => ProjectHierarchyCompatibility.TryResolveProblem(project, steps, task, text, CurrentPerson(), out error)
            : (out string error) => ProjectHierarchyCompatibility.TryRaiseProblem(project, steps, task, text, CurrentPerson(), out error));
    }

    private delegate bool Change(out string error);

    private async void Apply(string title, Change change)
    {
        if (!CanChange()) { Notify(title, "状態を変えられるのは、このタスクの責任者・参加者・基本情報の作成者・管理者です。"); return; }
        if (!change(out var error)) { Notify(title, error); return; }
        if (persist is not null && !await persist()) Notify(title, "保存できませんでした。画面を開き直して、もう一度お試しください。");
        refresh();
    }
}
