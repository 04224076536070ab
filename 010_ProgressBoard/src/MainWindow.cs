/*
 * Adds middle and small hierarchy tasks, adds and changes schedules, edits and opens a project's
 * NotebookLM address, and saves the whole board, all against the data file at dataPath. Task and
 * schedule changes go through CommitBoardAsync, which applies a mutation to the project as it is
 * on disk and then refreshes the in-memory board. Schedules that book resources take a file gate
 * in the data folder, so the overlap check and the save run while it is held. Whole-board saves go
 * through SaveWithConflictAsync, guarded by savingBoard and offering a conflict dialog. The
 * members share boardData, steps, service, dataPath and lastSaveFailureReason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ProgressBoard.Application.Hierarchy;
using ProgressBoard.Application.Mobile;
using ProgressBoard.Application.NotebookLm;
using ProgressBoard.Application.Options;
using ProgressBoard.Controls;
using ProgressBoard.Resources;
using ProgressBoard.Views;
using ProgressBoard.Views.NotebookLm;

namespace ProgressBoard;

public partial class MainWindow : Window, ICommonHeaderNavigator
{
    /// <summary>
    /// Reopens the registration dialog until a change commits (true) or the user cancels (false).
    /// The draft is passed back as continuation whenever the period check is declined or the commit
    /// fails, so the user's input reappears in the next dialog.
    /// </summary>
    private async Task<bool> AddMiddleAsync(ProjectData original, Guid majorId, Window owner)
    {
        // Single throws if no major, or more than one, has majorId, so the id must exist in
        // original. The parent name is read once and used both to filter master names and as the
        // dialog's parent label.
        var parentName = ProjectHierarchyCompatibility.Read(original, steps).Majors.Single(m => m.MajorId == majorId).Name;
        HierarchyTaskDraft continuation = null!;
        while (true)
        {
            var dialog = new HierarchyTaskRegistrationWindow(HierarchyTaskLevel.M, ActiveMasterNames(BusinessMasterKind.Middle, parentName),
                ProjectMemberNames(original), Path.GetDirectoryName(dataPath) ?? ".", parentName, MasterUsage(), continuation) { Owner = owner };
            if (dialog.ShowDialog() != true || dialog.Draft is null) return false;
            // The major is read again on each pass to get its planned start and due date, which
            // bound the draft's period in the check below.
            var major = ProjectHierarchyCompatibility.Read(original, steps).Majors.Single(m => m.MajorId == majorId);
            if (!PlannedPeriod.ConfirmOutsideBeforeSave(owner, dialog.Draft.Name, "L", dialog.Draft.PlannedStart,
                dialog.Draft.DueDate, major.PlannedStart, major.DueDate)) { continuation = dialog.Draft; continue; }
            // The special kind depends on the data folder and the draft name, and is handed into
            // the mutation together with the draft.
            var specialKind = HierarchyMasterRegistration.SpecialKindOf(
                Path.GetDirectoryName(dataPath) ?? ".", dialog.Draft.Name);
            // The mutation is applied to the board as it is on disk, inside CommitBoardAsync, so a
            // change someone else saved meanwhile is kept. RetryOnceSilently wraps the whole
            // change.
            var result = await RetryOnceSilently(() => CommitHierarchyAsync(original,
                latest => HierarchyTaskMutationUseCase.AddMiddle(latest, majorId, dialog.Draft, steps, specialKind)));
            // Usage of the middle master name is recorded only after a successful commit.
            // MasterUsage() may return null, hence the conditional call.
            if (result.Changed)
            {
                MasterUsage()?.Record(BusinessMasterKind.Middle, dialog.Draft.Name);
                return true;
            }
            // A failed commit shows its message and loops with the draft kept, so the user can
            // adjust it and try again.
            MessageBox.Show(owner, RetryText(result.Message, "M"), "Mタスクを作る", MessageBoxButton.OK, MessageBoxImage.Information);
            continuation = dialog.Draft;
        }
    }
    /// <summary>
    /// Same loop as <see cref="AddMiddleAsync"/> for a small task under one middle task. Small tasks
    /// have no master, so the dialog offers no master names.
    /// </summary>
    private async Task<bool> AddSmallTaskAsync(ProjectData original, Guid majorId, Guid middleId, Window owner)
    {
        HierarchyTaskDraft? continuation = null;
        while (true)
        {
            var dialog = new HierarchyTaskRegistrationWindow(HierarchyTaskLevel.S, Array.Empty<string>(),
                ProjectMemberNames(original), Path.GetDirectoryName(dataPath) ?? ".", null, MasterUsage(), continuation) { Owner = owner };
            if (dialog.ShowDialog() != true || dialog.Draft is null) return false;
            // Both ids must match exactly one entry, or Single throws. The middle's period bounds
            // the small task's dates.
            var middle = ProjectHierarchyCompatibility.Read(original, steps).Majors.Single(m => m.MajorId == majorId).Middles.Single(m => m.MiddleId == middleId);
            if (!PlannedPeriod.ConfirmOutsideBeforeSave(owner, dialog.Draft.Name, "M", dialog.Draft.PlannedStart,
                dialog.Draft.DueDate, middle.PlannedStart, middle.DueDate)) { continuation = dialog.Draft; continue; }
            // Passing Permission.CanWriteTasksNow lets users with task write, rather than project
            // write, add small tasks.
            var result = await RetryOnceSilently(() => CommitHierarchyAsync(original,
                latest => HierarchyTaskMutationUseCase.AddSmallTask(latest, majorId, middleId, dialog.Draft, steps), Permission.CanWriteTasksNow));
            if (result.Changed) return true;
            MessageBox.Show(owner, RetryText(result.Message, "S"), "Sタスクを作る", MessageBoxButton.OK, MessageBoxImage.Information);
            continuation = dialog.Draft;
        }
    }
    /// <summary>
    /// Applies a hierarchy change to the project as it is on disk, when the user may make it: an M
    /// needs project write, an S task write (Permission.CanWriteTasksNow, passed as mayWrite).
    /// </summary>
    private async Task<HierarchyNavigationMutationResult> CommitHierarchyAsync(ProjectData original, Func<ProjectData, (bool Ok, string Message)> apply,
        Func<bool>? mayWrite = null)
    {
        // The permission check runs before any disk access. A refusal returns an unchanged result
        // carrying the denial text, and nothing is written.
        if (!(mayWrite ?? Permission.CanWriteProjectsNow)()) return new(false, null, Permission.DeniedFor("タスクを作る・直す"));
        var (ok, message) = await CommitBoardAsync(original, apply);
        return new(ok, null, message);
    }
    /// <summary>
    /// Any failure loading the catalog becomes null, which ResourceBooking.Check receives in place
    /// of a catalog.
    /// </summary>
    private ResourceCatalog? LoadResourceCatalogOrNull()
    {
        try { return ResourceCatalog.Load(Path.GetDirectoryName(dataPath) ?? "."); }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// For example, a command with two resources takes the gated path: the gate is acquired,
    /// projects are reloaded from disk, overlaps are checked against them, and the save follows. A
    /// command with a null or empty resource list is checked only against the in-memory
    /// boardData.Projects.
    /// </summary>
    private async Task<(bool Ok, Guid ScheduleId, string Message)> AddScheduleAsync(ProjectData original, ProjectScheduleSaveCommand command)
    {
        if (command.Resources is { Count: > 0 })
        {
            var directory = Path.GetDirectoryName(dataPath) ?? ".";
            // TryAcquire waits up to five seconds and returns null if the gate is not obtained.
            // Because of using var, the gate stays held until the method returns, including across
            // the awaited save.
            using var gate = ResourceBookingGate.TryAcquire(
                directory, TimeSpan.FromSeconds(5));
            if (gate is null)
                return (false, Guid.Empty, "ほかの人が車両・機材設備の予約を確かめています。少したってからもう一度お試しください（入力は残しています）。");
            IReadOnlyList<ProjectData> latest;
            // A load failure is returned as a failure with Guid.Empty instead of throwing. Null
            // Projects counts as an empty list.
            try { latest = new ProgressDataService().Load(dataPath).Projects ?? new List<ProjectData>(); }
            catch (Exception) { return (false, Guid.Empty, "読めないので、予約の重なりを確かめられません。少したってからもう一度お試しください。"); }
            if (!ResourceBooking.Check(latest, steps, command, LoadResourceCatalogOrNull(), out var heldMessage))
                return (false, Guid.Empty, heldMessage);
            return await AddScheduleCoreAsync(original, command);
        }
        return !ResourceBooking.Check(boardData.Projects, steps, command, LoadResourceCatalogOrNull(), out var clearMessage)
            ? (false, Guid.Empty, clearMessage)
            : await AddScheduleCoreAsync(original, command);
    }

    /// <summary>
    /// The project is looked up in memory first. The actor is then reloaded so that a disabled user
    /// is refused and IsAdmin reflects current rights rather than the caller's value.
    /// </summary>
    internal async Task<(bool Ok, string Message)> ChangeScheduleAsync(ProjectScheduleChangeRequest req)
    {
        var original = boardData.Projects.FirstOrDefault(p => p.ProjectId == req.ProjectId);
        if (original is null) return (false, "その予定が見つかりません。読み直してください。");
        var fresh = ResourceActorReload.Reload(
            new ResourceActor(req.ActorId, req.IsAdmin, true));
        // Null means the login ledger could not be read, and the change is refused rather than
        // saved with possibly stale rights.
        if (fresh is null)
            return (false, "共通ログインの台帳を読めないため、保存しません（入力は残しています）。しばらくして、もう一度お試しください。");
        if (!fresh.Enabled)
            return (false, "共通ログインで止められている利用者なので、保存できません（入力は残しています）。");
        var r = req with { IsAdmin = fresh.IsAdmin };
        // The timestamp is taken once, to the minute, and shared by both commit paths below.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // A local function so that the gated and ungated paths commit identically. Apply runs
        // inside CommitBoardAsync against the project as currently on disk.
        Task<(bool Ok, string Message)> CommitChangeAsync() => CommitBoardAsync(original, latest =>
        {
            var change = ProjectScheduleChangeUseCase.Apply(latest, steps, r, now);
            return (change.Ok, change.Message);
        });
        // The gate and overlap check apply only when the change keeps resources. A cancellation,
        // or a change with no resources, goes straight to the commit.
        if (!r.Cancel && r.Resources is { Count: > 0 })
        {
            var directory = Path.GetDirectoryName(dataPath) ?? ".";
            using var gate = ResourceBookingGate.TryAcquire(
                directory, TimeSpan.FromSeconds(5));
            if (gate is null)
                return (false, "ほかの人が車両・機材設備の予約を確かめています。少したってからもう一度お試しください（入力は残しています）。");
            IReadOnlyList<ProjectData> latest;
            try { latest = new ProgressDataService().Load(dataPath).Projects ?? new List<ProjectData>(); }
            catch (Exception) { return (false, "読めないので、予約の重なりを確かめられません。少したってからもう一度お試しください。"); }
            // The check receives the resources, the start and end as DateTime, and the schedule's
            // id, all checked against the freshly loaded projects.
            if (!ResourceBooking.Check(latest, steps, r.Resources, r.Start.DateTime, r.End.DateTime, r.ScheduleId, LoadResourceCatalogOrNull(), out var heldMessage))
                return (false, heldMessage);
            return await CommitChangeAsync();
        }
        return await CommitChangeAsync();
    }
    /// <summary>
    /// A new flow is built on every access, capturing the current boardData.Projects. It reads
    /// lastSaveFailureReason only when the lambda is called.
    /// </summary>
    private ProjectScheduleSaveFlow ScheduleFlow => new(boardData.Projects, steps, SaveEditedProjectAsync, () => lastSaveFailureReason);
    private async Task<(bool Ok, Guid ScheduleId, string Message)> AddScheduleCoreAsync(ProjectData original, ProjectScheduleSaveCommand command)
    {
        var result = await ScheduleFlow.SaveAsync(original, command);
        // The mobile runtime is told about the saved schedule only on success, using the id the
        // flow returned.
        if (result.Ok) A03MobileRuntime.AfterScheduleSaved(original, steps, result.ScheduleId);
        return result;
    }
    private async Task<(bool Ok, string Message)> CommitBoardAsync(ProjectData project, Func<ProjectData, (bool Ok, string Message)> apply)
    {
        // The null argument is passed as given. When ApplyAsync fails, its message is returned and
        // the board is neither refreshed nor notified.
        var result = await BoardCommit.ApplyAsync(dataPath, project.ProjectId, apply, null);
        if (!result.Ok) return (false, result.Message);
        // On success, the board is refreshed, EnsureCurrent is called with the project (its result
        // is ignored here), and the change notice is raised. Success returns an empty message.
        RefreshBoard();
        ProjectEditCommit.EnsureCurrent(boardData.Projects, project);
        ProjectChangeNotice.Raise(project.ProjectId, this);
        return (true, "");
    }
    /// <summary>
    /// Reads the file anew on each call. Null results when the project or the schedule is no longer
    /// there, and load exceptions propagate to the caller.
    /// </summary>
    private ProjectScheduleEntry? ReloadScheduleFromDisk(Guid projectId, Guid scheduleId)
    {
        var latest = new ProgressDataService().Load(dataPath).Projects?.FirstOrDefault(p => p.ProjectId == projectId);
        return latest is null ? null : ProjectHierarchyCompatibility.Read(latest, steps).Schedules.FirstOrDefault(x => x.ScheduleId == scheduleId);
    }
    /// <summary>
    /// Being async void, this method catches every exception itself. The saved flag lets the catch
    /// tell the user whether the address had already been stored before the failure.
    /// </summary>
    private async void OpenProjectNotebookDialog(ProjectData project, Window owner)
    {
        var saved = false;
        try
        {
            var client = A00AppOptionsClient.FromCurrentCommonLogin();
            var current = client is null ? null : await client.FetchAsync();
            if (current?.Available != true)
            {
                NotebookMessage(owner, "NotebookLMの利用設定を確認できないため、今は開けません。後でもう一度お試しください。");
                return;
            }
            if (!current.UseNotebookLm)
            {
                NotebookMessage(owner, "NotebookLMの利用が会社で有効になっていません。会社の管理者に確認してください。");
                return;
            }
            // Edit rights are decided from the project as loaded from disk, not from the in-memory
            // copy.
            var latest = service.Load(dataPath).Projects.FirstOrDefault(p => p.ProjectId == project.ProjectId);
            if (latest is null) { NotebookMessage(owner, "このプロジェクトを確認できないため、今は開けません。"); return; }
            var actorId = App.User?.Id ?? 0;
            var activeActor = CurrentNotebookActorIsActive();
            var canEdit = ProjectNotebookLinkPolicy.CanEdit(latest, actorId, activeActor, Permission.IsAdminNow());
            var draft = latest.NotebookLmUrl;
            // Each pass reopens the dialog with the last proposed URL, so failed checks and failed
            // saves keep the user's input.
            while (true)
            {
                var dialog = new ProjectNotebookLinkWindow(latest.Name, draft, canEdit) { Owner = owner };
                if (dialog.ShowDialog() != true)
                    return;
                if (dialog.OpenRequested) { await OpenProjectNotebookAsync(project.ProjectId, owner); return; }
                draft = dialog.ProposedUrl;
                // client cannot be null here: a null client gives a null current, which already
                // returned above. The options are fetched again before saving because the setting
                // may have changed while the dialog was open.
                current = await client!.FetchAsync();
                if (!current.Available || !current.UseNotebookLm)
                {
                    NotebookMessage(owner, "NotebookLMの利用設定を確認できないため、今は開けません。後でもう一度お試しください。");
                    return;
                }
                // When EnsureCurrent returns false, the loop shows a message and reopens the
                // dialog instead of saving.
                if (!ProjectEditCommit.EnsureCurrent(boardData.Projects, project))
                {
                    NotebookMessage(owner, "このプロジェクトを読み直してから登録してください。入力は開き直しても残しています。");
                    continue;
                }
                // TryApply writes the new address into a deep copy, not into the board's project
                // object.
                var edited = CloneProject(project);
                if (!ProjectNotebookLinkPolicy.TryApply(boardData.Projects, edited, draft,
                    actorId, CurrentNotebookActorIsActive(), Permission.IsAdminNow(), current.UseNotebookLm, out var reason))
                {
                    NotebookMessage(owner, reason);
                    continue;
                }
                // Passing false means a conflict with another user's save fails without offering
                // overwrite. The loop then shows the recorded reason, or a generic one if it is
                // empty.
                if (await SaveEditedProjectAsync(project, edited, false)) break;
                NotebookMessage(owner, lastSaveFailureReason.Length > 0 ? lastSaveFailureReason : "保存できませんでした。入力は開き直しても残しています。");
            }
            saved = true;
            NotebookMessage(owner, "このプロジェクトのNotebookLMの住所を保存しました。Google側の共有設定はNotebookLMで確認してください。");
        }
        catch (Exception)
        {
            NotebookMessage(owner, saved ? "住所は保存済みです。画面の更新を確認してください。"
                : "NotebookLMの設定を確認できません。保存状態を読み直してください。");
        }
    }
    /// <summary>
    /// True only when there is an App.User, the central session has a non-empty user id, and that
    /// id appears among the active company people.
    /// </summary>
    private bool CurrentNotebookActorIsActive()
    {
        var userId = App.BrokerLogin?.CentralSession?.UserId ?? Guid.Empty;
        return App.User is not null && userId != Guid.Empty
            && CompanyPeople.Load().Active.Any(p => p.UserId == userId);
    }
    /// <summary>
    /// The URL is opened through the shell only after four checks pass: options available, project
    /// found on disk, CanOpen allows it, and the user has a registered Google email. Any exception,
    /// including one from Process.Start, shows a single message.
    /// </summary>
    private async Task OpenProjectNotebookAsync(Guid projectId, Window owner)
    {
        try
        {
            var client = A00AppOptionsClient.FromCurrentCommonLogin();
            var current = client is null ? null : await client.FetchAsync();
            if (current?.Available != true)
            {
                NotebookMessage(owner, "NotebookLMの利用設定を確認できないため、今は開けません。後でもう一度お試しください。");
                return;
            }
            var project = service.Load(dataPath).Projects.FirstOrDefault(p => p.ProjectId == projectId);
            if (project is null) { NotebookMessage(owner, "このプロジェクトを確認できないため、今は開けません。"); return; }
            if (!ProjectNotebookLinkPolicy.CanOpen(project, App.User?.Id ?? 0, CurrentNotebookActorIsActive(), current.UseNotebookLm, out var reason))
            { NotebookMessage(owner, reason); return; }
            var userId = App.BrokerLogin?.CentralSession?.UserId ?? Guid.Empty;
            var mailStore = EmployeeGoogleEmailRegistry.Load(Path.GetDirectoryName(dataPath) ?? ".");
            if (!mailStore.Entries.Any(x => x.UserId == userId))
            { NotebookMessage(owner, "先に社員設定でご自分のGoogleメールを登録してください。"); return; }
            Process.Start(new ProcessStartInfo(project.NotebookLmUrl) { UseShellExecute = true });
        }
        catch (Exception) { NotebookMessage(owner, "NotebookLMを開けません。登録内容とブラウザーを確認してください。"); }
    }
    private static void NotebookMessage(Window owner, string message) =>
        MessageBox.Show(owner, message, "NotebookLM", MessageBoxButton.OK, MessageBoxImage.Information);
    private void OpenFeatureWorkspace(Window? owner = null)
    {
        // The company option is checked first, then development access. Either one stops the
        // workspace from opening.
        if (!CompanyOptions.NotebookLmAllowed)
        {
            MessageBox.Show(owner ?? this, "NotebookLM は、この会社では使わない設定になっています（共通ログインの［オプション］で管理者が変えられます）。",
                "NotebookLM", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!DevelopmentAccessAllowed())
        {
            MessageBox.Show(owner ?? this, "この入口は開発用です。通常の業務画面からは開けません。", "開発用入口", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        new FeatureWorkspaceWindow { Owner = owner ?? this }.ShowDialog();
    }
    /// <summary>
    /// Makes a deep copy by a System.Text.Json round trip, so only what that serializer writes by
    /// default is carried over. A null result throws.
    /// </summary>
    private static ProjectData CloneProject(ProjectData source)
        => JsonSerializer.Deserialize<ProjectData>(JsonSerializer.Serialize(source)) ?? throw new InvalidOperationException("プロジェクトの編集用コピーを作れませんでした。");
    private Task<bool> SaveEditedProjectAsync(ProjectData original, ProjectData edited)
        => SaveEditedProjectAsync(original, edited, true);

    /// <param name="removeDeleted">
    /// false saves only over the data as it was read: a conflict with another person's save fails
    /// without the overwrite choice, so what others deleted or kept meanwhile stays as saved.
    /// </param>
    private async Task<bool> SaveEditedProjectAsync(ProjectData original, ProjectData edited, bool removeDeleted)
    {
        // removeDeleted only selects the conflict mode. The permission message is set before the
        // check, so a refused Ensure leaves it as the failure reason, and it is cleared once the
        // check passes.
        bool allowOverwriteOnConflict = removeDeleted;
        lastSaveFailureReason = "この操作の権限がありません。保存していません（入力は残しています）。";
        if (!Permission.Ensure(this, "PM.Project.Write", "プロジェクト")) return false;
        lastSaveFailureReason = "";
        // The save callback passes pull false, so SaveWithConflictAsync itself does not refresh
        // the board afterwards.
        bool saved = await ProjectEditCommit.TryAsync(boardData.Projects, original, edited,
            () => SaveWithConflictAsync(false, allowOverwriteOnConflict));
        // The failure text depends on the mode: the overwrite-allowed path gets the generic
        // message, while the no-overwrite path asks the user to reload first.
        if (!saved) lastSaveFailureReason = allowOverwriteOnConflict ? SaveFailedGeneric : "ほかの方が更新した可能性があります。最新のプロジェクトを読み直してから、もう一度選んでください。復元は保存していません。";
        if (saved) A03MobileRuntime.AfterProjectSaved(dataPath);
        if (saved) ProjectChangeNotice.Raise(original.ProjectId, this);
        return saved;
    }
    /// <summary>
    /// async void wrapper for event-style callers. The bool result is discarded.
    /// </summary>
    private async void SaveAndRefresh() => await SaveWithConflictAsync();
    private void Menu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var menu = new IxvoFenMenuWindow { Owner = this };
            App.WireMenu(menu);
            menu.ShowDialog();
            // Only the Exit choice shuts the application down. Any other choice just closes the
            // menu.
            if (menu.Choice == IxvoFenMenuChoice.Exit) System.Windows.Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ShowOpenFailure("NWS-AIメニュー", ex);
        }
    }
    /// <param name="pull">true reads the board again after the save.</param>
    /// <param name="union">
    /// true offers reload, cancel or overwrite when another person saved meanwhile; false then
    /// fails without asking.
    /// </param>
    private async Task<bool> SaveWithConflictAsync(bool pull = true, bool union = true)
    {
        // savingBoard stops reentry: a call made while a save is running returns false at once
        // without saving. The finally block restores the status text, the cursor and the flag on
        // every path.
        bool refreshAfterSave = pull, allowOverwriteOnConflict = union;
        if (savingBoard) return false;
        savingBoard = true;
        var previousStatus = AsOfText.Text;
        AsOfText.Text = "保存中…操作をお待ちください";
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // The first attempt passes false as the last argument. A DataFileChangedException
            // leads to the conflict handling below.
            await service.SaveAsync(dataPath, boardData, null, false);
            if (refreshAfterSave) RefreshBoard();
            return true;
        }
        catch (DataFileChangedException)
        {
            // With union false, the conflict fails silently, with no dialog and no error box.
            if (!allowOverwriteOnConflict) return false;
            var choice = ShowConflictDialog();
            if (choice == ConflictChoice.Reload)
            {
                // Reload refreshes the board from disk and reports failure, since the user's edits
                // were not saved.
                RefreshBoard();
                return false;
            }
            if (choice == ConflictChoice.Cancel)
                return false;

            try
            {
                // Reached only when the user chose Overwrite. It repeats the save with the last
                // argument set to true.
                await service.SaveAsync(dataPath, boardData, null, true);
                if (refreshAfterSave) RefreshBoard();
                return true;
            }
            catch (Exception ex)
            {
                ShowSaveError(ex);
                return false;
            }
        }
        catch (Exception ex)
        {
            ShowSaveError(ex);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
            AsOfText.Text = previousStatus;
            savingBoard = false;
        }
    }

    private void ShowSaveError(Exception ex)
    {
        MessageBox.Show(this, "保存できませんでした。入れた内容は残しています。もう一度［保存］を押してください。\n（理由：" + ex.Message + "）", AppName, MessageBoxButton.OK, MessageBoxImage.Error);
    }
        /// <summary>
        /// The conflict dialog is built in code. choice starts as Reload, so closing the window
        /// without pressing a button returns Reload.
        /// </summary>
        private ConflictChoice ShowConflictDialog()
    {
        var choice = ConflictChoice.Reload;
        var dialog = new Window
        {
            Owner = this,
            Title = "台帳が更新されています",
            Width = 720,
            Height = 230,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock
        {
            Text = "ほかの方がこの台帳を更新しました。いまの入力を保存すると、その方の入力が消えます。",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 24)
        });

        var buttons = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        buttons.ColumnDefinitions.Add(new ColumnDefinition());
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // IsDefault makes Enter choose Reload, and IsCancel makes Escape trigger the Cancel
        // button. The overwrite button has neither, so only a deliberate click picks it.
        var safe = new Button { Content = "読み直す（自分の入力は消えます）", IsDefault = true, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 0) };
        safe.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "NwsButtonPrimary");
        var cancel = new Button { Content = "キャンセル", IsCancel = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 24, 0) };
        cancel.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "NwsButton");
        var danger = new Button { Content = "このまま保存する（★ほかの方の入力が消えます）", Padding = new Thickness(12, 8, 12, 8) };
        danger.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "NwsButtonDanger");

        var left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        left.Children.Add(safe);
        left.Children.Add(cancel);
        Grid.SetColumn(left, 0);
        buttons.Children.Add(left);
        // Reload and Cancel share the left column, and Overwrite sits alone in the auto-width
        // right column, keeping it apart.
        Grid.SetColumn(danger, 1);
        buttons.Children.Add(danger);

        safe.Click += (_, _) => { choice = ConflictChoice.Reload; dialog.DialogResult = true; };
        cancel.Click += (_, _) => { choice = ConflictChoice.Cancel; dialog.DialogResult = false; };
        danger.Click += (_, _) => { choice = ConflictChoice.Overwrite; dialog.DialogResult = true; };
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.ShowDialog();
        return choice;
    }
}
