using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

public partial class ProjectTasksWorkspaceWindow : Window
{
    public ProjectTasksWorkspaceWindow(ProjectData project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Requires a project that has already been saved; an empty ProjectId is rejected before
        // any UI is built.
        if (project.ProjectId == Guid.Empty) throw new ArgumentException("保存済みProjectIdが必要です。", nameof(project));
        InitializeComponent();
        Title = project.Name + "｜プロジェクトのタスク";
        ProjectText.Text = project.Name;
        IdentityText.Text = "";
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "プロジェクトのタスク", () => MainWindow.CurrentPerson);
    }
}

public sealed record ProjectTaskRef(Guid MajorId, Guid MiddleId = default, Guid SmallTaskId = default)
{
    /// <summary>
    /// The deepest non-empty id decides the level: a small-task id wins even if the middle id is
    /// empty.
    /// </summary>
    public string Level => SmallTaskId != Guid.Empty ? "Sタスク" : MiddleId != Guid.Empty ? "Mタスク" : "Lタスク";
}

public sealed record ProjectTaskStateEvent(string Kind, string Text, string By, string At);
