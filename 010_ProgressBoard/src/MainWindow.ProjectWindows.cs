/*
 * Opens and wires up the project-level windows: the project cover, the basic-info hub and editor,
 * the L/M/S task workspaces, the schedule and the document, task and AI workspaces. It also
 * creates, deletes and restores tasks. Each opener builds a window and hands it callbacks that
 * lead back into these methods, so moving between windows always passes through here, and each
 * child window uses the window that opened it as Owner. Edits to registered projects mostly work
 * on a CloneProject copy and are written back through SaveEditedProjectAsync, CommitBoardAsync or
 * SaveWithConflictAsync. The methods share boardData, steps, dataPath and the last-failure
 * strings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using ProgressBoard.Application.Hierarchy;
using ProgressBoard.Infrastructure;
using ProgressBoard.Views;

namespace ProgressBoard;

public partial class MainWindow
{
    // ---------------------------------------------------------------
    // プロジェクト操作（新規／編集／削除）
    // ---------------------------------------------------------------

    /// 新規プロジェクトを保存できた時だけ true
    private async Task<bool> SaveNewProjectProjectionAsync(ProjectData project)
    {
        // The project joins the in-memory list before the save so the union save includes it. If
        // it is already in the list, nothing is added and false is returned.
        var target = boardData.Projects;
        if (target.Contains(project)) return false;
        target.Add(project);
        var saved = await SaveWithConflictAsync(pull: false, union: true);
        // When the save fails, the project is taken out again so the list does not hold a project
        // that never reached disk.
        if (!saved) target.Remove(project);
        return saved;
    }

    internal void RefreshBoardAfterExternalIntakeImport()
        => RefreshBoard();

    /// ウィンドウを開いている間、背後の Owner を隠す。
    private bool OpenBasicInfoHub(ProjectData project, Window owner, bool registered)
    {
        // hub is declared before it is built so the callbacks can capture it. They only run after
        // the constructor returns, so hub! is set by then. hub.Registered is read each time a
        // callback runs, not when the window is built.
        ProjectBasicInfoHubWindow? hub = null;
        hub = new ProjectBasicInfoHubWindow(
            project,
            steps,
            registered,
            () => RegisterDraftProjectAsync(project),
            () => hub!.Registered ? EditProjectAsync(project, hub) : EditDraftProjectAsync(project, hub),
            () => hub!.Registered ? AddMajorAsync(project, hub) : AddDraftMajorAsync(project, hub),
            majorId => OpenMajor(project, majorId, hub!),
            () => OpenProjectWorkspace(project, ProjectWorkspaceNavigation.ForCover(project.ProjectId, ProjectCoverAction.Documents), hub!),
            node => OpenExplorerNode(project, node, hub!),
            null,
            () => SaveWithConflictAsync(pull: false, union: true),
            target => RestoreTaskAsync(project, target))
        { Owner = owner };
        // This call blocks until the hub closes, so Changed is read only after the user has
        // finished.
        WindowStack.ShowDialogHidingOwner(hub, owner);
        return hub.Changed;
    }

    private async Task<bool> RegisterDraftProjectAsync(ProjectData draft)
    {
        // A failed save shows a warning only when a non-blank failure reason was recorded.
        // Otherwise it returns false silently.
        if (!await SaveNewProjectAsync(draft))
        {
            if (!string.IsNullOrWhiteSpace(lastProjectSaveFailure))
                System.Windows.MessageBox.Show(this, lastProjectSaveFailure, "プロジェクト登録", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The save has already succeeded at this point. If no route can be built, or the route
        // points to another project, the code throws instead of returning false.
        if (!ProjectRegistrationFlow.TryCreateBasicInfoRouteAfterAtomicSave(draft, out var route)
            || route?.ProjectId != draft.ProjectId)
            throw new InvalidOperationException("新規登録後のプロジェクト基本情報routeを確定できません。");
        return true;
    }

    private Task<bool> EditDraftProjectAsync(ProjectData draft, Window owner)
    {
        // The draft itself is edited, not a clone. The save callback only reports success, so the
        // editor writes nothing to disk.
        var project = draft;
        // Passes user id 0 when no user is signed in.
        var editor = new ProjectEditorWindow(
            project,
            steps,
            _ => Task.FromResult(true),
            App.User?.Id ?? 0,
            null,
            () => lastProjectSaveFailure,
            null)
        { Owner = owner };
        return WaitEditorAsync(editor);
    }

    private async Task<bool> AddDraftMajorAsync(ProjectData draft, Window owner)
    {
        // The registration window is shown once, with no retry loop and no initial input, unlike
        // AddMajorAsync.
        var window = new HierarchyTaskRegistrationWindow(HierarchyTaskLevel.L, ActiveMasterNames(BusinessMasterKind.Major), ProjectMemberNames(draft),
            Path.GetDirectoryName(dataPath) ?? ".", null, MasterUsage()) { Owner = owner };
        if (window.ShowDialog() != true || window.Draft is not { } input) return false;
        // The save callback copies the edited hierarchy back into the draft and reports success,
        // so the new L stays in memory with the draft until the project is registered.
        var result = await hierarchyMutations.CreateMajorAsync(
            draft,
            steps,
            input.Name,
            edited =>
            {
                ProjectHierarchyCompatibility.CopyHierarchy(edited, draft);
                return Task.FromResult(true);
            },
            configure: added =>
            {
                added.ProblemSummary = input.Summary;
                added.Importance = input.Importance;
                added.Participants = [.. input.Participants];
                added.DueDate = input.DueDate;
            });
        if (!result.Changed) System.Windows.MessageBox.Show(owner, result.Message, "Lタスクを作る", MessageBoxButton.OK, MessageBoxImage.Information);
        if (result.Changed) MasterUsage()?.Record(BusinessMasterKind.Major, input.Name);
        return result.Changed;
    }

    /// <summary>
    /// async void lets a UI event start the edit. The board is refreshed, with this project
    /// selected, only when the editor reports a successful save.
    /// </summary>
    private async void Edit(ProjectData project)
    {
        if (await EditProjectAsync(project, this))
            RefreshBoard(project.ProjectId);
    }

    private async Task<bool> EditProjectAsync(ProjectData project, Window owner)
    {
        // The editor works on a copy. Cancelling leaves the board's instance untouched, and
        // SaveEditedProjectAsync receives both the original and the edited copy.
        var editing = CloneProject(project);
        // editor is declared first so the callbacks can capture it once it exists.
        ProjectEditorWindow? editor = null;
        editor = new ProjectEditorWindow(
            editing,
            steps,
            edited => SaveEditedProjectAsync(project, edited),
            App.User?.Id ?? 0,
            node => OpenExplorerNode(project, node, editor!),
            null,
            async () => await AddMajorAsync(project, editor!) ? project : null)
        { Owner = owner };
        // Deletion is wired up only if the current person is an admin when the editor opens. The
        // check is not repeated when the button is used.
        if (Permission.IsAdminNow(CurrentPerson))
            editor.DeleteProject = () =>
            {
                var deleted = DeleteProjectWithGate(project, editor);
                // After a delete, the editor is closed with its own close-after-delete call.
                if (deleted) editor.CloseAfterDeleted();
                return Task.FromResult(deleted);
            };
        return await WaitEditorAsync(editor);
    }

    private static async Task<bool> WaitEditorAsync(ProjectEditorWindow editor)
    {
        // The Closed handler is attached before ShowDialog so the close cannot be missed.
        var closed = new TaskCompletionSource<bool>();
        editor.Closed += (_, _) => closed.TrySetResult(editor.SaveSucceeded);
        // A true dialog result counts as success at once. Otherwise the code waits for Closed if
        // the window is still loaded, or reads SaveSucceeded directly if it is already gone, so a
        // window that saved and then closed without a true result still counts.
        if (editor.ShowDialog() == true) return true;
        return editor.IsLoaded ? await closed.Task : editor.SaveSucceeded;
    }

    internal void OpenProjectFromPartner(ProjectData project)
        => OpenProject(boardData.Projects.FirstOrDefault(p => p.ProjectId == project.ProjectId) ?? project);

    private void OpenProject(ProjectData project)
    {
        SelectProject(project);
        // In a test-stage preview, the project may open a deeper window instead of the cover. If
        // so, the cover is not shown.
        if (TryOpenTestStage(project)) return;
        // basic is captured by the callbacks below before it is assigned, as with hub above.
        ProjectBasicInfoWindow? basic = null;
        basic = new ProjectBasicInfoWindow(
            project,
            steps,
            () => Task.FromResult(OpenBasicInfoHub(project, basic!, registered: true)),
            route => OpenProjectWorkspace(project, route, basic!),
            () => OpenProjectNotebookDialog(project, basic!),
            majorId => OpenMajor(project, majorId, basic!),
            () => AddMajorAsync(project, basic!),
            node => OpenExplorerNode(project, node, basic!),
            mode =>
            {
                // The calendar edits projects through EditProjectAsync, with the cover window as
                // owner.
                var view = new CalendarView(boardData, steps, p => EditProjectAsync(p, basic!), mode, null, null, null, null, project) { Owner = basic! };
                WithTaskJump(view).ShowDialog();
            },
            (majorId, middleId) => OpenMiddle(project, majorId, middleId, basic!),
            () => OpenProjectSchedule(project, ProjectScheduleScope.ForProject(project.ProjectId), basic!),
            () => SaveWithConflictAsync(pull: false, union: true),
            target => RestoreTaskAsync(project, target))
        { Owner = this };
        // The board is refreshed only when the cover window returns true.
        if (WindowStack.ShowDialogHidingOwner(basic, this) == true)
            RefreshBoard(project.ProjectId);
    }

    private bool TryOpenTestStage(ProjectData project)
    {
        // The destination depends on the preview flag and the project name. None means the normal
        // cover is opened.
        var destination = ProjectTestStageNavigation.Resolve(App.IsTestOnlyPreview, project.Name);
        if (destination is ProjectTestStageDestination.None) return false;
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        if (destination == ProjectTestStageDestination.BasicInfo)
        {
            // The editor task is not awaited. Returning true stops OpenProject from also opening
            // the cover.
            EditProjectAsync(project, this);
            return true;
        }
        // Each level takes the child with the lowest DisplayOrder. If a level is empty, the method
        // returns false and the cover opens instead. For example, a Middle destination in a
        // project with one L and no M returns false.
        var major = hierarchy.Majors.OrderBy(x => x.DisplayOrder).FirstOrDefault();
        if (major is null) return false;
        if (destination == ProjectTestStageDestination.Major)
        {
            OpenMajor(project, major.MajorId, this);
            return true;
        }
        var middle = major.Middles.OrderBy(x => x.DisplayOrder).FirstOrDefault();
        if (middle is null) return false;
        if (destination == ProjectTestStageDestination.Middle)
        {
            OpenMiddle(project, major.MajorId, middle.MiddleId, this);
            return true;
        }
        var small = middle.SmallTasks.OrderBy(x => x.DisplayOrder).FirstOrDefault();
        if (small is null) return false;
        if (destination == ProjectTestStageDestination.SmallTask)
        {
            OpenSmallTask(project, major.MajorId, middle.MiddleId, small.SmallTaskId, this);
            return true;
        }
        return false;
    }

    private void OpenProjectWorkspace(ProjectData project, ProjectWorkspaceRoute route, Window owner)
    {
        // A route for another project, or one that still carries a legacy window type, is rejected
        // with an exception instead of being ignored.
        if (route.ProjectId != project.ProjectId || route.LegacyWindowType is not null)
            throw new InvalidOperationException("Project workspace routeが不正です。");
        // Schedule is handled separately because it needs the recovery check and the extra wiring
        // in OpenProjectSchedule.
        if (route.Destination == ProjectWorkspaceDestination.Schedule)
        {
            OpenProjectSchedule(project, ProjectScheduleScope.ForProject(project.ProjectId), owner);
            return;
        }
        // Only Documents, Tasks and AiConsultation map to windows here. Any other destination
        // throws.
        var window = route.Destination switch
        {
            ProjectWorkspaceDestination.Documents => (Window)new ProjectDocumentsWorkspaceWindow(project, Path.GetDirectoryName(dataPath) ?? "."),
            ProjectWorkspaceDestination.Tasks => new ProjectTasksWorkspaceWindow(project),
            ProjectWorkspaceDestination.AiConsultation => new ProjectAiChatWindow(project),
            _ => throw new InvalidOperationException("このProject表紙操作のworkspaceはまだ接続されていません。"),
        };
        window.Owner = owner;
        window.ShowDialog();
    }

    internal bool OpenInitialSetupPreview(string? requestedProjectName)
    {
        // Returns false when no project matches the requested name, so the caller can fall back.
        var project = ProjectRegistrationFlow.FindPreviewTarget(boardData.Projects, requestedProjectName);
        if (project is null) return false;
        OpenProject(project);
        return true;
    }

    private async Task DeleteTaskAsync(ProjectData project, ProjectTaskRef target, Window owner)
    {
        var who = App.User?.Id ?? 0;
        var person = CurrentPerson ?? "";
        // Only the basic-info creator or an admin may delete. Anyone else gets an information
        // message and nothing changes.
        if (!ProjectTaskDeletion.CanDelete(project, Permission.IsAdminNow(), who, person))
        {
            System.Windows.MessageBox.Show(owner, "タスクを削除できるのは、プロジェクトの基本情報の作成者と管理者だけです。", "タスクを削除", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The level comes from the deepest non-empty id. For example, if MajorId and MiddleId are
        // set and SmallTaskId is Guid.Empty, the target is an M task.
        var kind = target.SmallTaskId != Guid.Empty ? "S" : target.MiddleId != Guid.Empty ? "M" : "L";
        if (!ProgressBoard.Views.Common.MessageDialogWindow.AskChoice(owner, "タスクを削除",
                $"この {kind} タスクを削除します（消さずに「削除済み」として残し、一覧の最下段へ移します）。\nファイルが残っている時・下位のタスクが残っている時は削除できません。よろしいですか？", "削除する", "やめる")) return;
        // Brings the board's copy up to date before cloning. Its return value is ignored here,
        // unlike in RestoreTaskAsync.
        ProjectEditCommit.EnsureCurrent(boardData.Projects, project);
        var edited = CloneProject(project);
        // The directory is passed so the deletion can check for files that are still present,
        // which the prompt says block deletion.
        var projectDirectory = Path.GetDirectoryName(dataPath) ?? ".";
        var when = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // Each branch gives null on success or the refusal message, so one null check below covers
        // all three levels.
        var result = kind switch
        {
            "S" => ProjectTaskDeletion.TryDeleteSmallTask(projectDirectory, edited, steps, target.MajorId, target.MiddleId, target.SmallTaskId, person, when, out var smallMessage) ? null : smallMessage,
            "M" => ProjectTaskDeletion.TryDeleteMiddle(projectDirectory, edited, steps, target.MajorId, target.MiddleId, person, when, out var middleMessage) ? null : middleMessage,
            _ => ProjectTaskDeletion.TryDeleteMajor(projectDirectory, edited, steps, target.MajorId, person, when, out var majorMessage) ? null : majorMessage,
        };
        if (result is not null) { System.Windows.MessageBox.Show(owner, result, "タスクを削除", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Only the clone was changed. If the save fails, the board keeps the undeleted task and
        // the failure reason, or the generic text, is shown.
        if (!await SaveEditedProjectAsync(project, edited))
        {
            System.Windows.MessageBox.Show(owner, lastSaveFailureReason.Length > 0 ? lastSaveFailureReason : SaveFailedGeneric, "タスクを削除", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        System.Windows.MessageBox.Show(owner, "削除しました（消してはいません。一覧の最下段に「削除済み」として残ります）。", "タスクを削除", MessageBoxButton.OK, MessageBoxImage.Information);
        // Closes the task window that asked for the deletion, because its task is now marked
        // deleted.
        owner.Close();
    }

    private async Task<(bool Success, string Message)> RestoreTaskAsync(ProjectData project, ProjectTaskRef target)
    {
        // Admin rights are checked before the restore and again just before saving. A change
        // between the two aborts with nothing written.
        if (!Permission.IsAdminNow())
            return (false, "戻せるのは管理者だけです。何も変更していません。");
        // If the board's copy cannot be brought up to date, the restore stops before touching
        // anything.
        if (!ProjectEditCommit.EnsureCurrent(boardData.Projects, project))
            return (false, "プロジェクトの最新情報を読み直してから操作してください。何も変更していません。");
        var edited = CloneProject(project);
        var success = ProjectTaskRestore.TryRestore(
            edited,
            steps,
            target,
            CurrentPerson ?? "",
            DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            out var message);
        if (!success) return (false, message);
        if (!Permission.IsAdminNow())
            return (false, "管理者権限が変わりました。何も変更していません。");
        // removeDeleted: false is passed here, unlike the other saves in this file.
        if (!await SaveEditedProjectAsync(project, edited, removeDeleted: false))
            return (false, lastSaveFailureReason.Length > 0 ? lastSaveFailureReason : SaveFailedGeneric);
        // The caller gets a success flag and a message instead of a dialog, so it decides how to
        // show them.
        return (true, "戻しました。");
    }

    private void OpenMajor(ProjectData project, Guid majorId, Window owner)
    {
        MajorWorkspaceWindow? window = null;
        // The callbacks capture window, so M and S tasks get added with this workspace as owner.
        // The schedule uses the outer owner.
        window = new MajorWorkspaceWindow(
            project,
            steps,
            majorId,
            id => AddMiddleAsync(project, id, window!),
            (parentMajorId, middleId) => AddSmallTaskAsync(project, parentMajorId, middleId, window!),
            scope => OpenProjectSchedule(project, scope, owner),
            node => MoveFromTaskWindow(project, node, window!),
            () => SaveWithConflictAsync(pull: false, union: true),
            edited => SaveEditedProjectAsync(project, edited),
            w => OpenProjectNotebookAsync(project.ProjectId, w))
        { Owner = owner };
        // DeleteTask removes this L itself. DeleteChildTask uses the child's window as owner, so
        // that window is the one closed after a successful delete.
        window.DeleteTask = () => DeleteTaskAsync(project, new ProjectTaskRef(majorId), window);
        window.DeleteChildTask = (target, w) => DeleteTaskAsync(project, target, w);
        WindowStack.ShowDialogHidingOwner(window, owner);
    }

    private void MoveFromTaskWindow(ProjectData project, ProjectExplorerNode node, Window current)
    {
        // The next window takes the current window's owner, or the main window when there is none,
        // so it replaces the current one instead of stacking on it.
        var owner = current.Owner ?? this;
        current.Close();
        // If Close was cancelled and the window is still visible, no new window opens.
        if (current.IsVisible) return;
        OpenExplorerNode(project, node, owner);
    }

    private void OpenMiddle(ProjectData project, Guid majorId, Guid middleId, Window owner)
    {
        // Single throws if the L or M id is missing from the hierarchy or appears twice.
        var major = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.MajorId == majorId);
        var middle = major.Middles.Single(x => x.MiddleId == middleId);
        MiddleWorkspaceWindow? window = null;
        window = new MiddleWorkspaceWindow(
            project,
            steps,
            major,
            middle,
            id => AddSmallTaskAsync(project, majorId, id, window!),
            scope => OpenProjectSchedule(project, scope, owner),
            node => MoveFromTaskWindow(project, node, window!),
            () => SaveWithConflictAsync(pull: false, union: true),
            null,
            null,
            null,
            edited => SaveEditedProjectAsync(project, edited),
            w => OpenProjectNotebookAsync(project.ProjectId, w))
        { Owner = owner };
        window.DeleteTask = () => DeleteTaskAsync(project, new ProjectTaskRef(majorId, middleId), window);
        window.DeleteChildTask = (target, w) => DeleteTaskAsync(project, target, w);
        WindowStack.ShowDialogHidingOwner(window, owner);
    }

    private void OpenSmallTask(ProjectData project, Guid majorId, Guid middleId, Guid taskId, Window owner)
    {
        var major = ProjectHierarchyCompatibility.Read(project, steps).Majors.Single(x => x.MajorId == majorId);
        var middle = major.Middles.Single(x => x.MiddleId == middleId);
        // The S task is found the same way. Single throws on a missing or duplicated id.
        var task = middle.SmallTasks.Single(x => x.SmallTaskId == taskId);
        SmallTaskWorkspaceWindow? window = null;
        window = new SmallTaskWorkspaceWindow(
            project,
            major,
            middle,
            task,
            id => OpenProjectSchedule(project, ProjectScheduleScope.ForTask(project.ProjectId, majorId, middleId, id), owner),
            steps,
            () => SaveWithConflictAsync(pull: false, union: true),
            node => MoveFromTaskWindow(project, node, window!),
            w => OpenProjectNotebookAsync(project.ProjectId, w))
        { Owner = owner };
        window.DeleteTask = () => DeleteTaskAsync(project, new ProjectTaskRef(majorId, middleId, taskId), window);
        WindowStack.ShowDialogHidingOwner(window, owner);
    }

    private void OpenExplorerNode(ProjectData project, ProjectExplorerNode node, Window owner)
    {
        // Cover and basic-info nodes are resolved through navigation first. All other nodes are
        // chosen by their kind.
        if (ProjectExplorerNavigation.Resolve(node.Kind) is ProjectExplorerRoute.ProjectCover)
        {
            OpenProject(project);
            return;
        }
        if (ProjectExplorerNavigation.Resolve(node.Kind) == ProjectExplorerRoute.BasicInfo)
        {
            EditProjectAsync(project, owner);
            return;
        }
        // Task nodes open only when their parent ids are non-empty. An S node uses StableId as its
        // task id, and kinds not listed here do nothing.
        if (node.Kind == ProjectExplorerNodeKind.Major && node.MajorId != Guid.Empty)
            OpenMajor(project, node.MajorId, owner);
        else if (node.Kind == ProjectExplorerNodeKind.Middle && node.MajorId != Guid.Empty && node.MiddleId != Guid.Empty)
            OpenMiddle(project, node.MajorId, node.MiddleId, owner);
        else if (node.Kind == ProjectExplorerNodeKind.SmallTask && node.MajorId != Guid.Empty && node.MiddleId != Guid.Empty)
            OpenSmallTask(project, node.MajorId, node.MiddleId, node.StableId, owner);
        else if (node.Kind == ProjectExplorerNodeKind.Documents)
            OpenProjectWorkspace(project, ProjectWorkspaceNavigation.ForCover(project.ProjectId, ProjectCoverAction.Documents), owner);
    }

    private async void OpenProjectSchedule(ProjectData project, ProjectScheduleScope scope, Window owner)
    {
        // A project whose basic info needs recovery goes to the editor first. After a successful
        // save, the method calls itself again, so the check runs once more before the schedule
        // opens.
        if (ProjectRegistrationFlow.RequiresBasicInfoRecovery(project))
        {
            System.Windows.MessageBox.Show(owner, ProjectRegistrationFlow.ExplainBasicInfoRecovery(), "プロジェクト基本情報", MessageBoxButton.OK, MessageBoxImage.Information);
            if (await EditProjectAsync(project, owner))
            {
                RefreshBoard();
                OpenProjectSchedule(project, scope, owner);
            }
            return;
        }
        // The schedule hides the window that is currently active and visible, which may differ
        // from owner. It falls back to owner when none is active.
        var hostOwner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive && x.IsVisible) ?? owner;
        ProjectEditCommit.EnsureCurrent(boardData.Projects, project);
        WindowStack.ShowDialogHidingOwner(new ProjectScheduleWorkspaceWindow(
            project,
            steps,
            scope,
            command => AddScheduleAsync(project, command),
            () => EditProjectAsync(project, owner),
            null,
            null,
            LoadResourceCatalogOrNull(),
            null,
            () => SaveWithConflictAsync(pull: false, union: true),
            id => ReloadScheduleFromDisk(project.ProjectId, id),
            () => ProjectManagementUsers.Load(null)), hostOwner);
        // Runs after the schedule closes, because ShowDialogHidingOwner blocks until then.
        RefreshBoard();
    }

    private IReadOnlyList<string> ActiveMasterNames(BusinessMasterKind kind, string? parentName = null)
        => HierarchyMasterRegistration.ActiveNames(Path.GetDirectoryName(dataPath) ?? ".", kind, parentName, MasterUsage());

    private static HierarchyMasterUsage? MasterUsage()
        => HierarchyMasterUsage.ForUser(App.User?.Id ?? 0);

    internal static string RetryText(string message, string level)
    {
        // A null message counts as empty. A message starting with the duplicate-name prefix is
        // replaced by a fixed text for the given level, and any other message gets the retry
        // sentence appended.
        return (message ?? "").StartsWith("同じ名前の", StringComparison.Ordinal)
            ? $"同じ名前の {level} タスクがもうあります。別の名前にしてください（入力は残しています）。"
            : $"{message}　もう一度お試しください（入力は残しています）。";
    }

    private static IReadOnlyList<string> ProjectMemberNames(ProjectData project)
        => ProjectMembersView.Names(project);

    private static async Task<HierarchyNavigationMutationResult> RetryOnceSilently(
        Func<Task<HierarchyNavigationMutationResult>> attempt)
    {
        // The second attempt runs only when the first changed nothing. Its result is returned as
        // it is, with no message shown in between.
        var first = await attempt();
        return first.Changed ? first : await attempt();
    }

    private async Task<bool> AddMajorAsync(ProjectData original, Window owner)
    {
        HierarchyTaskDraft? retry = null;
        // The loop reopens the registration window after each failed save and pre-fills it with
        // the last draft. It ends only on success or when the user cancels.
        while (true)
        {
            var window = new HierarchyTaskRegistrationWindow(
                HierarchyTaskLevel.L,
                ActiveMasterNames(BusinessMasterKind.Major),
                ProjectMemberNames(original),
                Path.GetDirectoryName(dataPath) ?? ".",
                initialInput: retry,
                masterUsage: MasterUsage())
            { Owner = owner };
            if (window.ShowDialog() != true || window.Draft is not { } draft) return false;
            var result = await RetryOnceSilently(() => hierarchyMutations.CreateMajorAsync(
                original,
                steps,
                draft.Name,
                // The created L is saved the way M and S are: added to the project as it is on
                // disk inside CommitBoardAsync, which then brings the original up to date.
                async edited => (await CommitBoardAsync(original,
                    latest => HierarchyTaskMutationUseCase.AddMajor(latest, original, edited, steps))).Ok,
                configure: added =>
                {
                    added.ProblemSummary = draft.Summary;
                    added.Importance = draft.Importance;
                    added.Participants = [.. draft.Participants];
                    added.DueDate = draft.DueDate;
                }));
            if (result.Changed)
            {
                // The L name is recorded as used only after the save succeeds.
                MasterUsage()?.Record(BusinessMasterKind.Major, draft.Name);
                return true;
            }
            System.Windows.MessageBox.Show(owner, RetryText(result.Message, "L"),
                "Lタスクを作る", MessageBoxButton.OK, MessageBoxImage.Information);
            // The draft is kept so the next window shows the user's input again.
            retry = draft;
        }
    }
}
