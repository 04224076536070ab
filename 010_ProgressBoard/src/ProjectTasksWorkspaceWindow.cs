/*
 * Sets up a window for one saved project, showing its name in the title and header, and attaches
 * shared buttons that read the current person only when needed.
 */
using System.Windows;
using System.Windows.Controls;

namespace ProgressBoard;

public partial class ProjectTasksWorkspaceWindow : Window
{
    public ProjectTasksWorkspaceWindow(ProjectData project)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Only a project that already has a saved ID can open this window, because an empty GUID
        // is rejected before any UI is built.
        if (project.ProjectId == Guid.Empty) throw new ArgumentException("保存済みProjectIdが必要です。", nameof(project));
        InitializeComponent();
        Title = project.Name + "｜プロジェクトのタスク";
        ProjectText.Text = project.Name;
        IdentityText.Text = "";
        JalvoVo.ImproveButtons.AttachTo(this, "プロジェクト管理", "プロジェクトのタスク", () => MainWindow.CurrentPerson);
    }
}
