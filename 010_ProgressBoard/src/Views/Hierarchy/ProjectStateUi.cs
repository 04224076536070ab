/*
 * Drives the cover's state section through the shared HierarchyWorkspaceView. Show sets the state
 * text and the complete button. A click on that button runs Close, which asks for confirmation,
 * closes the project and persists it, putting the old status back if persisting fails. refresh
 * runs after either outcome, while Changed runs only after a successful save.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// 表紙の状態の欄：プロジェクトを終了にする。できるのは基本情報の作成者と管理者。強制完了・問題はタスクの欄で扱う。
/// </summary>
public sealed class ProjectStateUi
{
    private readonly Window owner;
    private readonly HierarchyWorkspaceView view;
    private readonly ProjectData project;
    private readonly Func<Task<bool>> persist;
    private readonly Action refresh;

    /// <summary>変えた時に持ち主へ知らせる。</summary>
    public Action? Changed { get; set; }
    public Func<string> CurrentPerson { get; set; } = () => MainWindow.CurrentPerson ?? "";

    public ProjectStateUi(Window owner, HierarchyWorkspaceView view, ProjectData project, ProgressStepSettings steps, Func<Task<bool>> persist, Action refresh)
    {
        this.owner = owner;
        this.view = view;
        this.project = project;
        this.persist = persist;
        this.refresh = refresh;
        view.CompleteButton.Click += async (_, _) => await Close();
        // Show runs in the constructor so the section is correct before the first refresh.
        Show();
    }

    private bool Closed => string.Equals(project.Status, "終了", StringComparison.Ordinal);

    public void Show()
    {
        view.ShowState(Closed ? ProjectTaskDisplayState.Completed : ProjectTaskDisplayState.Normal, null);
        view.CompleteButton.Content = "プロジェクトを終了にする";
        view.CompleteButton.Visibility = Closed ? Visibility.Collapsed : Visibility.Visible;
        view.ForceButton.Visibility = view.ResolveButton.Visibility = Visibility.Collapsed;
        var me = CurrentPerson();
        // The button is enabled only for the project's creator or an admin, checked against
        // CurrentPerson on every Show.
        view.CompleteButton.IsEnabled = TaskStateUi.IsProjectCreator(project, me) || Permission.IsAdminNow(me);
    }

    private async Task Close()
    {
        if (Closed) return;
        if (MessageBox.Show(owner, $"「{project.Name}」を終了にしますか？\nタスクと進み具合は消しません。", "プロジェクトの終了",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The earlier status is kept so a failed persist can restore it.
        var before = project.Status;
        Permission.CloseProject(project);
        if (!await persist())
        {
            project.Status = before;
            MessageBox.Show(owner, "保存できませんでした。画面を開き直して、もう一度お試しください。", "プロジェクトの終了", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else Changed?.Invoke();
        // refresh runs whether or not saving succeeded, so the screen also shows a restored
        // status.
        refresh();
    }
}
