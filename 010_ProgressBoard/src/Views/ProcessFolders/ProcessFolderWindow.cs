/*
 * Shows a per-project file store arranged by process and task, and lets a logged-in participant
 * list, import, open, overwrite and delete files there, with deleted files restorable by an
 * administrator. The static Open entry point checks the login, project membership and root folder,
 * builds the service and actor, and shows the window with the area list from AreasOf. Choosing an
 * area asks the service to prepare that area's folder, then Reload lists its files and
 * UpdateButtons sets which actions are allowed. Every action reruns the read check or the
 * service's own checks, shows the result message in the status line and reloads. The public hook
 * properties let tests replace the file dialog, opening files, the trash window and the delete
 * prompt.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ProgressBoard.Application;
using ProgressBoard.Application.ProcessFolders;
using ProgressBoard.Application.Share;
using ProgressBoard.Views.Common;

namespace ProgressBoard.Views.ProcessFolders;

/// <summary>「工程フォルダ」（FR-078）。プロジェクトの大小工程ごとに、
/// 共有フォルダとは別の固定場所へファイルを入れる窓。共通ログインを通したとき
/// だけ開き、見える範囲も入れてよい範囲も権限で決まる。</summary>
public sealed class ProcessFolderWindow : Window
{
    private readonly ProcessFolderService service;
    private readonly ShareActor actor;
    private readonly ListBox areaList = new() { MinWidth = 220 };
    private readonly ListBox fileList = new();
    private readonly TextBlock current = new() { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button importButton;
    private readonly Button openButton;
    private readonly Button overwriteButton;
    private readonly Button deleteButton;
    private readonly Button trashButton;
    /// <summary>
    /// Folder path of the selected area as returned by EnsureArea; null when no area is ready or
    /// read access was lost, which disables import and leaves the file list empty.
    /// </summary>
    private string? currentArea;
    /// <summary>
    /// Task id of the selected area, passed to DeleteFile; the project-wide area, which has no id,
    /// stores Guid.Empty here.
    /// </summary>
    private Guid currentTaskId;

    /// <summary>テストだけが使う。実際にゴミ箱窓を開く代わりに、安全確認を越えたことを記録する。</summary>
    public Action<string, ProjectData>? OpenTrashForTest { get; set; }

    /// <summary>「一時保存から戻す」が押せるか。管理者だけが押せる。</summary>
    public bool TrashButtonEnabled => trashButton.IsEnabled;

    /// <summary>「一時保存から戻す」（FR-078）。削除したファイルを管理者が戻す。</summary>
    public void OpenTrash()
    {
        // A null check result counts as passing; only a result with Ok false stops the action.
        var check = service.CheckRead(actor);
        if (check is not null && check.Ok == false) { status.Text = check.Message; return; }
        // The button state comes from actor.IsAdmin when the window is built, but admin rights are
        // asked again from the service here, at click time.
        if (service.AdminNow(actor) == false)
        {
            status.Text = "一時保存から戻せるのは管理者だけです。";
            return;
        }
        if (OpenTrashForTest is { } test) test(service.DataFolder, service.Project);
        else
            new ProjectTrashWindow(service.DataFolder, service.Project, null, null, null, null)
            {
                Owner = this,
            }.ShowDialog();
        // Reloads after the trash window closes, so files restored there appear in the list.
        Reload();
    }

    public Func<string?>? PickFile { get; set; }
    public Action<string>? OpenForTest { get; set; }
    public string? LastOpened { get; private set; }
    /// <summary>
    /// Counts list items, so it is zero both for an empty folder and when no area is readable.
    /// </summary>
    public int FileCount => fileList.Items.Count;

    /// <summary>テストだけが使う操作。今の場所のファイル一覧から一つ選ぶ。</summary>
    public void SelectFirstFile()
    {
        if (fileList.Items.Count > 0) fileList.SelectedIndex = 0;
    }

    /// <summary>テストだけが使う操作。選んだファイルを開く（安全チェックまで通る）。</summary>
    public void OpenSelectedForTest() => OpenSelected();

    /// <summary>テストだけが使う操作。いまの場所を人が押した時と同じところから読み直す。</summary>
    public void ReloadForTest() => Reload();
    public string Status => status.Text;

    /// <summary>テストと後続機能が、いま表示している場所を当てるために使う。</summary>
    public string? CurrentArea => currentArea;

    /// <summary>左の一覧に並んでいる場所。人が選んで決める。</summary>
    public IReadOnlyList<Area> Areas { get; }

    /// <summary>左の一覧の一つの場所。表示名と、工程・タスクのID（プロジェクト全体ならなし）。</summary>
    public sealed record Area(string Label, Guid? TaskId);

    public ProcessFolderWindow(ProcessFolderService service, ShareActor actor, IReadOnlyList<Area> areas)
    {
        this.service = service;
        this.actor = actor;
        Areas = areas;
        Title = "工程フォルダ";
        Width = 900;
        Height = 600;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "PageBg");
        AutomationProperties.SetAutomationId(areaList, "PROCESS-AREAS");
        AutomationProperties.SetAutomationId(fileList, "PROCESS-FILES");
        // Each list item keeps its Area record in Tag, which SelectArea reads back.
        foreach (var area in areas)
        {
            areaList.Items.Add(new ListBoxItem { Content = area.Label, Tag = area });
        }
        // These handlers are attached before the buttons exist, so nothing may select an item
        // until every button is assigned below; UpdateButtons would otherwise touch unassigned
        // fields.
        areaList.SelectionChanged += (_, _) => SelectArea();
        fileList.SelectionChanged += (_, _) => UpdateButtons();
        fileList.MouseDoubleClick += (_, _) => OpenSelected();

        importButton = MakeButton("入れる", "PROCESS-IMPORT", Import);
        openButton = MakeButton("開く", "PROCESS-OPEN", OpenSelected);
        overwriteButton = MakeButton("上書き", "PROCESS-OVERWRITE", Overwrite);
        deleteButton = MakeButton("削除", "PROCESS-DELETE", Delete);
        var closeButton = MakeButton("閉じる", "PROCESS-CLOSE", Close);
        trashButton = MakeButton("一時保存から戻す", "PROCESS-TRASH-OPEN", OpenTrash);
        // Sets only the starting state; OpenTrash checks admin rights again before opening
        // anything.
        trashButton.IsEnabled = actor.IsAdmin;
        trashButton.ToolTip = actor.IsAdmin ? "削除したファイルを管理者が戻します。" : "一時保存から戻せるのは管理者だけです。";
        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var button in new[] { importButton, openButton, overwriteButton, deleteButton, trashButton, closeButton })
            buttons.Children.Add(button);

        var right = new DockPanel { Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(current, Dock.Top);
        right.Children.Add(current);
        DockPanel.SetDock(status, Dock.Bottom);
        right.Children.Add(status);
        DockPanel.SetDock(buttons, Dock.Bottom);
        right.Children.Add(buttons);
        // Added last with no dock setting, so the file list fills the space left between the
        // header, the buttons and the status line.
        right.Children.Add(fileList);

        var root = new DockPanel { Margin = new Thickness(16) };
        var caption = new TextBlock
        {
            Text = "プロジェクトの工程とタスクの資料（共有フォルダとは別の置き場です）",
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(caption, Dock.Top);
        root.Children.Add(caption);
        DockPanel.SetDock(areaList, Dock.Left);
        root.Children.Add(areaList);
        root.Children.Add(right);
        Content = root;

        // Selecting the first area runs SelectArea, which prepares its folder and loads its files;
        // this happens last because the handler needs every control above.
        if (areaList.Items.Count > 0) areaList.SelectedIndex = 0;
        // Runs even when there are no areas and SelectArea never fires, so the buttons still start
        // disabled.
        UpdateButtons();
    }

    private static Button MakeButton(string text, string id, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
        button.SetResourceReference(StyleProperty, "NwsButton");
        AutomationProperties.SetAutomationId(button, id);
        button.Click += (_, _) => click();
        return button;
    }

    private void SelectArea()
    {
        if (areaList.SelectedItem is not ListBoxItem { Tag: Area area }) return;
        // Passes the label with the id; the returned Path becomes the folder that later list,
        // import and delete calls use.
        var result = service.EnsureArea(actor, area.TaskId, area.Label);
        if (result.Ok == false)
        {
            status.Text = result.Message;
            // On failure the previous area is dropped and Reload empties the list, so stale files
            // from the last area stay hidden.
            currentArea = null;
            Reload();
            return;
        }
        currentArea = result.Path;
        currentTaskId = area.TaskId ?? Guid.Empty;
        current.Text = "今の場所：" + area.Label;
        // Clears any message left from an earlier failed area or action.
        status.Text = "";
        Reload();
    }

    private void Reload()
    {
        // Clears first so every exit leaves either a fresh list or an empty one.
        fileList.Items.Clear();
        if (currentArea is not null)
        {
            var check = service.CheckRead(actor);
            // Losing read access while the window is open hides the area: currentArea becomes
            // null, so the listing step below is skipped.
            if (check is not null && check.Ok == false)
            {
                status.Text = check.Message;
                currentArea = null;
                current.Text = "";
            }
        }
        if (currentArea is not null)
        {
            foreach (var entry in service.ListFiles(actor, currentArea))
            {
                fileList.Items.Add(new ListBoxItem
                {
                    Content = $"{entry.Name}\u3000（{entry.Changed:yyyy/MM/dd HH:mm}）",
                    Tag = entry,
                });
            }
        }
        UpdateButtons();
    }

    /// <summary>
    /// Returns null unless the selected item carries a service Entry in its Tag.
    /// </summary>
    private ProcessFolderService.Entry? Selected() => fileList.SelectedItem is ListBoxItem { Tag: ProcessFolderService.Entry entry } ? entry : null;

    private void UpdateButtons()
    {
        var entry = Selected();
        importButton.IsEnabled = currentArea is not null;
        openButton.IsEnabled = entry is not null;
        // Overwrite and delete are allowed only when the service says this actor may change the
        // file; with no selection both stay off.
        var mine = entry is not null && service.CanChange(actor, entry.Path);
        overwriteButton.IsEnabled = deleteButton.IsEnabled = mine;
        var tip = mine ? null : "工程フォルダのファイルを上書き・削除できるのは、そのファイルを入れた人とユーザ管理者だけです。";
        // A null tip clears the explanation when the buttons are enabled.
        deleteButton.ToolTip = overwriteButton.ToolTip = tip;
    }

    private string? Pick(string title)
    {
        // When a test supplies PickFile, the dialog is skipped and its result, null included, is
        // used as is.
        if (PickFile is { } picker) return picker();
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = title,
            Filter = "すべてのファイル (*.*)|*.*",
        };
        // ShowDialog returns null or false on cancel, and both give null here.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    public void Import()
    {
        if (currentArea is null) return;
        var path = Pick("工程フォルダへ入れるファイルを選んでください");
        if (path is null) return;
        // The service result message is shown whether the import worked or not, then the list is
        // reloaded to show the outcome.
        status.Text = service.ImportFile(actor, currentArea, path).Message;
        Reload();
    }

    private void OpenSelected()
    {
        var entry = Selected();
        if (entry is null) return;
        var check = service.CheckRead(actor);
        if (check is not null && check.Ok == false)
        {
            status.Text = check.Message;
            // Same handling as in Reload: the area is dropped and LastOpened is cleared, so a test
            // can tell that no file was opened.
            currentArea = null;
            current.Text = "";
            Reload();
            LastOpened = null;
            return;
        }
        // Blocked file types are refused before LastOpened is set, so LastOpened keeps its earlier
        // value in that case.
        if (SharedFolderService.IsBlockedType(entry.Path))
        {
            status.Text = "この種類のファイルは、安全のため開けません。";
            return;
        }
        LastOpened = entry.Path;
        if (OpenForTest is { } test)
        {
            test(entry.Path);
            return;
        }
        try
        {
            // Shell execute hands the file to the program registered for its type instead of
            // starting it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(entry.Path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or System.IO.IOException)
        {
            // 開くのは PC のアプリにまかせる。失敗しても作業は止めず、見える形で知らせる。
            status.Text = "開けませんでした。もう一度試してください。";
        }
    }

    public void Overwrite()
    {
        var entry = Selected();
        if (entry is null) return;
        var path = Pick("「" + entry.Name + "」を上書きするファイルを選んでください");
        if (path is null) return;
        // Replaces the selected entry's file with the chosen one; the service decides whether this
        // actor may do it and reports the result.
        status.Text = service.OverwriteFile(actor, entry.Path, path).Message;
        Reload();
    }

    public void Delete()
    {
        var entry = Selected();
        if (entry is null) return;
        // Nothing is deleted unless the prompt returns true; tests replace AskDelete to answer
        // without a dialog.
        if (AskDelete(this, "「" + entry.Name + "」を削除しますか？\n管理者の一時保存へ移します（管理者が戻せます）。") == false) return;
        // Passes currentTaskId, which is Guid.Empty when the project-wide area is selected.
        status.Text = service.DeleteFile(actor, entry.Path, currentTaskId).Message;
        Reload();
    }

    /// <summary>削除してよいかを聞く。テストでは取らない（FR-083）。</summary>
    public static Func<Window, string, bool> AskDelete { get; set; } = (owner, text) =>
        ConfirmChoiceWindow.Ask(owner, "削除の確認", text, "削除する", "PROCESS-DELETE-CONFIRM");

    /// <summary>共通ログインを通したときだけ開く。見せてよい権限を渡して場所を作る。</summary>
    public static void Open(Window owner, ProjectData project, ProgressStepSettings steps, string dataFolder)
    {
        if (App.User is not { } stored)
        {
            MessageBox.Show(owner, "共通ログインから開いた時だけ、工程フォルダを使えます。", "工程フォルダ", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The actor is built from the stored login: admin when the role is Admin, the organization
        // code from the central session if there is one, and a final flag that is true when the
        // stored user is disabled.
        var actor = new ShareActor(
            stored.Id,
            stored.DisplayName,
            stored.Role == LandeRia.UserRole.Admin,
            App.BrokerLogin?.CentralSession?.OrganizationCode,
            stored.IsEnabled == false);
        if (SharedFolderService.IsParticipant(project, actor) == false)
        {
            MessageBox.Show(owner, "このプロジェクトの参加メンバーではないので、工程フォルダは使えません。", "工程フォルダ",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Prepares the project's root folder before any window opens; on failure the service
        // message is shown as a warning and nothing else happens.
        var prepared = ProcessFolderService.EnsureRoot(dataFolder, project, out _);
        if (prepared.Ok == false)
        {
            MessageBox.Show(owner, prepared.Message, "工程フォルダ", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reloads this project from the data file whenever the service asks; any exception during
        // loading, or a project that is no longer present, gives null.
        Func<ProjectData?> loadCurrent = () =>
        {
            try
            {
                return new ProgressDataService().Load(MainWindow.FindDataPath()).Projects
                    .FirstOrDefault(p => p.ProjectId == project.ProjectId);
            }
            catch (Exception) { return null; }
        };
        var service = new ProcessFolderService(dataFolder, project, () => UpdateHoldWatch.HoldSeen, loadCurrent, ProgressBoard.Views.Share.SharedFolderWindow.ReloadActorFrom(AltaRo.NwsPaths.AuthFolder));
        new ProcessFolderWindow(service, actor, AreasOf(project, steps))
        {
            Owner = owner,
        }.ShowDialog();
    }

    /// <summary>プロジェクト階層（大工程→中工程→小工程タスク）から、左の場所一覧（FR-078）を作る。
    /// 削除済みの工程とタスクは出さない。</summary>
    public static IReadOnlyList<Area> AreasOf(ProjectData project, ProgressStepSettings steps)
    {
        // The list always begins with the project-wide area, which has no id, so the list is never
        // empty.
        var areas = new List<Area> { new("プロジェクト全体", null) };
        // Deleted majors are skipped together with all of their middles and small tasks, and the
        // same holds for deleted middles below.
        foreach (var major in ProjectHierarchyCompatibility.Read(project, steps).Majors.Where(x => x.Deleted == false))
        {
            areas.Add(new Area($"L\u3000{major.Name}", major.MajorId));
            foreach (var middle in major.Middles.Where(x => x.Deleted == false))
            {
                // Deeper levels get more leading full-width spaces, for example one major, one
                // middle and one small task give four areas indented 0, 1 and 2 steps after the
                // project-wide entry.
                areas.Add(new Area($"\u3000M\u3000{middle.Name}", middle.MiddleId));
                foreach (var small in middle.SmallTasks.Where(x => x.Deleted == false))
                    areas.Add(new Area($"\u3000\u3000S\u3000{small.Name}", small.SmallTaskId));
            }
        }
        return areas;
    }
}
